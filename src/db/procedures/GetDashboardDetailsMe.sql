CREATE OR REPLACE PROCEDURE GetDashboardDetailsMe(IN userId INT, IN startDate DATETIME, IN endDate DATETIME)
BEGIN
    DECLARE firstDay DATE DEFAULT DATE(startDate);
    DECLARE nextDay DATE DEFAULT DATE(endDate) + INTERVAL 1 DAY;
    DECLARE yearStart DATE DEFAULT MAKEDATE(YEAR(startDate), 1);
    DECLARE pstTaken DOUBLE DEFAULT 0;
    DECLARE pvtTaken DOUBLE DEFAULT 0;
    SELECT IFNULL(SUM(IF(t.name LIKE '%pst%' OR t.name LIKE '%sick%', r.hours, 0)), 0), IFNULL(SUM(IF(t.name LIKE '%pvt%' OR t.name LIKE '%vacation%', r.hours, 0)), 0)
        INTO pstTaken, pvtTaken
        FROM Time_Off_Requests r JOIN Time_Off_Types t ON t.id = r.time_off_type_id
        WHERE r.user_id = userId AND r.status = 'Approved' AND r.date_from >= yearStart AND r.date_from < yearStart + INTERVAL 1 YEAR;
    SELECT u.user_id, u.user_name, l.location_name, rp.access_level,
        IF(l.pst_onoff, l.pst_hrs, 0) AS pst_allowed, IF(l.pst_onoff, l.pst_cf, 0) AS pst_carryover, pstTaken AS pst_taken,
        IF(l.pst_onoff, l.pst_hrs + l.pst_cf, 0) - pstTaken AS pst_available,
        IF(l.pvt_onoff, l.pvt_hrs, 0) AS pvt_allowed, IF(l.pvt_onoff, l.pvt_cf, 0) AS pvt_carryover, pvtTaken AS pvt_taken,
        IF(l.pvt_onoff, l.pvt_hrs + l.pvt_cf, 0) - pvtTaken AS pvt_available,
        COUNT(IF(q.kind = 'ltr' AND q.status = 'Approved', 1, NULL)) AS ltr_approved_count,
        COUNT(IF(q.kind = 'ltr' AND q.status = 'Pending', 1, NULL)) AS ltr_pending_count,
        COUNT(IF(q.kind = 'ltr' AND q.status = 'Rejected', 1, NULL)) AS ltr_rejected_count,
        COUNT(IF(q.kind = 'etr' AND q.status = 'Approved', 1, NULL)) AS etr_approved_count,
        COUNT(IF(q.kind = 'etr' AND q.status = 'Pending', 1, NULL)) AS etr_pending_count,
        COUNT(IF(q.kind = 'etr' AND q.status = 'Rejected', 1, NULL)) AS etr_rejected_count,
        COUNT(IF(q.kind = 'ftr' AND q.status = 'Approved', 1, NULL)) AS ftr_approved_count,
        COUNT(IF(q.kind = 'ftr' AND q.status = 'Pending', 1, NULL)) AS ftr_pending_count,
        COUNT(IF(q.kind = 'ftr' AND q.status = 'Rejected', 1, NULL)) AS ftr_rejected_count,
        COUNT(IF(q.kind = 'otr' AND q.status = 'Approved', 1, NULL)) AS otr_approved_count,
        COUNT(IF(q.kind = 'otr' AND q.status = 'Pending', 1, NULL)) AS otr_pending_count,
        COUNT(IF(q.kind = 'otr' AND q.status = 'Rejected', 1, NULL)) AS otr_rejected_count,
        COUNT(IF(q.kind = 'tor' AND q.status = 'Approved', 1, NULL)) AS tor_approved_count,
        COUNT(IF(q.kind = 'tor' AND q.status = 'Pending', 1, NULL)) AS tor_pending_count,
        COUNT(IF(q.kind = 'tor' AND q.status = 'Rejected', 1, NULL)) AS tor_rejected_count
    FROM Users u
    LEFT JOIN Locations l ON l.location_id = u.user_location
    LEFT JOIN Role_Permissions rp ON rp.role_id = u.role_id AND rp.permission_id = 1
    LEFT JOIN (SELECT 'ltr' AS kind, user_id, status, date AS day FROM Late_Time_Requests
        UNION ALL SELECT 'etr', user_id, status, date FROM Edit_Time_Requests
        UNION ALL SELECT 'ftr', user_id, status, date FROM Flex_Time_Requests WHERE is_deleted = 0
        UNION ALL SELECT 'otr', user_id, status, date FROM Over_Time_Requests WHERE is_deleted = 0
        UNION ALL SELECT 'tor', user_id, status, date_from FROM Time_Off_Requests) q
        ON q.user_id = u.user_id AND q.day >= firstDay AND q.day < nextDay
    WHERE u.user_id = userId
    GROUP BY u.user_id;
END
