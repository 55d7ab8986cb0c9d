/*
 * Location shapes: a listing row with its active-user count, and a creation payload. The creation
 * payload is built from payroll, schedule, pvt and pst sections, plus photos and a video
 * thumbnail. The section types have no behaviour, so every rule linking their values is applied by
 * whoever consumes them.
 */
using System.Collections.Generic;

namespace WebApi.Models.ViewModels
{
    public class LocationList_Dto
    {
        public int location_id { get; set; }
        public string location_name { get; set; }
        public string manager { get; set; }
        public string address { get; set; }
        public string timezone { get; set; }
        public int total_active_users { get; set; }
    }

    public class CreateLocation_Dto
    {
        public string location_name { get; set; }
        public string address { get; set; }
        public string phone_number { get; set; }
        public string manager { get; set; }
        public string video_link { get; set; }
        /// <summary>
        /// Each section and photos start as new objects. A request that omits a section therefore
        /// still gets an instance, with null strings, zero numbers and false flags, instead of
        /// null. video_thumbnail has no initialiser and stays null when absent.
        /// </summary>
        public LocationPayroll_Dto payroll { get; set; } = new LocationPayroll_Dto();
        public LocationSchedule_Dto schedule { get; set; } = new LocationSchedule_Dto();
        public LocationPvt_Dto pvt { get; set; } = new LocationPvt_Dto();
        public LocationPst_Dto pst { get; set; } = new LocationPst_Dto();
        public List<Base64FileDTO> photos { get; set; } = new List<Base64FileDTO>();
        public Base64FileDTO video_thumbnail { get; set; }
    }

    public class LocationPayroll_Dto
    {
        public string payroll_period { get; set; }
        public string payroll_type { get; set; }
        public string payroll_currency { get; set; }
        public double overtime_payrate { get; set; }
        public bool holiday_is_paid_on_probation { get; set; }
        public string payroll_weekly_schedule { get; set; }
    }

    public class LocationSchedule_Dto
    {
        public string schedule_type { get; set; }
        /// <summary>
        /// Start and end times are strings, while the daily, weekly and monthly limits and
        /// min_hours are doubles.
        /// </summary>
        public string schedule_start_time { get; set; }
        public string schedule_end_time { get; set; }
        public double schedule_daily_limit { get; set; }
        public double schedule_weekly_limit { get; set; }
        public double schedule_monthly_limit { get; set; }
        public double min_hours { get; set; }
    }

    /// <summary>
    /// LocationPvt_Dto and LocationPst_Dto have matching fields under the pvt and pst prefixes. The
    /// expire and start-after-joining values are integers, while the hour values are doubles.
    /// </summary>
    public class LocationPvt_Dto
    {
        public bool pvt_onoff { get; set; }
        public string pvt_accrual_preload { get; set; }
        public string pvt_type { get; set; }
        public double pvt_hrs { get; set; }
        public double pvt_hrs_taken { get; set; }
        public bool pvt_onoff_probation { get; set; }
        public double pvt_atof_hr { get; set; }
        public double pvt_atof_every { get; set; }
        public double pvt_cf { get; set; }
        public string pvt_exp_timeframe { get; set; }
        public int pvt_expire { get; set; }
        public int pvt_start_after_joining_days { get; set; }
    }

    /// <summary>
    /// Mirrors LocationPvt_Dto with the pst prefix; its on/off and probation flags default to false
    /// when omitted.
    /// </summary>
    public class LocationPst_Dto
    {
        public bool pst_onoff { get; set; }
        public string pst_accrual_preload { get; set; }
        public string pst_type { get; set; }
        public double pst_hrs { get; set; }
        public double pst_hrs_taken { get; set; }
        public bool pst_onoff_probation { get; set; }
        public double pst_atof_hr { get; set; }
        public double pst_atof_every { get; set; }
        public double pst_cf { get; set; }
        public string pst_exp_timeframe { get; set; }
        public int pst_expire { get; set; }
        public int pst_start_after_joining_days { get; set; }
    }
}
