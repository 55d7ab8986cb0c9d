/*
 * Coravel mailable for reminders about time requests. The caller supplies the recipient and
 * subject in the DTO, and the TimeRequestsReminder view renders the remaining fields.
 */
using Coravel.Mailer.Mail;
using Coravel.Mailer.Mail.Interfaces;

using Microsoft.Extensions.Configuration;
using System;

namespace WebApi.Services
{
    public class TimeRequestsReminder_DTO
    {
        public string subject { get; set; }

        public string to { get; set; }
        public string user_name { get; set; }
        public string user_email { get; set; }

        public string pending_at_name { get; set; }
        public string pending_at_email { get; set; }

        public string from_name { get; set; }
        public DateTime request_date { get; set; }

        /// <summary>
        /// The id is nullable, so a reminder can be built without one.
        /// </summary>
        public int? request_id { get; set; }
        public string request_type { get; set; }
    }

    public class TimeRequestsReminderViewMailable : Mailable<TimeRequestsReminder_DTO>
    {
        private TimeRequestsReminder_DTO _dto;
        public TimeRequestsReminderViewMailable(TimeRequestsReminder_DTO user)
        {
            this._dto = user;
        }

        public override void Build()
        {
            // The recipient is the to field, not user_email or pending_at_email, so the caller
            // decides which address receives the reminder.
            this.To(_dto.to).Subject(_dto.subject).From(new MailRecipient("softwaresupport@mailer.example", "Support Desk"))
                 .View("~/Views/Mail/TimeRequestsReminder.cshtml", _dto);
        }
    }
}
