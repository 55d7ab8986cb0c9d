CREATE OR REPLACE PROCEDURE Get_Holidays(IN userId INT, IN tenantId INT, IN dateFrom DATETIME, IN dateTo DATETIME)
BEGIN
    -- The rule of RepositoryScope.Holidays: no departments or one of the user's, and no locations or the user's location.
    SELECT e.id, e.title, e.description, e.start_date, e.end_date, e.type, e.is_paid
    FROM Calendar_Events e
    JOIN Users u ON u.user_id = userId AND u.company_key = tenantId
    WHERE e.is_deleted = 0 AND DATE(e.start_date) <= DATE(dateTo) AND DATE(e.end_date) >= DATE(dateFrom)
      AND (NOT EXISTS (SELECT 1 FROM Calendar_Event_Apply a WHERE a.calendar_event_id = e.id AND a.is_deleted = 0 AND a.dept_id IS NOT NULL)
           OR EXISTS (SELECT 1 FROM Calendar_Event_Apply a JOIN User_Departments d ON d.depid = a.dept_id AND d.uid = userId
                      WHERE a.calendar_event_id = e.id AND a.is_deleted = 0))
      AND (NOT EXISTS (SELECT 1 FROM Calendar_Event_Apply a WHERE a.calendar_event_id = e.id AND a.is_deleted = 0 AND a.loc_id IS NOT NULL)
               AND NOT EXISTS (SELECT 1 FROM Calendar_Event_ByLocation b WHERE b.calendar_event_id = e.id AND b.is_deleted = 0)
           OR EXISTS (SELECT 1 FROM Calendar_Event_Apply a WHERE a.calendar_event_id = e.id AND a.is_deleted = 0 AND a.loc_id = u.user_location)
           OR EXISTS (SELECT 1 FROM Calendar_Event_ByLocation b WHERE b.calendar_event_id = e.id AND b.is_deleted = 0 AND b.location_id = u.user_location))
    ORDER BY e.start_date, e.id;
END
