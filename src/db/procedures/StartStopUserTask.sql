CREATE OR REPLACE PROCEDURE StartStopUserTask(IN userId INT, IN tenantId INT, IN checkinType VARCHAR(20), IN taskId INT, IN isBreak INT)
BEGIN
    DECLARE v_now BIGINT DEFAULT UNIX_TIMESTAMP();
    DECLARE v_project INT DEFAULT NULL;
    DECLARE v_day DATETIME DEFAULT UTC_TIMESTAMP();
    IF checkinType NOT IN ('start', 'stop') THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'checkinType must be start or stop';
    END IF;
    IF checkinType = 'start' AND isBreak = 0 AND taskId > 0 THEN
        SELECT MAX(CAST(t.project_id AS INT)) INTO v_project FROM Tasks t
            WHERE t.task_id = taskId AND t.user_id = CAST(userId AS CHAR) AND t.status = '1' AND t.is_deleted = 0;
        IF v_project IS NULL THEN
            SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Task not found';
        END IF;
    END IF;
    UPDATE Checkins SET checkin_end = v_now, date_end = v_day, is_running = 0
        WHERE user_id = userId AND checkin_end = 0 AND is_deleted = 0;
    IF checkinType = 'start' THEN
        INSERT INTO Checkins (user_id, task_id, project_id, date_start, checkin_start, checkin_end, is_break, is_manual, is_approved, is_running, is_deleted)
        VALUES (userId, IF(isBreak = 0, taskId, 0), COALESCE(v_project, 0), v_day, v_now, 0, IF(isBreak = 0, 0, 1), 0, 0, 1, 0);
    END IF;
    DO CheckCurrentDayAttendance(v_day, v_day, userId, tenantId);
END
