CREATE OR REPLACE PROCEDURE GetDashboardTeamMembers(IN userId INT)
BEGIN
    SELECT t.user_id, t.user_name, t.user_email, t.user_photo, t.user_position, l.location_name,
        (SELECT GROUP_CONCAT(d.department_name ORDER BY d.department_name SEPARATOR ', ') FROM User_Departments ud JOIN Departments d ON d.department_id = ud.depid WHERE ud.uid = t.user_id) AS departments,
        EXISTS (SELECT 1 FROM Checkins c WHERE c.user_id = t.user_id AND c.is_running = 1 AND c.is_deleted = 0) AS is_checked_in
    FROM Users t
    LEFT JOIN Locations l ON l.location_id = t.user_location
    WHERE t.user_id <> userId AND t.status = 1
        AND (User_In_Scope(userId, 1, t.user_id)
            OR EXISTS (SELECT 1 FROM User_Departments a JOIN User_Departments b ON b.depid = a.depid WHERE a.uid = userId AND b.uid = t.user_id))
    ORDER BY t.user_name;
END
