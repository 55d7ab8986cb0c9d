/*
 * Payroll entities: each user's current payroll settings, an old and new log of changes to them, a
 * locked record of one user's computed pay for a date range, draft adjustments for a range, and
 * dated reminders. They relate only through user_id and matching field names, not through
 * navigation properties. A locked row carries its own copies of period, type, currency and rates,
 * so it keeps the values it was written with even if Payroll later changes.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels
{
    public class Payroll
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public int company_id { get; set; }
        public string payroll_period { get; set; }
        public string payroll_type { get; set; }
        public string payroll_currency { get; set; }
        public double total_salary { get; set; }
        public double payroll_rate { get; set; }
        /// <summary>
        /// The allowance is an int, so it holds no fractional amount, even though the salary and
        /// rate beside it are doubles.
        /// </summary>
        public int payroll_allownce { get; set; }
        public string payroll_status { get; set; }
    }

    /// <summary>
    /// Each row records one change to a user's payroll with an old_ and a new_ value per field,
    /// plus notes and who made the change.
    /// </summary>
    public class Log_Payroll_Update
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public DateTime? date { get; set; }
        public string old_payroll_period { get; set; }
        public string new_payroll_period { get; set; }
        public string old_payroll_type { get; set; }
        public string new_payroll_type { get; set; }
        public string old_payroll_currency { get; set; }
        public string new_payroll_currency { get; set; }
        /// <summary>
        /// Salary and allowance are logged as strings while payroll_rate stays a double, so a
        /// total_salary change from 1500.5 to 1600 has to be formatted into text on both sides
        /// before it is stored.
        /// </summary>
        public string old_total_salary { get; set; }
        public string new_total_salary { get; set; }
        public double old_payroll_rate { get; set; }
        public double new_payroll_rate { get; set; }
        public string old_payroll_allownce { get; set; }
        public string new_payroll_allownce { get; set; }
        public string old_payroll_status { get; set; }
        public string new_payroll_status { get; set; }
        public string notes { get; set; }
        public int created_by { get; set; }
        /// <summary>
        /// The creator's name is stored beside created_by, so it can be read from the row alone.
        /// </summary>
        public string created_by_name { get; set; }
    }

    /// <summary>
    /// Holds one user's payroll for the date_from to date_to span: the hours broken down by kind,
    /// the rates, each pay component and total_payment.
    /// </summary>
    public class PayrollLock
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public string user_position { get; set; }
        public string user_category { get; set; }
        public DateTime date_from { get; set; }
        public DateTime date_to { get; set; }
        public string payroll_period { get; set; }
        public string payroll_type { get; set; }
        public string payroll_currency { get; set; }
        /// <summary>
        /// Hour fields are doubles, so a partial amount such as 7.5 hours is kept as a fraction
        /// rather than in minutes.
        /// </summary>
        public double regular_hours { get; set; }
        public double last_week_overtime_hours { get; set; }
        public double fixed_user_regular_overtime { get; set; }
        public double overtime_hours { get; set; }
        public double timeoff_hours { get; set; }
        public double previous_payroll_overtime_hours { get; set; }
        public double previous_payroll_standby_hours { get; set; }
        public double holidays { get; set; }
        public double pst_leaves { get; set; }
        public double pvt_leaves { get; set; }
        public double maternity_leaves { get; set; }
        public double paternity_leaves { get; set; }
        public double marriage_leaves { get; set; }
        public double exempt_leaves { get; set; }
        public double partial_hrs { get; set; }
        public double absent_hrs { get; set; }
        public double unpaid_leaves_hrs { get; set; }
        /// <summary>
        /// Rates and salary are stored on this row itself rather than read from Payroll.
        /// </summary>
        public double regular_payrate { get; set; }
        public double overtime_payrate { get; set; }
        public double monthly_salary { get; set; }
        public double hourly_payrate { get; set; }
        public double payperiod_working_hours { get; set; }
        public double regular_pay { get; set; }
        public double overtime_pay { get; set; }
        public double previous_payroll_overtime_pay { get; set; }
        public double previous_payroll_standby_pay { get; set; }
        public double time_off_pay { get; set; }
        public double allowance { get; set; }
        public double bonus_adj { get; set; }
        public string bonus_adj_notes { get; set; }
        public double reimbursements_amount { get; set; }
        public string reimbursements_notes { get; set; }
        /// <summary>
        /// total_payment is stored, not derived, so changing any pay component on the row leaves it
        /// unchanged until it is written again.
        /// </summary>
        public double total_payment { get; set; }
        public bool is_paid { get; set; }
        /// <summary>
        /// paid_date is nullable, so it can stay empty while is_paid is false.
        /// </summary>
        public DateTime? paid_date { get; set; }
        /// <summary>
        /// Voiding is recorded as a flag and a reason on the row.
        /// </summary>
        public bool is_voided { get; set; }
        public string void_reason { get; set; }
        public int created_by { get; set; }
        public DateTime created_date { get; set; }
    }

    /// <summary>
    /// Pending per-user adjustments for a start_date to end_date range; the names differ from
    /// PayrollLock (bonus_adjust against bonus_adj, reimbursement_amount against
    /// reimbursements_amount), so copying them across means mapping each field by hand.
    /// </summary>
    public class Payroll_Draft
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public DateTime start_date { get; set; }
        public DateTime end_date { get; set; }
        public double bonus_adjust { get; set; }
        public string adjust_note { get; set; }
        public double reimbursement_amount { get; set; }
        public string reimbursement_note { get; set; }
    }

    /// <summary>
    /// A dated note about a user, with is_deleted as a flag on the row.
    /// </summary>
    public class Payroll_Reminder
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public string notes { get; set; }
        public DateTime date { get; set; }
        public bool is_deleted { get; set; }
        public int created_by { get; set; }
        public DateTime created_date { get; set; }
    }
}
