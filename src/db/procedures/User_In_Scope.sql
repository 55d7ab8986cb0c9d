CREATE OR REPLACE FUNCTION User_In_Scope(viewerId INT, permissionId INT, targetId INT) RETURNS TINYINT(1) READS SQL DATA
BEGIN
    DECLARE roleId INT;
    DECLARE companyKey INT;
    DECLARE viewerLocation VARCHAR(255);
    DECLARE accessLevel VARCHAR(50);
    SELECT role_id, company_key, user_location INTO roleId, companyKey, viewerLocation FROM Users WHERE user_id = viewerId;
    SELECT access_level INTO accessLevel FROM Role_Permissions WHERE role_id = roleId AND permission_id = permissionId LIMIT 1;
    RETURN EXISTS (SELECT 1 FROM Users t WHERE t.user_id = targetId AND t.company_key = companyKey AND (
        accessLevel = 'All'
        OR (accessLevel IN ('Location', 'Locations') AND t.user_location = viewerLocation)
        OR (accessLevel = 'Department' AND EXISTS (SELECT 1 FROM User_Departments a JOIN User_Departments b ON b.depid = a.depid WHERE a.uid = viewerId AND b.uid = targetId))
        OR (accessLevel = 'Custom' AND EXISTS (SELECT 1 FROM Role_Custom_Permissions c JOIN User_Departments d ON d.depid = c.entity_id WHERE c.role_id = roleId AND c.permission_id = permissionId AND d.uid = targetId))
        OR t.user_id = viewerId));
END
