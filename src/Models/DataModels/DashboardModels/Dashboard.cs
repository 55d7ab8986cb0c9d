/*
 * Shapes for the dashboard's own-user details. Dashboard_UserDetailsMe is one flat row holding
 * leave balances and per-kind request counts. Dashboard_UserDetailsMeViewModel groups the same
 * kind of data into a balanceTime object and one count object per request kind. The five count
 * classes add nothing to RequestCounts and differ only in their type names.
 */
namespace WebApi.Models.DataModels.DashboardModels
{
    public class Dashboard_UserDetailsMe
    {
        public int user_id { get; set; }
        public string user_name { get; set; }
        public string location_name { get; set; }
        public string access_level { get; set; }

        /// <summary>
        /// The pst_ and pvt_ fields each come in four kinds, allowed, available, carryover and
        /// taken, and share names with balanceTime's fields.
        /// </summary>
        public double pst_allowed { get; set; }
        public double pst_available { get; set; }
        public double pst_carryover { get; set; }
        public double pst_taken { get; set; }
        public double pvt_allowed { get; set; }
        public double pvt_available { get; set; }
        public double pvt_carryover { get; set; }
        public double pvt_taken { get; set; }

        /// <summary>
        /// There are five prefixes, each with approved, pending and rejected counts, the same three
        /// values that RequestCounts holds.
        /// </summary>
        public int ltr_approved_count { get; set; }
        public int ltr_pending_count { get; set; }
        public int ltr_rejected_count { get; set; }
        public int etr_approved_count { get; set; }
        public int etr_pending_count { get; set; }
        public int etr_rejected_count { get; set; }
        public int ftr_approved_count { get; set; }
        public int ftr_pending_count { get; set; }
        public int ftr_rejected_count { get; set; }
        public int otr_approved_count { get; set; }
        public int otr_pending_count { get; set; }
        public int otr_rejected_count { get; set; }
        public int tor_approved_count { get; set; }
        public int tor_pending_count { get; set; }
        public int tor_rejected_count { get; set; }
    }

    public class Dashboard_UserDetailsMeViewModel
    {
        public int user_id { get; set; }
        public string user_name { get; set; }
        public string location_name { get; set; }
        public string access_level { get; set; }
        /// <summary>
        /// The property names match their type names, which are lowercase.
        /// </summary>
        public balanceTime balanceTime { get; set; }
        public lateTimeRequest lateTimeRequest { get; set; }
        public editTimeRequest editTimeRequest { get; set; }
        public flexTimeRequest flexTimeRequest { get; set; }
        public overTimeRequest overTimeRequest { get; set; }
        public timeOffRequest timeOffRequest { get; set; }
    }

    public class balanceTime
    {
        public double pst_allowed { get; set; }
        public double pst_available { get; set; }
        public double pst_carryover { get; set; }
        public double pst_taken { get; set; }
        public double pvt_allowed { get; set; }
        public double pvt_available { get; set; }
        public double pvt_carryover { get; set; }
        public double pvt_taken { get; set; }
    }

    public class RequestCounts
    {
        public int approved_count { get; set; }
        public int pending_count { get; set; }
        public int rejected_count { get; set; }
    }

    /// <summary>
    /// This and the four classes below inherit the three counts without change.
    /// </summary>
    public class lateTimeRequest : RequestCounts
    {
    }

    public class editTimeRequest : RequestCounts
    {
    }

    public class flexTimeRequest : RequestCounts
    {
    }

    public class overTimeRequest : RequestCounts
    {
    }

    public class timeOffRequest : RequestCounts
    {
    }
}
