/*
 * Pairs a time-off policy with the locations and departments assigned to it, held as strings that
 * start empty rather than null.
 */
namespace WebApi.Models.DataModels.TimeRequests
{
    public class Time_Off_Policy_DTO
    {
        public Time_Off_Policy policy { get; set; }
        public string assigned_locations { get; set; } = "";
        public string assigned_departments { get; set; } = "";
    }
}
