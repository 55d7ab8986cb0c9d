CREATE OR REPLACE PROCEDURE ApprovalWorkFlowSteps(IN permissionId INT, IN precedence INT, IN approval_workflow_id INT, IN approval_type VARCHAR(50))
BEGIN
    IF approval_type = 'Role' THEN
        SELECT u.user_id, s.role_id, COALESCE(rp.`read`, 0) AS `read`, rp.access_level, w.flow_type, s.sort_id, w.is_self,
               COALESCE(ud.depid, 0) AS user_department, COALESCE(rcp.entity_id, 0) AS role_custom_permission_entity
        FROM Approval_Workflows w
        JOIN Approval_Workflow_Steps s ON s.approval_workflow_id = w.id
        JOIN Roles r ON r.id = s.role_id AND r.is_deleted = 0 AND r.precedence > precedence
        JOIN Users u ON u.role_id = r.id AND u.status = 1
        LEFT JOIN Role_Permissions rp ON rp.role_id = r.id AND rp.permission_id = permissionId
        LEFT JOIN User_Departments ud ON ud.uid = u.user_id
        LEFT JOIN Role_Custom_Permissions rcp ON rcp.role_id = r.id AND rcp.permission_id = permissionId
        WHERE w.id = approval_workflow_id
        ORDER BY s.sort_id, u.user_id;
    ELSE
        SELECT u.user_id, u.role_id, COALESCE(rp.`read`, 0) AS `read`, rp.access_level, w.flow_type, s.sort_id, w.is_self,
               0 AS user_department, 0 AS role_custom_permission_entity
        FROM Approval_Workflows w
        JOIN Approval_Workflow_User_Steps s ON s.approval_workflow_id = w.id
        JOIN Users u ON u.user_id = s.user_id
        LEFT JOIN Role_Permissions rp ON rp.role_id = u.role_id AND rp.permission_id = permissionId
        WHERE w.id = approval_workflow_id
        ORDER BY s.sort_id;
    END IF;
END
