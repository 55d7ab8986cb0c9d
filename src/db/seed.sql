-- Reference rows and the first company, location, department, roles and administrator.
-- Sign in: admin@example.com / Admin@123 (bcrypt).
INSERT INTO Timezones (timezone_id, timezone_name, timezone_value) VALUES (1, 'UTC', 'Etc/UTC');

INSERT INTO Companies (company_id, company_name, timezone_id, date_time_format) VALUES (1, 'Example Company', 1, 'MM-DD-YYYY h:mm A');

INSERT INTO Locations (location_id, location_name, company_key, timezone, payroll_period, payroll_type, payroll_currency, schedule_type,
    schedule_start_time, schedule_end_time, schedule_daily_limit, schedule_weekly_limit, schedule_monthly_limit, min_hours, pvt_onoff, pvt_hrs, pst_onoff, pst_hrs)
VALUES (1, 'Head Office', 1, 'UTC__Etc/UTC', 'Monthly', 'Hourly', 'USD', 'Fixed', '09:00', '17:00', 8, 40, 160, 4, 1, 40, 1, 24);

INSERT INTO Departments (department_id, department_name, location, company_key) VALUES (1, 'Administration', '1', 1);

INSERT INTO Roles (id, name, precedence, role_type, is_managerial, tenant_id) VALUES
    (1, 'Administrator', 2, 'owner', 1, 1),
    (2, 'User', 1, 'user', 0, 1);

INSERT INTO Modules (id, name, sort_order) VALUES
    (1, 'Dashboard', 1), (2, 'Account', 2), (3, 'Company', 3), (4, 'Locations', 4), (5, 'Time Requests', 5),
    (6, 'Departments', 6), (7, 'Task Management', 7), (8, 'Evaluations', 8), (9, 'Calendar', 9);

INSERT INTO Permissions (id, module_id, name, create_view, read_view, update_view, delete_view, access_level_view) VALUES
    (1, 1, 'Dashboard', 0, 1, 0, 0, 1),
    (2, 2, 'Users', 1, 1, 1, 1, 1),
    (3, 2, 'Roles', 1, 1, 1, 1, 0),
    (4, 3, 'Company Settings', 0, 1, 1, 0, 0),
    (5, 4, 'Locations', 1, 1, 1, 1, 1),
    (6, 6, 'Departments', 1, 1, 1, 1, 1),
    (10, 6, 'Delete Departments', 0, 0, 0, 1, 0),
    (12, 5, 'Edit Time Requests', 1, 1, 1, 1, 1),
    (13, 5, 'Time Off Requests', 1, 1, 1, 1, 1),
    (14, 5, 'Flex Time Requests', 1, 1, 1, 1, 1),
    (15, 5, 'Over Time Requests', 1, 1, 1, 1, 1),
    (16, 8, 'Evaluations', 1, 1, 1, 1, 1),
    (18, 7, 'Projects', 1, 1, 1, 1, 1),
    (20, 8, 'Immediate Evaluations', 1, 1, 1, 1, 1),
    (39, 9, 'Calendar', 1, 1, 1, 1, 1),
    (47, 8, 'Scheduled Evaluations', 1, 1, 1, 1, 1);

INSERT INTO Role_Permissions (role_id, module_id, permission_id, `read`, `create`, `update`, `delete`, access_level, tenant_id)
SELECT 1, module_id, id, 1, 1, 1, 1, 'All', 1 FROM Permissions;
INSERT INTO Role_Permissions (role_id, module_id, permission_id, `read`, `create`, `update`, `delete`, access_level, tenant_id)
SELECT 2, module_id, id, 1, 0, 0, 0, 'Self', 1 FROM Permissions;

INSERT INTO Users (user_id, user_name, user_email, user_password, current_password_algo, rand_id, status, company_key, role_id, office_id,
    department_id, user_department, user_location, backoffice_access, user_type, user_doj)
VALUES (1, 'admin', 'admin@example.com', '$2a$11$b.gmcC3O5VtpYzjbafqE/.knVNmFvswC.bmcgXX6QCXG7lXQBTAUu', 'bcrypt', 'a81f7e3c9d2b4c6e', 1, 1, 1, 1,
    1, '1', '1', 1, 'Exempt', '2020-01-01');

INSERT INTO User_Departments (uid, depid) VALUES (1, 1);

INSERT INTO Schedules (user_id, company_id, schedule_type, schedule_start_time, schedule_end_time, schedule_daily_limit, schedule_weekly_limit,
    schedule_monthly_limit, schedule_min_hrs)
VALUES (1, 1, 'Fixed', '09:00', '17:00', 8, 40, 160, '04:00:00');
