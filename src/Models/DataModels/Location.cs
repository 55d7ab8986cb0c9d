/*
 * One row of per-location settings: identity and contact details, payroll defaults, schedule
 * limits, and two leave blocks prefixed pvt and pst. Every block is a flat run of columns on the
 * same row, so reading one location returns all of its settings together.
 */
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels
{
    public class Location
    {
        [Key]
        public int location_id { get; set; }
        public string location_name { get; set; }
        /// <summary>
        /// Ties the location to a company by key value; User uses the same company_key name.
        /// </summary>
        public int company_key { get; set; }
        public string address { get; set; }
        public string phone_number { get; set; }
        public string timezone { get; set; }
        public string manager { get; set; }
        public string video_link { get; set; }
        public string photos_path { get; set; }
        public string video_thumbnail_path { get; set; }
        public bool is_deleted { get; set; }

        /// <summary>
        /// These three payroll strings have the same names as the fields on Payroll and
        /// PayrollLock.
        /// </summary>
        public string payroll_period { get; set; }
        public string payroll_type { get; set; }
        public string payroll_currency { get; set; }
        public double overtime_payrate { get; set; }
        public bool holiday_is_paid_on_probation { get; set; }
        public string payroll_weekly_schedule { get; set; }

        public string schedule_type { get; set; }
        /// <summary>
        /// Start and end times are strings, so their format is whatever the writer uses, and
        /// comparing them needs parsing first.
        /// </summary>
        public string schedule_start_time { get; set; }
        public string schedule_end_time { get; set; }
        /// <summary>
        /// The daily, weekly and monthly limits are independent doubles; nothing here checks that,
        /// say, an 8 hour daily limit fits within a 40 hour weekly one.
        /// </summary>
        public double schedule_daily_limit { get; set; }
        public double schedule_weekly_limit { get; set; }
        public double schedule_monthly_limit { get; set; }
        public double min_hours { get; set; }

        /// <summary>
        /// The pvt block and the pst block below have the same twelve fields in the same order and
        /// types, so code for one maps field by field onto the other.
        /// </summary>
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
        /// <summary>
        /// pvt_expire and pvt_start_after_joining_days are whole numbers, unlike the double hour
        /// fields above them.
        /// </summary>
        public int pvt_expire { get; set; }
        public int pvt_start_after_joining_days { get; set; }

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
