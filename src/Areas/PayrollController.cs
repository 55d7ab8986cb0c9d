/*
 * Serves payroll endpoints for the signed-in user's company. They compute current pay per user and
 * pay period, read stored payroll history, record paid and voided payrolls, save draft
 * adjustments, edit per-user pay settings, email payroll files and manage reminders. The listing
 * endpoints fetch rows from IPayrollRepository once per pay-period kind, group them by period
 * start date and shape them into Payroll_Period_DTO lists. GetPayroll derives rates and totals
 * itself, while GetPayrollHistory passes stored amounts through unchanged. Each write endpoint
 * changes entities on ApplicationDbContext and commits them with one save per request, so an error
 * or early return before that save writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using WebApi.DataAccess.Data;
using WebApi.DataAccess.Data.Repository;
using WebApi.Models.DataModels;
using WebApi.Models.DataModels.UserModels;
using WebApi.Models.ViewModels;
using MimeTypes;
using WebApi.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Coravel.Mailer.Mail.Interfaces;
using Coravel.Mailer.Mail;



namespace WebApi.Areas
{
  /// <summary>
  /// Every action requires an authenticated caller and is routed under api/v1/Payroll, the class
  /// name without "Controller".
  /// </summary>
  [Authorize]
  [Route("api/v1/[controller]")]
  [ApiController]
  public class PayrollController : ControllerBase
  {
    /// <summary>
    /// EF Core context used for all direct reads and writes in this controller.
    /// </summary>
    private readonly ApplicationDbContext _context;
    /// <summary>
    /// Source of the listing rows and per-user payroll settings; the filters are handed to it as
    /// raw query strings.
    /// </summary>
    private IPayrollRepository _payrollRepository;
    /// <summary>
    /// Per-request identity of the caller; the endpoints read its UserId, Username and company_key.
    /// </summary>
    private ActiveUser _activeUser;
    private ISP_Call _sp_Call;
    private readonly IMailer _mailer;

    public PayrollController(ActiveUser activeUser, ApplicationDbContext context, IPayrollRepository payrollRepository, ISP_Call sp_Call, IMailer mailer)
    {
      _context = context;
      _payrollRepository = payrollRepository;
      _activeUser = activeUser;
      _sp_Call = sp_Call;
      _mailer = mailer;
    }

    /// <summary>
    /// Decides whether a date falls on one of a schedule's working days. The schedule is matched
    /// case-insensitively against three names, each of which drops two days: "mon-fri" drops
    /// Saturday and Sunday, "tue-sat" drops Sunday and Monday, and "sun-thu" drops Friday and
    /// Saturday. Any other schedule, including an empty string, counts every day as a workday, and
    /// a null schedule throws on ToLower. For example, a Monday with "Tue-Sat" gives false, while
    /// with "Mon-Fri" it gives true.
    /// </summary>
    private bool checkIsWorkday(DateTime checkDate, string schedule)
    {
      // DayOfWeek.ToString yields the English enum names such as "Saturday" whatever the culture,
      // so the lowercase comparisons below hold.
      string dayOfWeek = checkDate.DayOfWeek.ToString();

      if (schedule.ToLower() == "mon-fri")
      {
        if (dayOfWeek.ToLower() == "saturday" || dayOfWeek.ToLower() == "sunday")
        {
          return false;
        }
      }

      if (schedule.ToLower() == "tue-sat")
      {
        if (dayOfWeek.ToLower() == "sunday" || dayOfWeek.ToLower() == "monday")
        {
          return false;
        }
      }


      if (schedule.ToLower() == "sun-thu")
      {
        if (dayOfWeek.ToLower() == "friday" || dayOfWeek.ToLower() == "saturday")
        {
          return false;
        }
      }


      return true;

    }

    /// <summary>
    /// Builds live payroll figures for a date range. Every query parameter is a filter string
    /// forwarded to the repository. The response is a list of pay periods, each holding one
    /// computed line per user. Any exception produces a 500 with a fixed message.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetPayroll(string _location = null, string _departments = null, 
      string _users = null, string _payroll_periods = null, string _payroll_types = null, 
      string _user_status = null, string _date_from = null,
      string _date_to = null, string _user_type = null)
    {
      try
      {
        // Decoded again on top of the framework's own query decoding, so a remaining "%20" in the
        // value becomes a space; a null value stays null.
        _user_type = System.Web.HttpUtility.UrlDecode(_user_type);

        // With no start date, the range becomes the current calendar month, and _date_to is
        // overwritten even when the caller supplied one; in a 30-day month that is day 1 through
        // day 30, written in the server culture's short date format.
        if (_date_from == null || _date_from == "")
        {
          var date = DateTime.Now;
          var _defaultdate_from = new DateTime(date.Year, date.Month, 1);
          _date_from = _defaultdate_from.ToShortDateString();
          _defaultdate_from = new DateTime(date.Year, date.Month, 1).AddMonths(1).AddDays(-1);
          _date_to = _defaultdate_from.ToShortDateString();
        }
        int userId = _activeUser.UserId;
        var payroll_period_response = new List<Payroll_Period_DTO>();
        // The repository is queried once per pay-period kind, so all "Twice A Month" periods come
        // before all "Monthly" ones, and a start date shared by both kinds yields two separate
        // entries.
        var payroll_periods = new string[]{"Twice A Month","Monthly"};

        foreach(string _current_payroll_period in  payroll_periods)
        {
          // Each call passes the caller's user id with the raw filters; a null result simply skips
          // this period kind.
          List<Get_Payroll_Listing_Temp> responseData = _payrollRepository.GetPayroll(userId, _location, _departments, _users, _current_payroll_period,
            _payroll_types, _user_status, _date_from, _date_to, _user_type);

         if (responseData != null)
          {
            // Rows are grouped by periodStartDate, and the first row of each group supplies both
            // start and end dates, so rows in a group are taken to share one end date.
            IEnumerable<IGrouping<DateTime, Get_Payroll_Listing_Temp>> periods = responseData.GroupBy(e => e.periodStartDate);
            foreach (IGrouping<DateTime, Get_Payroll_Listing_Temp> period in periods)
            {
              var item = new Payroll_Period_DTO();
              Get_Payroll_Listing_Temp firstItem = period.FirstOrDefault();
              item.PeriodStart = firstItem.periodStartDate;
              item.PeriodEnd = firstItem.periodEndDate;
              // A period is completed only once its end date is strictly before today; a period
              // ending today is still open.
              item.PayPeriodCompleted = firstItem.periodEndDate < DateTime.Now.Date ? true : false;

              item.Users = new List<User_Payroll_Info_DTO>();

              foreach (Get_Payroll_Listing_Temp data in period)
              {
                double payperiod_overtime_hours = data.payperiod_overtime_hours;
                double regular_hours = data.total_working_hours;
                // Time off sums seven kinds of leave and holiday hours; unpaid leave, partial and
                // absent hours are not included and are only passed through to the result.
                double timeOff = data.pvt_leaves_hrs + data.pst_leaves_hrs + data.holiday_hrs + data.maternity_leaves_hrs + data.paternity_leaves_hrs + data.marriage_leaves_hrs + data.exempt_leaves_hrs;
                double regular_payrate = data.regular_payrate;
                double overtime_payrate = data.overtime_payrate;



                // For Fixed Rate users the stored rates are salaries, turned into hourly rates by
                // dividing by the period's working hours, after halving for twice-a-month pay. For
                // example, 4000 Twice A Month over 80 hours gives 4000 / 2 / 80 = 25 per hour.
                // Hourly users keep the stored rates as they are. Zero working hours makes these
                // doubles infinite or NaN instead of throwing.
                if (data.payroll_type == "Fixed Rate")
                {
                  if (data.payroll_period == "Twice A Month")
                  {
                    regular_payrate = data.regular_payrate / 2 / data.payperiod_working_hours;
                    if (data.user_category == "Non-Exempt")
                    {
                      overtime_payrate = data.overtime_payrate / 2 / data.payperiod_working_hours;
                    }
                  }
                  else
                  {
                    regular_payrate = data.regular_payrate / data.payperiod_working_hours;
                    if (data.user_category == "Non-Exempt")
                    {
                      overtime_payrate = data.overtime_payrate / data.payperiod_working_hours;
                    }
                  }

                  // Exempt fixed-rate users get no overtime: their overtime rate is set to the
                  // hourly rate and their overtime hours to zero, so overtime pay comes out as 0.
                  if (data.user_category == "Exempt")
                  {
                    overtime_payrate = regular_payrate;
                    payperiod_overtime_hours = 0;
                  }

                }

                double previous_payroll_overtime_pay = 0;
                double previous_payroll_standby_pay = 0;


                // Carry-over overtime and standby hours from the previous payroll are paid only to
                // Non-Exempt users, at the overtime rate and the regular hourly rate respectively.
                if (data.user_category == "Non-Exempt")
                {
                  previous_payroll_overtime_pay = overtime_payrate * data.previous_payroll_overtime_hours;
                  previous_payroll_standby_pay = regular_payrate * data.previous_payroll_standby_hours;
                }



                // Hourly pay is hours worked times rate, for example 70 h at 25 = 1750.
                double regular_pay = regular_hours * regular_payrate;

                // Fixed Rate users replace that figure. Users who are not Non-Exempt get the whole
                // salary for the period, which is 4000 Monthly or 2000 Twice A Month. Non-Exempt
                // users are paid their worked hours at the derived hourly rate, so 70 h at 25
                // gives 1750 instead of 2000.
                if (data.payroll_type == "Fixed Rate")
                {
                  regular_pay = data.regular_payrate;
                  if (data.payroll_period == "Twice A Month")
                  {
                    regular_pay = data.regular_payrate / 2;
                  }
                  if(data.user_category == "Non-Exempt")
                  {
                    regular_pay = data.total_working_hours *  regular_payrate;
                  }
                }

                //fixed user
                regular_pay += data.fixed_user_regular_overtime * regular_payrate;



                // The total combines base pay, allowance, current overtime and the two carry-over
                // amounts; bonus_adj and reimbursements are returned as separate fields and are
                // not part of this sum.
                double total_payment = regular_pay + data.allowance + (overtime_payrate * payperiod_overtime_hours) + previous_payroll_overtime_pay + previous_payroll_standby_pay;

                // Time off is added to the total only for Non-Exempt users; for example, 8 h at 25
                // adds 200.
                if (data.user_category == "Non-Exempt")
                {
                  total_payment += timeOff * regular_payrate;
                }

                // The DTO's regular_payrate carries the raw stored rate, while hourly_payrate and
                // overtime_payrate carry the derived hourly values; time_off_pay is filled for
                // every user, although only Non-Exempt totals include it.
                item.Users.Add(new User_Payroll_Info_DTO
                {
                  Username = data.user_name,
                  user_position = data.user_position,
                  payroll_type = data.payroll_type,
                  user_category = data.user_category,
                  regular_hours = regular_hours,
                  last_week_overtime_hours = data.last_week_overtime_hours,
                  fixed_user_regular_overtime = data.fixed_user_regular_overtime,
                  overtime_hours = payperiod_overtime_hours,
                  timeoff_hours = timeOff,
                  previous_payroll_overtime_hours = data.previous_payroll_overtime_hours,
                  previous_payroll_standby_hours = data.previous_payroll_standby_hours,
                  Holidays = data.holiday_hrs,
                  pst_leaves = data.pst_leaves_hrs,
                  pvt_leaves = data.pvt_leaves_hrs,
                  maternity_leaves = data.maternity_leaves_hrs,
                  paternity_leaves = data.paternity_leaves_hrs,
                  marriage_leaves = data.marriage_leaves_hrs,
                  exempt_leaves = data.exempt_leaves_hrs,
                  regular_payrate = data.regular_payrate,
                  overtime_payrate = overtime_payrate,
                  regular_pay = regular_pay,

                  monthly_salary = data.monthly_salary,
                  hourly_payrate = regular_payrate,

                  overtime_pay = (overtime_payrate * payperiod_overtime_hours),
                  previous_payroll_overtime_pay = previous_payroll_overtime_pay,
                  previous_payroll_standby_pay = previous_payroll_standby_pay,
                  time_off_pay = (timeOff * regular_payrate),

                  allowance = data.allowance,
                  bonus_adj = data.bonus_adj,
                  bonus_adj_notes = data.bonus_adj_notes,
                  reimbursements_amount = data.reimbursements_amount,
                  reimbursements_notes = data.reimbursements_notes,
                  partial_hrs = data.partial_hrs,
                  absent_hrs = data.absent_hrs,
                  unpaid_leaves_hrs = data.unpaid_leaves_hrs,
                  total_payment = total_payment,
                  UserId = data.user_id,
                  payroll_period = data.payroll_period,
                  payroll_currency = data.payroll_currency,
                  payperiod_working_hours = data.payperiod_working_hours,
                  reminder_notes = data.reminder_notes,
                  pending_requests_count = data.pending_requests_count,
                  user_type = data.user_type,
                  department_names = data.department_names
                });
              }
              payroll_period_response.Add(item);
            }

          }
        }
        // An exception at any point discards the periods built so far and ends in the 500 below.
        return Ok(payroll_period_response);
      }
      catch (Exception ex)
      {
        return StatusCode(500, "Unable to load payroll");
      }
    }

    /// <summary>
    /// Returns the same period and user structure as GetPayroll, but from stored history rows.
    /// Amounts are read as stored rather than recomputed, and each line adds its void flag and
    /// reason. Date defaulting, the two period kinds and grouping by start date work exactly as in
    /// GetPayroll.
    /// </summary>
    [HttpGet("history")]
    public async Task<IActionResult> GetPayrollHistory(string _location = null, string _departments = null,
      string _users = null, string _payroll_periods = null, string _payroll_types = null,
      string _user_status = null, string _date_from = null,
      string _date_to = null, string _user_type = null)
    {
      try
      {
        _user_type = System.Web.HttpUtility.UrlDecode(_user_type);

        if (_date_from == null || _date_from == "")
        {
          var date = DateTime.Now;
          var _defaultdate_from = new DateTime(date.Year, date.Month, 1);
          _date_from = _defaultdate_from.ToShortDateString();
          _defaultdate_from = new DateTime(date.Year, date.Month, 1).AddMonths(1).AddDays(-1);
          _date_to = _defaultdate_from.ToShortDateString();
        }
        int userId = _activeUser.UserId;
        var payroll_period_response = new List<Payroll_Period_DTO>();
        var payroll_periods = new string[] { "Twice A Month", "Monthly" };

        foreach (string _current_payroll_period in payroll_periods)
        {
          List<Get_Payroll_History> responseData = _payrollRepository.GetHistory(userId, _location, _departments, _users, _current_payroll_period,
            _payroll_types, _user_status, _date_from, _date_to, _user_type);

          if (responseData != null)
          {
            IEnumerable<IGrouping<DateTime, Get_Payroll_History>> periods = responseData.GroupBy(e => e.periodStartDate);
            foreach (IGrouping<DateTime, Get_Payroll_History> period in periods)
            {
              var item = new Payroll_Period_DTO();
              Get_Payroll_History firstItem = period.FirstOrDefault();
              item.PeriodStart = firstItem.periodStartDate;
              item.PeriodEnd = firstItem.periodEndDate;
              item.PayPeriodCompleted = firstItem.periodEndDate < DateTime.Now.Date ? true : false;

              item.Users = new List<User_Payroll_Info_DTO>();

              foreach (Get_Payroll_History data in period)
              {


                item.Users.Add(new User_Payroll_Info_DTO
                {
                  Username = data.user_name,
                  user_position = data.user_position,
                  payroll_type = data.payroll_type,
                  user_category = data.user_category,
                  regular_hours = data.regular_hours,
                  last_week_overtime_hours = data.last_week_overtime_hours,
                  fixed_user_regular_overtime = data.fixed_user_regular_overtime,
                  overtime_hours = data.overtime_hours,
                  timeoff_hours = data.timeoff_hours,
                  previous_payroll_overtime_hours = data.previous_payroll_overtime_hours,
                  previous_payroll_standby_hours = data.previous_payroll_standby_hours,
                  Holidays = data.holidays,
                  pst_leaves = data.pst_leaves,
                  pvt_leaves = data.pvt_leaves,
                  maternity_leaves = data.maternity_leaves,
                  paternity_leaves = data.paternity_leaves,
                  marriage_leaves = data.marriage_leaves,
                  exempt_leaves = data.exempt_leaves,
                  regular_payrate = data.regular_payrate,
                  overtime_payrate = data.overtime_payrate,
                  monthly_salary = data.monthly_salary,
                  hourly_payrate = data.hourly_payrate,
                  regular_pay = data.regular_pay,
                  overtime_pay = data.overtime_pay,
                  previous_payroll_overtime_pay = data.previous_payroll_overtime_pay,
                  previous_payroll_standby_pay = data.previous_payroll_standby_pay,
                  time_off_pay = data.time_off_pay,
                  allowance = data.allowance,
                  bonus_adj = data.bonus_adj,
                  bonus_adj_notes = data.bonus_adj_notes,
                  reimbursements_amount = data.reimbursements_amount,
                  reimbursements_notes = data.reimbursements_notes,
                  partial_hrs = data.partial_hrs,
                  absent_hrs = data.absent_hrs,
                  unpaid_leaves_hrs = data.unpaid_leaves_hrs,
                  total_payment = data.total_payment,
                  UserId = data.user_id,
                  payroll_period = data.payroll_period,
                  payroll_currency = data.payroll_currency,
                  payperiod_working_hours = data.payperiod_working_hours,
                  is_voided = data.is_voided,
                  void_reason = data.void_reason,
                  user_type = data.user_type,
                  department_names = data.department_names
                });
              }
              payroll_period_response.Add(item);
            }

          }
        }
        return Ok(payroll_period_response);
      }
      catch (Exception ex)
      {
        return StatusCode(500, "Unable to load payroll");
      }
    }

    /// <summary>
    /// Stores each posted payroll line as a new PayrollLock row, copying every field as the client
    /// sent it, with no recomputation. All rows are added to the context and written by one
    /// SaveChanges call. An empty list saves nothing and returns 200, and any exception, including
    /// a null list, returns 500.
    /// </summary>
    [HttpPost("MarkAsPaid")]
    public async Task<IActionResult> MarkAsPaid(List<PayrollLockDTO> userPayrolls)
    {


      try

      {

        foreach (PayrollLockDTO item in userPayrolls)
        {
          var prevPayroll = new PayrollLock();
          prevPayroll.user_id = item.user_id;
          prevPayroll.user_position = item.user_position;
          prevPayroll.date_from = item.date_from;
          prevPayroll.date_to = item.date_to;
          prevPayroll.payroll_period = item.payroll_period;
          prevPayroll.payroll_type = item.payroll_type;
          prevPayroll.holidays = item.holidays;
          prevPayroll.pst_leaves = item.pst_leaves;
          prevPayroll.pvt_leaves = item.pvt_leaves;
          prevPayroll.marriage_leaves = item.marriage_leaves;
          prevPayroll.maternity_leaves = item.maternity_leaves;
          prevPayroll.paternity_leaves = item.paternity_leaves;
          prevPayroll.exempt_leaves = item.exempt_leaves;
          prevPayroll.timeoff_hours = item.timeoff_hours;
          prevPayroll.previous_payroll_overtime_hours = item.previous_payroll_overtime_hours;
          prevPayroll.overtime_hours = item.overtime_hours;
          prevPayroll.regular_hours = item.regular_hours;
          prevPayroll.last_week_overtime_hours = item.last_week_overtime_hours;
          prevPayroll.fixed_user_regular_overtime = item.fixed_user_regular_overtime;
          prevPayroll.regular_payrate = item.regular_payrate;
          prevPayroll.overtime_payrate = item.overtime_payrate;
          prevPayroll.time_off_pay = item.time_off_pay;
          prevPayroll.regular_pay = item.regular_pay;
          prevPayroll.overtime_pay = item.overtime_pay;
          prevPayroll.previous_payroll_overtime_pay = item.previous_payroll_overtime_pay;
          prevPayroll.bonus_adj = item.bonus_adj;
          prevPayroll.allowance = item.allowance;
          prevPayroll.total_payment = item.total_payment;
          prevPayroll.reimbursements_amount = item.reimbursements_amount;
          prevPayroll.reimbursements_notes = item.reimbursements_notes;
          prevPayroll.bonus_adj_notes = item.bonus_adj_notes;
          prevPayroll.is_paid = item.is_paid;
          prevPayroll.paid_date = item.paid_date;
          prevPayroll.previous_payroll_standby_hours = item.previous_payroll_standby_hours;
          prevPayroll.previous_payroll_standby_pay = item.previous_payroll_standby_pay;
          prevPayroll.partial_hrs = item.partial_hrs;
          prevPayroll.absent_hrs = item.absent_hrs;
          prevPayroll.unpaid_leaves_hrs = item.unpaid_leaves_hrs;
          prevPayroll.user_category = item.user_category;
          prevPayroll.payroll_currency = item.payroll_currency;
          prevPayroll.monthly_salary = item.monthly_salary;
          prevPayroll.hourly_payrate = item.hourly_payrate;
          prevPayroll.payperiod_working_hours = item.payperiod_working_hours;
          // Marking the entry as Added makes the context insert it as a new row on save.
          _context.Entry(prevPayroll).State = EntityState.Added;
        }



        _context.SaveChanges();
        return Ok();
      }
      catch (Exception ex)
      {
        return StatusCode(500, "Unable to mark payroll as paid");
      }
    }

    /// <summary>
    /// Converts seconds since the Unix epoch to a UTC DateTime. Multiplying by TicksPerSecond, a
    /// long, widens the product to long. For example, 86400 gives midnight UTC one day after the
    /// epoch, and negative values land before it.
    /// </summary>
    public static DateTime UnixTimestampToDateTime(int unixTime)
    {
      DateTime newDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      long ticks = unixTime * TimeSpan.TicksPerSecond;
      TimeSpan timeSpan = new TimeSpan(ticks);
      return newDateTime.Add(timeSpan);
    }

    /// <summary>
    /// Creates or updates the draft adjustments for one user and period. A draft is identified by
    /// user_id plus equal start_date and end_date. Only the bonus and reimbursement fields are
    /// stored, and an existing draft has them overwritten. A null body does nothing and returns
    /// 200, and an exception returns a JSON 500.
    /// </summary>
    [HttpPost("SavePayrollDraft")]
    public async Task<IActionResult> SavePayrollDraft(PayrollDraftModel payrollDraft)
    {

      try
      {

        if (payrollDraft != null)
        {
          var prevPayroll = _context.Payroll_Draft.Where(e => e.user_id == payrollDraft.user_id && e.start_date == payrollDraft.start_date && e.end_date == payrollDraft.end_date).FirstOrDefault();
          if (prevPayroll == null)
          {
            var data = new Payroll_Draft()
            {
              user_id = payrollDraft.user_id,
              start_date = payrollDraft.start_date,
              end_date = payrollDraft.end_date,
              bonus_adjust = payrollDraft.bonus_adjust,
              adjust_note = payrollDraft.adjust_note,
              reimbursement_amount = payrollDraft.reimbursement_amount,
              reimbursement_note = payrollDraft.reimbursement_note,
            };

            _context.Payroll_Draft.Add(data);
            await _context.SaveChangesAsync();
          }
          else
          {
            prevPayroll.bonus_adjust = payrollDraft.bonus_adjust;
            prevPayroll.adjust_note = payrollDraft.adjust_note;
            prevPayroll.reimbursement_amount = payrollDraft.reimbursement_amount;
            prevPayroll.reimbursement_note = payrollDraft.reimbursement_note;
            // Marking the entry as Modified makes the save write all of its columns, not only the
            // four just changed.
            _context.Entry(prevPayroll).State = EntityState.Modified;
            await _context.SaveChangesAsync();
          }



          return Ok();
        }

      }
      catch (Exception ex)
      {
        return new JsonResult(new
        {
          Message = "some error accured."
        }) { StatusCode = 500 };
      }

      return Ok();

    }

    /// <summary>
    /// Returns each matching user's current payroll settings as JSON, filtered by the repository;
    /// an exception returns a JSON 500.
    /// </summary>
    [HttpGet("GetPayRollData")]
    public async Task<IActionResult> GetPayRollData(string _location = null, string _departments = null,
      string _users = null, string _user_status = null)
    {
      try
      {
        List<User_PayRoll_Data> responseData = _payrollRepository.GetUserPayRollData(_location, _departments, _users, _user_status);
        return new JsonResult(responseData);
      }
      catch (Exception ex) {
        return new JsonResult(new
        {
          Message = "Unable to load payroll data"
        }) { StatusCode = 500 };
      }
    }

    /// <summary>
    /// Applies a batch of per-user payroll setting changes for the active company. Each existing
    /// record gets an audit row of old and new values, and records are updated or created only when
    /// update_current_record is set. An empty list returns success without touching the database.
    /// </summary>
    [HttpPost("UpdateUsersPayroll")]
    public IActionResult UpdateUsersPayroll(List<User_PayRoll_Data> model)
    {
      if (model.Count == 0)
      {
        return new JsonResult(new { Success = true, Message = "Success" });
      }
      try
      {
        foreach (var item in model)
        {
          // When InActiveCompany returns false for any user, the request ends with 404 before
          // SaveChanges, so logs and updates already prepared for earlier users are not saved
          // either.
          if (!_context.InActiveCompany(item.user_id))
          {
            return new JsonResult(new { Success = false, Message = "User not found" }) { StatusCode = 404 };
          }
          // The record is looked up by user and by the active user's company key; the first match
          // is used.
          var prevPRecord = _context.Payroll.Where(x =>x.user_id == item.user_id && x.company_id == _activeUser.company_key).FirstOrDefault();

          // An audit log is added whenever a record exists, even when update_current_record is
          // false; a user with no record gets no log entry.
          if (prevPRecord != null)
          {
            var log = new Log_Payroll_Update();
            log.user_id = item.user_id;
            log.date = item.date;
            log.old_payroll_period = prevPRecord.payroll_period;
            log.new_payroll_period = item.payroll_period;
            log.old_payroll_type = prevPRecord.payroll_type;
            log.new_payroll_type = item.payroll_type;
            log.old_payroll_currency = prevPRecord.payroll_currency;
            log.new_payroll_currency = item.payroll_currency;
            log.old_total_salary = Convert.ToString(prevPRecord.total_salary);
            log.new_total_salary = item.total_salary;
            log.old_payroll_rate = prevPRecord.payroll_rate;
            log.new_payroll_rate = item.payroll_rate;
            log.old_payroll_allownce = Convert.ToString(prevPRecord.payroll_allownce);
            log.new_payroll_allownce = item.payroll_allownce;
            log.old_payroll_status = prevPRecord.payroll_status;
            log.new_payroll_status = item.payroll_status;
            log.notes = item.notes;
            _context.Log_Payroll_Update.Add(log);
            _context.Entry(log).State = EntityState.Added;
          }
          if (item.update_current_record)
          {
            // With no existing record, a new Payroll row is created for the user under the active
            // company; the state set below inserts it while its id is still 0 and updates it
            // otherwise.
            prevPRecord ??= new Payroll { user_id = item.user_id, company_id = _activeUser.company_key };
            prevPRecord.payroll_period = item.payroll_period;
            prevPRecord.payroll_type = item.payroll_type;
            prevPRecord.payroll_currency = item.payroll_currency;
            prevPRecord.total_salary =  Convert.ToDouble(item.total_salary);
            prevPRecord.payroll_rate = item.payroll_rate;
            // The allowance is parsed as a double, then Convert.ToInt32 rounds to the nearest
            // integer with ties to even: "12.7" gives 13, "12.5" gives 12, and null or empty gives
            // 0.
            prevPRecord.payroll_allownce = item.payroll_allownce != null && item.payroll_allownce != "" ? Convert.ToInt32(Convert.ToDouble(item.payroll_allownce)) : 0;
            prevPRecord.payroll_status = item.payroll_status;
            _context.Payroll.Update(prevPRecord);
            _context.Entry(prevPRecord).State = prevPRecord.id == 0 ? EntityState.Added : EntityState.Modified;
          }
        }
        // A single save commits every log and record change of the batch; any exception returns
        // 400 with Success false.
        _context.SaveChanges();
      }
      catch (Exception ex)
      {
        return new JsonResult(new { Success = false, Message = "Unable to update payroll" }) { StatusCode = 400 };
      }
      return new JsonResult(new { Success = true, Message = "Success" });
    }

    /// <summary>
    /// Emails each listed user a payroll file received as a data URL, from a fixed sender address
    /// with the active user in CC. It stops at the first failed send and returns 400, and mails
    /// already sent stay sent. A null list sends nothing and returns 200.
    /// </summary>
    [HttpPost("SendPayrollOnMail")]
    public IActionResult SendPayrollOnMail(List<Send_Payroll_On_Mail_Params> users)
    {
      try
      {
        if (users != null)
        {
          foreach (Send_Payroll_On_Mail_Params item in users)
          {
            var emailNotification = new EmailNotification();

            // item.file is expected as "data:<mime type>;base64,<payload>", and the part after the
            // first comma is decoded into the attachment bytes; a value without a comma or with
            // bad base64 throws and ends in 400.
            string base64String = item.file.Split(',')[1];


            byte[] bytes = Convert.FromBase64String(base64String);

            string data = item.file.Split(',')[0];

            // For example, the header "data:application/pdf;base64" gives "application/pdf;base64"
            // after the colon, then "application/pdf" before the semicolon, which is used as
            // FileType.
            var temp = data.Split(':')[1];
            string type = temp.Split(';')[0];
            // The recipient is the target user's stored email and the CC is the active user's;
            // either comes back null when no user row matches.
            var userEmail = _context.Users.Where(x => x.user_id == item.user_id).Select(x => x.user_email).FirstOrDefault();
            var adminEmail = _context.Users.Where(x => x.user_id == _activeUser.UserId).Select(x => x.user_email).FirstOrDefault();

            MemoryStream memoryStream = new MemoryStream(bytes);

            emailNotification.Attachment = new List<MemoryStream>();
            emailNotification.RecipientEmail = userEmail;
            emailNotification.SenderName = _activeUser.Username;
            emailNotification.SenderEmail = "softwaresupport@payroll-mail.example";
            emailNotification.subject = "Payroll " + item.file_name;
            emailNotification.Message = "Here is your payroll details.";
            emailNotification.IsAttachment = true;
            emailNotification.FileName = item.file_name;
            emailNotification.FileType = type;
            emailNotification.Attachment.Add(memoryStream);
            emailNotification.CC = adminEmail;


            // A result Code of 0 is treated as a failed send.
            EmailResultEntity emailResult = EmailUtility.SendEmail(emailNotification);
            if (emailResult.Code == 0)
            {
              return BadRequest("Unable to send payroll mail");
            }
          }
        }
      }
      catch (Exception ex)
      {
        return BadRequest("Unable to send payroll mail");
      }
      return Ok();
    }
    /// <summary>
    /// Maps a MIME content type to a file extension through the MimeTypes library's MimeTypeMap.
    /// </summary>
    private static string GetExtension(string contentType)
    {
      return MimeTypeMap.GetExtension(contentType);

    }


    /// <summary>
    /// Marks the locked payroll rows of one period and the chosen users as voided, with the given
    /// reason. Rows match on the calendar dates of date_from and date_to, ignoring time of day.
    /// Rows already voided are skipped, so their earlier reason is kept. No match returns 400, and
    /// the changes are written by one save.
    /// </summary>
    [HttpPost("VoidHistory")]
    public async Task<IActionResult> VoidHistory(HistoryVoidDTO model)
    {

      try
      {
        List<PayrollLock> payrollLocks = _context.Payroll_Lock.Where(p => p.date_from.Date == model.periodStart.Date && p.date_to.Date == model.periodEnd.Date 
        && p.is_voided == false && model.selectedUsers.Contains(p.user_id))
        .ToList();

        // ToList never returns null, so an empty list is the case that reaches this branch.
        if (payrollLocks == null || payrollLocks.Count() == 0)
        {
          return BadRequest("No record found");
        }

        foreach (var item in payrollLocks)
        {
          item.is_voided = true;
          item.void_reason = model.reason;
          _context.Entry(item).State = EntityState.Modified;
        }


        _context.SaveChanges();

        return Ok();
      }
      catch (Exception ex)
      {

        return BadRequest("Unable to void history");
      }


    }


    /// <summary>
    /// Adds one reminder row per selected user, each with the same notes and date, and saves them
    /// all in one call; an empty selection saves nothing and returns 200.
    /// </summary>
    [HttpPost("AddReminder")]
    public async Task<IActionResult> AddReminder(ReminderDTO model)
    {

      try
      {

        foreach (var user in model.selectedUsers)
        {
          var reminder = new Payroll_Reminder()
          {
            user_id = user,
            notes = model.notes,
            date = model.date
          };
          _context.Entry(reminder).State = EntityState.Added;
        }

        _context.SaveChanges();
        return Ok();

      }
      catch (Exception ex)
      {

        return BadRequest("Unable to void history");
      }


    }

    /// <summary>
    /// Soft-deletes a reminder by setting is_deleted, leaving the row in the table. The entity
    /// comes from a tracked query, so the change is saved without setting its state. An unknown id
    /// returns 400.
    /// </summary>
    [HttpDelete("DeleteReminder")]
    public async Task<IActionResult> DeleteReminder(int id)
    {

      try
      {

        Payroll_Reminder payroll_Reminder = this._context.Payroll_Reminders.Where(p => p.id == id).FirstOrDefault();
        if (payroll_Reminder != null)
        {
          payroll_Reminder.is_deleted = true;
          _context.SaveChanges();
          return Ok();
        }

        return BadRequest("No record found");
      }
      catch (Exception ex)
      {

        return BadRequest("Unable to void history");
      }


    }

  }

}
