CREATE OR REPLACE FUNCTION CheckCurrentDayAttendance(checkin_date DATETIME, checkin_time DATETIME, user_id INT, tenant_id INT) RETURNS INT
MODIFIES SQL DATA
BEGIN
    DECLARE v_day DATE DEFAULT DATE(checkin_date);
    DECLARE v_now BIGINT DEFAULT TIMESTAMPDIFF(SECOND, '1970-01-01', checkin_time);
    DECLARE v_worked INT;
    DECLARE v_limit DOUBLE;
    SELECT COALESCE(SUM(IF(c.checkin_end = 0, GREATEST(v_now - c.checkin_start, 0), c.checkin_end - c.checkin_start)), 0) DIV 60 INTO v_worked
        FROM Checkins c
        WHERE c.user_id = user_id AND c.is_break = 0 AND c.is_deleted = 0 AND c.date_start >= v_day AND c.date_start < v_day + INTERVAL 1 DAY;
    -- The pick of WorkScheduleRepositry.GetUserLimits: the newest schedule row, else the user's location.
    SELECT COALESCE((SELECT s.schedule_daily_limit FROM Schedules s WHERE s.user_id = user_id ORDER BY s.schedule_id DESC LIMIT 1),
                    (SELECT l.schedule_daily_limit FROM Users u JOIN Locations l ON l.location_id = u.user_location AND l.is_deleted = 0 WHERE u.user_id = user_id), 0) INTO v_limit;
    IF EXISTS (SELECT 1 FROM Attendance a WHERE a.user_id = user_id AND a.date = v_day AND a.is_deleted = 0) THEN
        UPDATE Attendance a SET a.total_worked_min = v_worked, a.daily_limit = v_limit
            WHERE a.user_id = user_id AND a.date = v_day AND a.is_deleted = 0;
    ELSE
        INSERT INTO Attendance (user_id, date, daily_limit, total_worked_min, is_deleted) VALUES (user_id, v_day, v_limit, v_worked, 0);
    END IF;
    RETURN v_worked;
END
