CREATE OR REPLACE PROCEDURE GetFilterUsers(IN ActiveUserId INT, IN locationIds TEXT, IN departmentIds TEXT, IN userStatus VARCHAR(20),
    IN userIds TEXT, IN permissionId INT, IN searchQuery VARCHAR(255), IN pageSize INT)
BEGIN
    DECLARE v_role INT;
    DECLARE v_company INT;
    DECLARE v_location VARCHAR(255);
    DECLARE v_access VARCHAR(50);
    DECLARE v_limit INT DEFAULT IF(pageSize > 0, pageSize, 2147483647);
    SELECT role_id, company_key, user_location INTO v_role, v_company, v_location FROM Users WHERE user_id = ActiveUserId;
    SELECT LOWER(access_level) INTO v_access FROM Role_Permissions WHERE role_id = v_role AND permission_id = permissionId LIMIT 1;
    SELECT u.user_id, u.user_name, u.user_email, u.user_photo
    FROM Users u
    WHERE u.company_key = v_company
      AND (u.user_id = ActiveUserId
        OR v_access = 'all'
        OR (v_access IN ('location', 'locations') AND u.user_location = v_location)
        OR (v_access = 'department' AND EXISTS (SELECT 1 FROM User_Departments a JOIN User_Departments b ON b.depid = a.depid
            WHERE a.uid = ActiveUserId AND b.uid = u.user_id))
        OR (v_access = 'custom' AND EXISTS (SELECT 1 FROM Role_Custom_Permissions c JOIN User_Departments d ON d.depid = c.entity_id
            WHERE c.role_id = v_role AND c.permission_id = permissionId AND d.uid = u.user_id)))
      AND (IFNULL(locationIds, '') = '' OR FIND_IN_SET(u.user_location, locationIds))
      AND (IFNULL(departmentIds, '') = '' OR EXISTS (SELECT 1 FROM User_Departments d WHERE d.uid = u.user_id AND FIND_IN_SET(d.depid, departmentIds)))
      AND (IFNULL(userIds, '') = '' OR FIND_IN_SET(u.user_id, userIds))
      AND (IFNULL(userStatus, '') = '' OR u.status = CASE LOWER(userStatus) WHEN 'active' THEN 1 WHEN 'inactive' THEN 0 ELSE userStatus END)
      AND (IFNULL(searchQuery, '') = '' OR u.user_name LIKE CONCAT('%', searchQuery, '%') OR u.user_email LIKE CONCAT('%', searchQuery, '%'))
    ORDER BY u.user_name
    LIMIT v_limit;
END
