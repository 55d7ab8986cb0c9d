CREATE OR REPLACE PROCEDURE GetMonitoringSettingUsers(IN userId TEXT, IN AciveUserId INT, IN departmentIds TEXT, IN locationIds TEXT,
    IN userStatus VARCHAR(20), IN tenantId INT, IN pageNo INT, IN pageSize INT)
BEGIN
    DECLARE v_limit INT DEFAULT IF(pageNo > 0 AND pageSize > 0, pageSize, 2147483647);
    DECLARE v_offset INT DEFAULT IF(pageNo > 0 AND pageSize > 0, (pageNo - 1) * pageSize, 0);
    SELECT u.user_id, u.user_name, u.screen_shot_active, u.screen_shot_interval, u.mouse_kb_idle_active, u.mouse_kb_idle_interval,
        u.allowed_mac_addresses, u.allowed_ips, u.is_app_mandatory
    FROM Users u
    WHERE u.company_key = IFNULL(NULLIF(tenantId, 0), (SELECT a.company_key FROM Users a WHERE a.user_id = AciveUserId))
      AND (IFNULL(userId, '') = '' OR FIND_IN_SET(u.user_id, userId))
      AND (IFNULL(locationIds, '') = '' OR FIND_IN_SET(u.user_location, locationIds))
      AND (IFNULL(departmentIds, '') = '' OR EXISTS (SELECT 1 FROM User_Departments d WHERE d.uid = u.user_id AND FIND_IN_SET(d.depid, departmentIds)))
      AND (IFNULL(userStatus, '') = '' OR u.status = CASE LOWER(userStatus) WHEN 'active' THEN 1 WHEN 'inactive' THEN 0 ELSE userStatus END)
    ORDER BY u.user_name
    LIMIT v_limit OFFSET v_offset;
END
