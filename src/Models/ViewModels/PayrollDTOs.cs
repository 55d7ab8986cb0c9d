/*
 * Data shapes for the payroll workflow. There is a listing row with hours and rates before pay is
 * worked out, a history row with computed pay amounts, and a period grouping that nests per-user
 * info. There are also requests for mailing, voiding, locking, drafting adjustments, reminders,
 * and storing a user's payroll settings. None of the types compute anything, so totals such as
 * total_payment arrive already calculated, and the code that fills them keeps them consistent with
 * the hour and rate fields. Several types use different names for the same figure, which matters
 * to any code that copies values by name.
 */
using System;
using System.Collections.Generic;

namespace WebApi.Models.ViewModels
{
    /// <summary>
    /// The listing row carries hours, leave hours, rates, salary, allowance and adjustments for one
    /// user and period, but no pay fields and no total_payment. pending_requests_count and
    /// reminder_notes appear here and in User_Payroll_Info_DTO, but not in Get_Payroll_History.
    /// </summary>
    public class Get_Payroll_Listing_Temp
    {
        public int user_id { get; set; }
        public string user_name { get; set; }
        public string user_position { get; set; }
        public string user_category { get; set; }
        public string user_type { get; set; }
        public string department_names { get; set; }
        /// <summary>
        /// periodStartDate and periodEndDate are non-nullable, so an unset period reads as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime periodStartDate { get; set; }
        public DateTime periodEndDate { get; set; }
        public string payroll_period { get; set; }
        public string payroll_type { get; set; }
        public string payroll_currency { get; set; }
        public double regular_payrate { get; set; }
        public double overtime_payrate { get; set; }
        public double monthly_salary { get; set; }
        public double allowance { get; set; }
        public double payperiod_working_hours { get; set; }
        public double total_working_hours { get; set; }
        public double payperiod_overtime_hours { get; set; }
        public double last_week_overtime_hours { get; set; }
        public double fixed_user_regular_overtime { get; set; }
        public double previous_payroll_overtime_hours { get; set; }
        public double previous_payroll_standby_hours { get; set; }
        /// <summary>
        /// Leave figures here end in _hrs, such as holiday_hrs, pst_leaves_hrs and pvt_leaves_hrs.
        /// The history, info and lock types call the matching values holidays, pst_leaves and
        /// pvt_leaves.
        /// </summary>
        public double holiday_hrs { get; set; }
        public double pst_leaves_hrs { get; set; }
        public double pvt_leaves_hrs { get; set; }
        public double maternity_leaves_hrs { get; set; }
        public double paternity_leaves_hrs { get; set; }
        public double marriage_leaves_hrs { get; set; }
        public double exempt_leaves_hrs { get; set; }
        public double partial_hrs { get; set; }
        public double absent_hrs { get; set; }
        public double unpaid_leaves_hrs { get; set; }
        /// <summary>
        /// bonus_adj and reimbursements_amount each come with a free-text note string.
        /// </summary>
        public double bonus_adj { get; set; }
        public string bonus_adj_notes { get; set; }
        public double reimbursements_amount { get; set; }
        public string reimbursements_notes { get; set; }
        public string reminder_notes { get; set; }
        public int pending_requests_count { get; set; }
    }

    /// <summary>
    /// The history row adds the computed amounts: regular_pay, overtime_pay, the previous payroll
    /// overtime and standby pay, time_off_pay and total_payment. It also adds hourly_payrate,
    /// timeoff_hours, and a void flag with its reason.
    /// </summary>
    public class Get_Payroll_History
    {
        public int user_id { get; set; }
        public string user_name { get; set; }
        public string user_position { get; set; }
        public string user_category { get; set; }
        public string user_type { get; set; }
        public string department_names { get; set; }
        public DateTime periodStartDate { get; set; }
        public DateTime periodEndDate { get; set; }
        public string payroll_period { get; set; }
        public string payroll_type { get; set; }
        public string payroll_currency { get; set; }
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
        public double regular_payrate { get; set; }
        public double overtime_payrate { get; set; }
        public double monthly_salary { get; set; }
        public double hourly_payrate { get; set; }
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
        public double partial_hrs { get; set; }
        public double absent_hrs { get; set; }
        public double unpaid_leaves_hrs { get; set; }
        public double total_payment { get; set; }
        public double payperiod_working_hours { get; set; }
        /// <summary>
        /// is_voided and void_reason record the void state of the row; HistoryVoidDTO is the
        /// request that names the period and users to void.
        /// </summary>
        public bool is_voided { get; set; }
        public string void_reason { get; set; }
    }

    /// <summary>
    /// Groups one pay period with its users. Users has no initialiser, so it is null until
    /// assigned, unlike the list properties elsewhere in this file.
    /// </summary>
    public class Payroll_Period_DTO
    {
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        /// <summary>
        /// PayPeriodCompleted is a plain flag set by the producer; nothing here derives it from
        /// PeriodEnd.
        /// </summary>
        public bool PayPeriodCompleted { get; set; }
        public List<User_Payroll_Info_DTO> Users { get; set; }
    }

