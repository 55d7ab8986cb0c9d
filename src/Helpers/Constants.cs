/*
 * String constants for approval status, approval flow order and flex-time kinds, along with the
 * Permissions enum of request kinds and a wrapper that exposes a single message property.
 */
namespace WebApi.Helpers
{
    public static class ApprovalStatus
    {
        public const string Pending = "Pending";
        public const string Approved = "Approved";
        public const string Rejected = "Rejected";
    }

    public static class ApprovalFlowType
    {
        public const string ChronologicalOrder = "ChronologicalOrder";
        public const string AllAtOnce = "AllAtOnce";
    }

    public static class FlexTimeType
    {
        public const string LateStart = "LateStart";
        public const string EarlyLeave = "EarlyLeave";
        public const string ExtendedShift = "ExtendedShift";
    }

    public static class FlexTimeMakeupType
    {
        public const string After = "After";
        public const string Before = "Before";
        public const string LateStart = "LateStart";
        public const string EarlyLeave = "EarlyLeave";
    }

    /// <summary>
    /// These numeric values are cast and sent as permissionId to the ApprovalWorkFlowSteps
    /// procedure, and the workflow helper's switch selects a workflow id from them, so changing a
    /// value changes both.
    /// </summary>
    public enum Permissions
    {
        EDIT_TIME_REQUEST = 12,
        TIME_OFF_REQUEST = 13,
        FLEX_TIME_REQUEST = 14,
        OVER_TIME_REQUEST = 15,
        EVALUATIONS = 16
    }

    public class MessageResponse<T>
    {
        public T message { get; set; }

        public MessageResponse(T message)
        {
            this.message = message;
        }
    }
}
