CREATE OR REPLACE PROCEDURE Get_BirthDayNotification()
BEGIN
    SELECT b.user_id, b.user_name, b.user_photo, b.user_dob
    FROM (SELECT u.user_id, u.user_name, u.user_photo, u.user_dob,
            DATEDIFF(DATE_ADD(u.user_dob, INTERVAL YEAR(CURDATE()) - YEAR(u.user_dob) + (DATE_FORMAT(u.user_dob, '%m%d') < DATE_FORMAT(CURDATE(), '%m%d')) YEAR), CURDATE()) AS days_ahead
          FROM Users u WHERE u.status = 1 AND u.user_dob IS NOT NULL) b
    WHERE b.days_ahead <= 7
    ORDER BY b.days_ahead, b.user_name;
END