    /// <summary>
    /// Per-user entry inside Payroll_Period_DTO, holding the history fields plus reminder_notes and
    /// pending_requests_count. The user identity is in PascalCase (UserId, Username) and Holidays
    /// is capitalised, whereas the other payroll types use user_id, user_name and holidays.
    /// </summary>
    public class User_Payroll_Info_DTO
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public string user_position { get; set; }
        public string user_category { get; set; }
        public string user_type { get; set; }
        public string department_names { get; set; }
        public string payroll_period { get; set; }
        public string payroll_type { get; set; }
        public string payroll_currency { get; set; }
        public double regular_hours { get; set; }
        public double last_week_overtime_hours { get; set; }
        public double fixed_user_regular_overtime { get; set; }
        public double overtime_hours { get; set; }
        public double timeoff_hours { get; set; }
        public double previous_payroll_overtime_hours { get; set; }
        public double previous_payroll_standby_hours { get; set; }
        public double Holidays { get; set; }
        public double pst_leaves { get; set; }
        public double pvt_leaves { get; set; }
        public double maternity_leaves { get; set; }
        public double paternity_leaves { get; set; }
        public double marriage_leaves { get; set; }
        public double exempt_leaves { get; set; }
        public double regular_payrate { get; set; }
        public double overtime_payrate { get; set; }
        public double monthly_salary { get; set; }
        public double hourly_payrate { get; set; }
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
        public double partial_hrs { get; set; }
        public double absent_hrs { get; set; }
        public double unpaid_leaves_hrs { get; set; }
        public double total_payment { get; set; }
        public double payperiod_working_hours { get; set; }
        public string reminder_notes { get; set; }
        public int pending_requests_count { get; set; }
        public bool is_voided { get; set; }
        public string void_reason { get; set; }
    }

    /// <summary>
    /// Mail request: the target user_id, a file_name, and the file itself as a string.
    /// </summary>
    public class Send_Payroll_On_Mail_Params
    {
        public int user_id { get; set; }
        public string file_name { get; set; }
        public string file { get; set; }
    }

    /// <summary>
    /// Void request for one period and a set of users; selectedUsers starts empty, so omitting it
    /// gives an empty list rather than null.
    /// </summary>
    public class HistoryVoidDTO
    {
        public DateTime periodStart { get; set; }
        public DateTime periodEnd { get; set; }
        public List<int> selectedUsers { get; set; } = new List<int>();
        public string reason { get; set; }
    }

    /// <summary>
    /// Lock row for one user. It holds the history figures keyed by date_from and date_to instead
    /// of period start and end names, plus is_paid and a nullable paid_date.
    /// </summary>
    public class PayrollLockDTO
    {
        public int user_id { get; set; }
        public string user_position { get; set; }
        public string user_category { get; set; }
        public DateTime date_from { get; set; }
        public DateTime date_to { get; set; }
        public string payroll_period { get; set; }
        public string payroll_type { get; set; }
        public string payroll_currency { get; set; }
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
        public double total_payment { get; set; }
        public bool is_paid { get; set; }
        public DateTime? paid_date { get; set; }
    }

    /// <summary>
    /// Draft adjustment for one user and date range. Its fields are named bonus_adjust,
    /// adjust_note, reimbursement_amount and reimbursement_note. The listing and history rows use
    /// bonus_adj, bonus_adj_notes, reimbursements_amount and reimbursements_notes, so a by-name
    /// copy would pair only reimbursement_amount with nothing.
    /// </summary>
    public class PayrollDraftModel
    {
        public int user_id { get; set; }
        public DateTime start_date { get; set; }
        public DateTime end_date { get; set; }
        public double bonus_adjust { get; set; }
        public string adjust_note { get; set; }
        public double reimbursement_amount { get; set; }
        public string reimbursement_note { get; set; }
    }

    /// <summary>
    /// Reminder request: the selected users, a note and a date; selectedUsers starts empty when
    /// omitted.
    /// </summary>
    public class ReminderDTO
    {
        public List<int> selectedUsers { get; set; } = new List<int>();
        public string notes { get; set; }
        public DateTime date { get; set; }
    }

    /// <summary>
    /// Holds a user's payroll settings. total_salary and payroll_allownce are strings, while
    /// payroll_rate is a double, and date is nullable.
    /// </summary>
    public class User_PayRoll_Data
    {
        public int user_id { get; set; }
        public string user_name { get; set; }
        public int company_id { get; set; }
        public DateTime? date { get; set; }
        public string payroll_period { get; set; }
        public string payroll_type { get; set; }
        public string payroll_currency { get; set; }
        public string total_salary { get; set; }
        public double payroll_rate { get; set; }
        public string payroll_allownce { get; set; }
        public string payroll_status { get; set; }
        public string notes { get; set; }
        public bool update_current_record { get; set; }
    }
}
