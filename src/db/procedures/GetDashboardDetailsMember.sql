CREATE OR REPLACE PROCEDURE GetDashboardDetailsMember(IN userId INT, IN startDate DATETIME, IN endDate DATETIME)
BEGIN
    CALL GetDashboardDetailsMe(userId, startDate, endDate);
END
