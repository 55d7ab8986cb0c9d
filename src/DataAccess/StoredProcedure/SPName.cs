/*
 * Holds the stored procedure names as constants, so that callers such as the approval workflow
 * helper pass SPName.ApprovalWorkFlowSteps to ISP_Call instead of a literal. Each value is the
 * procedure name sent to the database, so changing a value changes which procedure runs.
 */
namespace WebApi.DataAccess.StoredProcedure
{
    public static class SPName
    {
        public const string ApprovalWorkFlowSteps = "ApprovalWorkFlowSteps";
        public const string CheckCurrentDayAttendance = "CheckCurrentDayAttendance";
        public const string GetDashboardDetailsMe = "GetDashboardDetailsMe";
        public const string GetDashboardTeamMembers = "GetDashboardTeamMembers";
        public const string GetDashboardDetailsMember = "GetDashboardDetailsMember";
        public const string GetFilterUsers = "GetFilterUsers";
        public const string GetMonitoringSettingUsers = "GetMonitoringSettingUsers";
        public const string GetNotificationsCount = "GetNotificationsCount";
        public const string Get_BirthDayNotification = "Get_BirthDayNotification";
        public const string Get_Holidays = "Get_Holidays";
        public const string StartStopUserTask = "StartStopUserTask";
    }
}
