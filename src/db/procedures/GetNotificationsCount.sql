CREATE OR REPLACE PROCEDURE GetNotificationsCount(IN activeUserId INT)
BEGIN
    SELECT
        (SELECT COUNT(*) FROM Edit_Time_Requests r WHERE r.status = 'Pending' AND r.user_id <> activeUserId AND User_In_Scope(activeUserId, 12, r.user_id)) AS edit_time_count,
        (SELECT COUNT(*) FROM Flex_Time_Requests r WHERE r.status = 'Pending' AND r.is_deleted = 0
            AND EXISTS (SELECT 1 FROM Flex_Time_Request_Approvals a WHERE a.flex_time_request_id = r.id AND a.user_id = activeUserId AND a.is_pending = 1 AND a.status = 'Pending')) AS flex_time_count,
        (SELECT COUNT(*) FROM Over_Time_Requests r WHERE r.status = 'Pending' AND r.is_deleted = 0
            AND EXISTS (SELECT 1 FROM Over_Time_Request_Approvals a WHERE a.over_time_request_id = r.id AND a.user_id = activeUserId AND a.is_pending = 1 AND a.status = 'Pending')) AS over_time_count,
        (SELECT COUNT(*) FROM Time_Off_Requests r WHERE r.status = 'Pending' AND r.user_id <> activeUserId AND User_In_Scope(activeUserId, 13, r.user_id)) AS time_off_count,
        (SELECT COUNT(*) FROM Evaluation_Requests r WHERE r.status = 'Pending'
            AND EXISTS (SELECT 1 FROM Evaluation_Request_Approvals a WHERE a.evaluation_request_id = r.id AND a.user_id = activeUserId AND a.is_pending = 1 AND a.status = 'Pending')) AS evaluations_count,
        (SELECT COUNT(*) FROM Late_Time_Requests r WHERE r.status = 'Pending' AND r.user_id <> activeUserId AND User_In_Scope(activeUserId, 12, r.user_id)) AS late_time_count,
        (SELECT COUNT(*) FROM User_Notifications n WHERE n.user_id = activeUserId AND n.is_read = 0 AND n.is_deleted = 0) AS other_count;
END
