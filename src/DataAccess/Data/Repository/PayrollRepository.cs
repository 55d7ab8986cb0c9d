/*
 * Builds payroll data for the active user's company: computed pay-period rows, locked history
 * rows, per-user payroll settings and holiday events. GetPayroll splits the date range into
 * monthly or half-monthly periods and picks users through PayrollUsers and FilterUsers. It
 * bulk-loads attendance, requests, holidays, drafts, reminders and locks for all of them, then
 * derives every hour column per user and period in memory. GetHistory instead copies stored
 * Payroll_Lock rows. A user's last loaded Payroll record, else the location's defaults, supplies
 * period, type and currency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebApi.Models.DataModels;
using WebApi.Models.ViewModels;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.DataAccess.Data.Repository
{
    public class PayrollRepository : IPayrollRepository
    {
        private readonly ApplicationDbContext _db;
        private readonly ActiveUser _activeUser;
        /// <summary>
        /// Supplies the daily hour limit, which is the cap and the unit for every per-day
        /// calculation in GetPayroll.
        /// </summary>
        private readonly IWorkScheduleRepositry _workScheduleRepository;

        public PayrollRepository(ApplicationDbContext db, ActiveUser activeUser, IWorkScheduleRepositry workScheduleRepository)
        {
            _db = db;
            _activeUser = activeUser;
            _workScheduleRepository = workScheduleRepository;
        }

        public List<CalendarEvent_DTO> GetUserHolidays(int userId, DateTime startDate, DateTime endDate)
        {
            // Fetches holiday events for the single user through RepositoryScope.Holidays and
            // converts each with ToDto; a user with no entry gets an empty list.
            return RepositoryScope.Holidays(_db, new List<int> { userId }, startDate, endDate).GetValueOrDefault(userId, new List<Calendar_Event>()).Select(RepositoryScope.ToDto).ToList();
        }

        /// <summary>
        /// Returns one row per selected user per pay period overlapping the range, ordered by
        /// period start then user name, or an empty list when no period or no user qualifies.
        /// DateTime.Parse throws on null or unreadable date text.
        /// </summary>
        public List<Get_Payroll_Listing_Temp> GetPayroll(int userId, string _location, string _departments, string _users, string payroll_period, string _payroll_types, string _user_status, string _date_from, string _date_to, string _user_type)
        {
            DateTime from = DateTime.Parse(_date_from).Date, to = DateTime.Parse(_date_to).Date;
            var periods = new List<PayPeriod>();
            // Walks month starts from the month containing from until one passes to. With Twice A
            // Month each month yields days 1 to 15 and day 16 to month end; any other period value
            // yields one whole month. E.g. a 29-day February with Twice A Month gives 1 to 15 and
            // 16 to 29.
            for (var monthStart = new DateTime(from.Year, from.Month, 1); monthStart <= to; monthStart = monthStart.AddMonths(1))
            {
                var monthEnd = monthStart.AddMonths(1).AddDays(-1);
                if (payroll_period == "Twice A Month")
                {
                    periods.Add(new PayPeriod { start = monthStart, end = monthStart.AddDays(14) });
                    periods.Add(new PayPeriod { start = monthStart.AddDays(15), end = monthEnd });
                }
                else
                {
                    periods.Add(new PayPeriod { start = monthStart, end = monthEnd });
                }
            }
            // Drops periods that do not overlap the range, but kept periods stay whole: a range
            // starting on the 20th still includes the second half that begins on the 16th.
            periods = periods.Where(p => p.end >= from && p.start <= to).ToList();
            var users = PayrollUsers(_location, _departments, _users, payroll_period, _payroll_types, _user_status, _user_type);
            var result = new List<Get_Payroll_Listing_Temp>();
            // Returning here also skips every bulk query below.
            if (periods.Count == 0 || users.Count == 0)
            {
                return result;
            }

            var ids = users.Select(u => u.user.user_id).ToList();
            // Everything below is loaded once for all users over the span of all periods, starting
            // two months before the first period. That way the seven-day lookback before a period
            // and the recomputation of an earlier locked period can find older attendance and
            // overtime.
            DateTime rangeStart = periods.First().start.AddMonths(-2), rangeEnd = periods.Last().end;
            var attendance = _db.Attendance.Where(a => ids.Contains(a.user_id) && a.date >= rangeStart && a.date <= rangeEnd).ToList();
            // Only Approved overtime counts toward hours.
            var overTime = _db.Over_Time_Requests.Where(o => ids.Contains(o.user_id) && o.status == "Approved" && o.date >= rangeStart && o.date <= rangeEnd).ToList();
            // Approved time off overlapping the span, keeping just the fields used for proration.
            var timeOff = _db.Time_Off_Requests.Where(t => ids.Contains(t.user_id) && t.status == "Approved" && t.date_from <= rangeEnd && t.date_to >= rangeStart)
                .Select(t => new { t.user_id, t.time_off_type_id, t.date_from, t.date_to, t.hours }).ToList();
            // Type names are lower-cased, with null names stored as empty strings, so the keyword
            // tests below are case-insensitive.
            var timeOffTypes = _db.Time_Off_Types.ToDictionary(t => t.id, t => (t.name ?? "").ToLower());
            var events = RepositoryScope.Holidays(_db, ids, rangeStart, rangeEnd);
            var drafts = _db.Payroll_Draft.Where(d => ids.Contains(d.user_id) && d.start_date >= rangeStart).ToList();
            var reminders = _db.Payroll_Reminders.Where(r => ids.Contains(r.user_id) && r.date >= rangeStart).ToList();
            // Non-voided locks ending before rangeEnd, used for previous-period overtime and
            // standby hours.
            var locks = _db.Payroll_Lock.Where(l => ids.Contains(l.user_id) && !l.is_voided && l.date_to < rangeEnd).ToList();
            // Pending flex, overtime, time-off, edit and late requests, reduced to user and date
            // for counting per period; time off is dated by its start, and none of these is
            // limited to the loaded span.
            var pending = _db.Flex_Time_Requests.Where(r => r.status == "Pending" && ids.Contains(r.user_id)).Select(r => new { r.user_id, r.date }).ToList()
                .Concat(_db.Over_Time_Requests.Where(r => r.status == "Pending" && ids.Contains(r.user_id)).Select(r => new { r.user_id, r.date }).ToList())
                .Concat(_db.Time_Off_Requests.Where(r => r.status == "Pending" && ids.Contains(r.user_id)).Select(r => new { r.user_id, date = r.date_from }).ToList())
                .Concat(_db.Edit_Time_Requests.Where(r => r.status == "Pending" && ids.Contains(r.user_id)).Select(r => new { r.user_id, r.date }).ToList())
                .Concat(_db.Late_Time_Requests.Where(r => r.status == "Pending" && ids.Contains(r.user_id)).Select(r => new { r.user_id, r.date }).ToList()).ToList();

            foreach (var payrollUser in users)
            {
                var user = payrollUser.user;
                // Fixed Rate users count regular hours on workdays only and get their other capped
                // hours as fixed_user_regular_overtime; other types count every day.
                bool isFixed = payrollUser.type == "Fixed Rate";
                // The limit is read once, for the range's start date, and used for every period.
                double dailyLimit = _workScheduleRepository.GetUserLimits(user.user_id, from).daily;
                string weeklySchedule = payrollUser.location?.payroll_weekly_schedule;
                // Hours worked per calendar day, summing total_worked_min over all attendance rows
                // of that day; e.g. rows of 300 and 210 minutes give 8.5.
                var workedHours = attendance.Where(a => a.user_id == user.user_id).GroupBy(a => a.date.Date).ToDictionary(g => g.Key, g => g.Sum(a => a.total_worked_min) / 60.0);
                // Only events whose type contains holiday, in any case, affect workdays and
                // holiday hours.
                var holidays = events[user.user_id].Where(e => (e.type ?? "").ToLower().Contains("holiday")).ToList();
                var userTimeOff = timeOff.Where(t => t.user_id == user.user_id).ToList();
                var userOverTime = overTime.Where(o => o.user_id == user.user_id).ToList();
                // A day is a workday when the location's weekly schedule includes it and no
                // holiday event covers it.
                bool IsHoliday(DateTime day) => holidays.Any(e => e.start_date.Date <= day && e.end_date.Date >= day);
                bool IsWorkday(DateTime day) => IsScheduledDay(day, weeklySchedule) && !IsHoliday(day);
                // Regular sums each day's worked hours capped at dailyLimit; e.g. a limit of 8
                // with days of 9.5 and 6 hours gives 14. With workdaysOnly it skips rest days and
                // holidays.
                double Regular(DateTime start, DateTime end, bool workdaysOnly) => Days(start, end).Where(day => !workdaysOnly || IsWorkday(day))
                    .Sum(day => Math.Min(workedHours.GetValueOrDefault(day), dailyLimit));

                foreach (var period in periods)
                {
                    // Every date of the period, both ends included.
                    var days = Days(period.start, period.end);
                    // regular_payrate is total_salary for Fixed Rate users and payroll_rate
                    // otherwise, or 0 without a payroll record. allowance is halved for Twice A
                    // Month, e.g. 1000 becomes 500. payperiod_working_hours is scheduled days,
                    // holidays included, times dailyLimit, e.g. 11 days at 8 give 88.
                    // fixed_user_regular_overtime is capped hours on all days minus capped hours
                    // on workdays. Overtime minutes are divided by 60, and holiday_hrs counts
                    // scheduled days inside paid holidays times dailyLimit.
                    var row = new Get_Payroll_Listing_Temp
                    {
                        user_id = user.user_id,
                        user_name = user.user_name,
                        user_position = user.user_position,
                        user_category = user.user_category,
                        user_type = user.user_type,
                        department_names = payrollUser.departments,
                        periodStartDate = period.start,
                        periodEndDate = period.end,
                        payroll_period = payroll_period,
                        payroll_type = payrollUser.type,
                        payroll_currency = payrollUser.payroll?.payroll_currency ?? payrollUser.location?.payroll_currency,
                        regular_payrate = isFixed ? payrollUser.payroll?.total_salary ?? 0 : payrollUser.payroll?.payroll_rate ?? 0,
                        monthly_salary = payrollUser.payroll?.total_salary ?? 0,
                        allowance = (payrollUser.payroll?.payroll_allownce ?? 0) / (payroll_period == "Twice A Month" ? 2.0 : 1.0),
                        payperiod_working_hours = days.Count(day => IsScheduledDay(day, weeklySchedule)) * dailyLimit,
                        total_working_hours = Regular(period.start, period.end, isFixed),
                        fixed_user_regular_overtime = isFixed ? Regular(period.start, period.end, false) - Regular(period.start, period.end, true) : 0,
                        payperiod_overtime_hours = userOverTime.Where(o => o.date.Date >= period.start && o.date.Date <= period.end).Sum(o => o.minutes) / 60.0,
                        last_week_overtime_hours = userOverTime.Where(o => o.date.Date >= period.start.AddDays(-7) && o.date.Date < period.start).Sum(o => o.minutes) / 60.0,
                        holiday_hrs = days.Count(day => IsScheduledDay(day, weeklySchedule) && holidays.Any(e => e.is_paid && e.start_date.Date <= day && e.end_date.Date >= day)) * dailyLimit,
                        pending_requests_count = pending.Count(r => r.user_id == user.user_id && r.date.Date >= period.start && r.date.Date <= period.end),
                        reminder_notes = string.Join("; ", reminders.Where(r => r.user_id == user.user_id && r.date.Date >= period.start && r.date.Date <= period.end).Select(r => r.notes))
                    };
                    // A positive location overtime_payrate multiplies the regular rate, otherwise
                    // the factor is 1; e.g. 20 with 1.5 gives 30. A null location also gives
                    // factor 1, because the lifted comparison with null is false.
                    row.overtime_payrate = row.regular_payrate * (payrollUser.location?.overtime_payrate > 0 ? payrollUser.location.overtime_payrate : 1);

                    // This user's locks that ended before the period starts.
                    var userLocks = locks.Where(l => l.user_id == user.user_id && l.date_to.Date < period.start).ToList();
                    if (userLocks.Count > 0)
                    {
                        // Overtime counted here lies before the period, inside one of those locked
                        // ranges, and was created, or last modified, after the newest of those
                        // locks was created.
                        var lastLockTime = userLocks.Max(l => l.created_date);
                        row.previous_payroll_overtime_hours = userOverTime.Where(o => o.date.Date < period.start && (o.modified_date ?? o.created_date) > lastLockTime
                            && userLocks.Any(l => o.date.Date >= l.date_from.Date && o.date.Date <= l.date_to.Date)).Sum(o => o.minutes) / 60.0;
                        // previous is a lock ending exactly the day before this period starts.
                        var previous = userLocks.FirstOrDefault(l => l.date_to.Date == period.start.AddDays(-1));
                        if (previous != null)
                        {
                            // Standby hours are the capped regular hours recomputed now for that
                            // locked range under its payroll type, minus the regular_hours stored
                            // in the lock, never below 0; e.g. 86 now against 80 locked gives 6.
                            row.previous_payroll_standby_hours = Math.Max(0, Regular(previous.date_from.Date, previous.date_to.Date, previous.payroll_type == "Fixed Rate") - previous.regular_hours);
                        }
                    }

                    // Days covered by any approved time off in this period; the absence check
                    // below skips them.
                    var leaveDays = new HashSet<DateTime>();
                    foreach (var request in userTimeOff)
                    {
                        var requestDays = Days(request.date_from.Date, request.date_to.Date);
                        var daysInPeriod = requestDays.Where(day => day >= period.start && day <= period.end).ToList();
                        leaveDays.UnionWith(daysInPeriod);
                        // A request's hours are spread evenly over its calendar days, and only the
                        // share inside the period counts; e.g. 40 hours over 5 days with 2 in the
                        // period adds 16.
                        double hours = requestDays.Count == 0 ? 0 : request.hours * daysInPeriod.Count / requestDays.Count;
                        string typeName = timeOffTypes.GetValueOrDefault(request.time_off_type_id, "");
                        // The first keyword found in the lower-cased type name picks the bucket,
                        // in this order, so a name containing both unpaid and vacation counts as
                        // unpaid. A type matching no keyword, or an unknown type id, adds no
                        // hours, though its days stay in leaveDays.
                        if (typeName.Contains("unpaid"))
                        {
                            row.unpaid_leaves_hrs += hours;
                        }
                        else if (typeName.Contains("pvt") || typeName.Contains("vacation"))
                        {
                            row.pvt_leaves_hrs += hours;
                        }
                        else if (typeName.Contains("pst") || typeName.Contains("sick"))
                        {
                            row.pst_leaves_hrs += hours;
                        }
                        else if (typeName.Contains("maternity"))
                        {
                            row.maternity_leaves_hrs += hours;
                        }
                        else if (typeName.Contains("paternity"))
                        {
                            row.paternity_leaves_hrs += hours;
                        }
                        else if (typeName.Contains("marriage"))
                        {
                            row.marriage_leaves_hrs += hours;
                        }
                        else if (typeName.Contains("exempt"))
                        {
                            row.exempt_leaves_hrs += hours;
                        }
                    }

                    // Only past workdays without leave are checked, so today and future days are
                    // never absent or partial.
                    foreach (var day in days.Where(day => day < DateTime.Today && IsWorkday(day) && !leaveDays.Contains(day)))
                    {
                        double hours = workedHours.GetValueOrDefault(day);
                        // A day with no worked hours books a full dailyLimit as absent, and fewer
                        // hours than the limit book the shortfall as partial, e.g. 5 of 8 adds 3;
                        // reaching or passing the limit adds nothing.
                        if (hours == 0)
                        {
                            row.absent_hrs += dailyLimit;
                        }
                        else if (hours < dailyLimit)
                        {
                            row.partial_hrs += dailyLimit - hours;
                        }
                    }

                    // A draft whose dates match the period exactly supplies the bonus and
                    // reimbursement entries; among several, the last one loaded wins.
                    var draft = drafts.LastOrDefault(x => x.user_id == user.user_id && x.start_date.Date == period.start && x.end_date.Date == period.end);
                    if (draft != null)
                    {
                        row.bonus_adj = draft.bonus_adjust;
                        row.bonus_adj_notes = draft.adjust_note;
                        row.reimbursements_amount = draft.reimbursement_amount;
                        row.reimbursements_notes = draft.reimbursement_note;
                    }
                    result.Add(row);
                }
            }
            return result.OrderBy(r => r.periodStartDate).ThenBy(r => r.user_name).ToList();
        }

        /// <summary>
        /// Returns stored payroll locks, voided ones included, that overlap the range for the
        /// filtered users and the given payroll_period, optionally limited to the comma-separated
        /// _payroll_types. Values come from the lock, except user name, user type and departments,
        /// which come from the current user data.
        /// </summary>
        public List<Get_Payroll_History> GetHistory(int userId, string _location, string _departments, string _users, string payroll_period, string _payroll_types, string _user_status, string _date_from, string _date_to, string _user_type)
        {
            // to moves to the next midnight, so with l.date_from < to a lock starting at any time
            // on the _date_to day still overlaps.
            DateTime from = DateTime.Parse(_date_from).Date, to = DateTime.Parse(_date_to).Date.AddDays(1);
            var users = FilterUsers(_location, _departments, _users, _user_status, _user_type).ToDictionary(u => u.user.user_id);
            var ids = users.Keys.ToList();
            var types = Words(_payroll_types);
            // The type filter runs in memory after ToList, and an empty types list keeps every
            // type. Results are ordered by lock start date then id.
            return _db.Payroll_Lock.Where(l => ids.Contains(l.user_id) && l.payroll_period == payroll_period && l.date_from < to && l.date_to >= from)
                .OrderBy(l => l.date_from).ThenBy(l => l.id).ToList()
                .Where(l => types.Count == 0 || types.Contains(l.payroll_type))
                .Select(l => new Get_Payroll_History
                {
                    user_id = l.user_id,
                    user_name = users[l.user_id].user.user_name,
                    user_position = l.user_position,
                    user_category = l.user_category,
                    user_type = users[l.user_id].user.user_type,
                    department_names = users[l.user_id].departments,
                    periodStartDate = l.date_from,
                    periodEndDate = l.date_to,
                    payroll_period = l.payroll_period,
                    payroll_type = l.payroll_type,
                    payroll_currency = l.payroll_currency,
                    regular_hours = l.regular_hours,
                    last_week_overtime_hours = l.last_week_overtime_hours,
                    fixed_user_regular_overtime = l.fixed_user_regular_overtime,
                    overtime_hours = l.overtime_hours,
                    timeoff_hours = l.timeoff_hours,
                    previous_payroll_overtime_hours = l.previous_payroll_overtime_hours,
                    previous_payroll_standby_hours = l.previous_payroll_standby_hours,
                    holidays = l.holidays,
                    pst_leaves = l.pst_leaves,
                    pvt_leaves = l.pvt_leaves,
                    maternity_leaves = l.maternity_leaves,
                    paternity_leaves = l.paternity_leaves,
                    marriage_leaves = l.marriage_leaves,
                    exempt_leaves = l.exempt_leaves,
                    regular_payrate = l.regular_payrate,
                    overtime_payrate = l.overtime_payrate,
                    monthly_salary = l.monthly_salary,
                    hourly_payrate = l.hourly_payrate,
                    regular_pay = l.regular_pay,
                    overtime_pay = l.overtime_pay,
                    previous_payroll_overtime_pay = l.previous_payroll_overtime_pay,
                    previous_payroll_standby_pay = l.previous_payroll_standby_pay,
                    time_off_pay = l.time_off_pay,
                    allowance = l.allowance,
                    bonus_adj = l.bonus_adj,
                    bonus_adj_notes = l.bonus_adj_notes,
                    reimbursements_amount = l.reimbursements_amount,
                    reimbursements_notes = l.reimbursements_notes,
                    partial_hrs = l.partial_hrs,
                    absent_hrs = l.absent_hrs,
                    unpaid_leaves_hrs = l.unpaid_leaves_hrs,
                    total_payment = l.total_payment,
                    payperiod_working_hours = l.payperiod_working_hours,
                    is_voided = l.is_voided,
                    void_reason = l.void_reason
                }).ToList();
        }

        /// <summary>
        /// Lists one entry per filtered user of any user type, using the last loaded Payroll row
        /// for that user. Without a row it falls back to the location's period, type and currency
        /// and to the user's company_key. Salary and allowance are returned as strings, which are 0
        /// when there is no payroll row.
        /// </summary>
        public List<User_PayRoll_Data> GetUserPayRollData(string _location, string _departments, string _users, string _user_status)
        {
            var users = FilterUsers(_location, _departments, _users, _user_status, null);
            var ids = users.Select(u => u.user.user_id).ToList();
            var payrolls = _db.Payroll.Where(p => ids.Contains(p.user_id)).ToList();
            return users.Select(payrollUser =>
            {
                var payroll = payrolls.LastOrDefault(x => x.user_id == payrollUser.user.user_id);
                return new User_PayRoll_Data
                {
                    user_id = payrollUser.user.user_id,
                    user_name = payrollUser.user.user_name,
                    company_id = payroll?.company_id ?? payrollUser.user.company_key,
                    payroll_period = payroll?.payroll_period ?? payrollUser.location?.payroll_period,
                    payroll_type = payroll?.payroll_type ?? payrollUser.location?.payroll_type,
                    payroll_currency = payroll?.payroll_currency ?? payrollUser.location?.payroll_currency,
                    total_salary = Convert.ToString(payroll?.total_salary ?? 0),
                    payroll_rate = payroll?.payroll_rate ?? 0,
                    payroll_allownce = Convert.ToString(payroll?.payroll_allownce ?? 0),
                    payroll_status = payroll?.payroll_status
                };
            }).ToList();
        }

        /// <summary>
        /// A pay period given by its inclusive start and end dates.
        /// </summary>
        private class PayPeriod
        {
            public DateTime start;
            public DateTime end;
        }

        /// <summary>
        /// A filtered user with resolved location, department names joined by commas, Payroll row
        /// and effective payroll type; PayrollUsers fills payroll and type, while FilterUsers
        /// leaves them empty.
        /// </summary>
        private class PayrollUser
        {
            public User user;
            public Location location;
            public Payroll payroll;
            public string departments;
            public string type;
        }

        /// <summary>
        /// Keeps users whose effective payroll period, from their Payroll row else their location,
        /// equals payroll_period exactly, and whose effective type is listed in _payroll_types when
        /// that list is non-empty.
        /// </summary>
        private List<PayrollUser> PayrollUsers(string _location, string _departments, string _users, string payroll_period, string _payroll_types, string _user_status, string _user_type)
        {
            var users = FilterUsers(_location, _departments, _users, _user_status, _user_type);
            var ids = users.Select(u => u.user.user_id).ToList();
            var payrolls = _db.Payroll.Where(p => ids.Contains(p.user_id)).ToList();
            var types = Words(_payroll_types);
            foreach (var payrollUser in users)
            {
                // The last matching row in loaded order is taken as the user's payroll record.
                payrollUser.payroll = payrolls.LastOrDefault(p => p.user_id == payrollUser.user.user_id);
                payrollUser.type = payrollUser.payroll?.payroll_type ?? payrollUser.location?.payroll_type;
            }
            return users.Where(payrollUser => (payrollUser.payroll?.payroll_period ?? payrollUser.location?.payroll_period) == payroll_period
                && (types.Count == 0 || types.Contains(payrollUser.type))).ToList();
        }

        /// <summary>
        /// Selects the active company's users who pass the location, department, user and status
        /// filters and, when _user_type lists any types, have one of those types; the result is
        /// ordered by user name.
        /// </summary>
        private List<PayrollUser> FilterUsers(string _location, string _departments, string _users, string _user_status, string _user_type)
        {
            var userTypes = Words(_user_type);
            var users = _db.Users.Where(u => u.company_key == _activeUser.company_key).Filter(_db, _location, _departments, _users, _user_status)
                .Where(u => userTypes.Count == 0 || userTypes.Contains(u.user_type)).ToList();
            // Every user-department link and every department and location are loaded into memory
            // for the lookups below.
            var userDepartments = _db.User_Departments.ToList();
            var departmentNames = _db.Departments.ToDictionary(d => d.department_id, d => d.department_name);
            var locations = _db.Locations.ToDictionary(l => l.location_id);
            return users.Select(user =>
            {
                // Department ids come from the link table plus the user's own department_id, kept
                // only when that department exists and without duplicates; e.g. links 3 and 5 plus
                // a primary of 3 give 3, 5.
                var departmentIds = userDepartments.Where(d => d.uid == user.user_id).Select(d => d.depid).Append(user.department_id).Where(departmentNames.ContainsKey).Distinct().ToList();
                // A location is found only when user_location parses as the integer id of an
                // existing location; otherwise it is null.
                return new PayrollUser
                {
                    user = user,
                    location = int.TryParse(user.user_location, out int locationId) ? locations.GetValueOrDefault(locationId) : null,
                    departments = string.Join(", ", departmentIds.Select(d => departmentNames[d]))
                };
            }).OrderBy(payrollUser => payrollUser.user.user_name).ToList();
        }

        /// <summary>
        /// Returns false on the schedule's two rest days: tue-sat rests Sunday and Monday, sun-thu
        /// rests Friday and Saturday, and any other value, including null, rests Saturday and
        /// Sunday. The match ignores case.
        /// </summary>
        private static bool IsScheduledDay(DateTime day, string week)
        {
            var rest = (week ?? "").ToLower() switch
            {
                "tue-sat" => new[] { DayOfWeek.Sunday, DayOfWeek.Monday },
                "sun-thu" => new[] { DayOfWeek.Friday, DayOfWeek.Saturday },
                _ => new[] { DayOfWeek.Saturday, DayOfWeek.Sunday }
            };
            return !rest.Contains(day.DayOfWeek);
        }

        /// <summary>
        /// Every date from from to to inclusive, with the time of day dropped; empty when from is
        /// after to.
        /// </summary>
        private static List<DateTime> Days(DateTime from, DateTime to)
        {
            var days = new List<DateTime>();
            for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
            {
                days.Add(d);
            }
            return days;
        }

        /// <summary>
        /// Splits a comma list into trimmed, non-empty entries; null or empty text gives an empty
        /// list, which callers treat as no filter.
        /// </summary>
        private static List<string> Words(string text)
        {
            return (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
    }
}
