/*
 * Coravel mailable that sends the reset-password email to the DTO's address from a fixed support
 * sender. It renders ResetPassword.cshtml with the DTO, including its code, as the view model.
 */
using Coravel.Mailer.Mail;
using Coravel.Mailer.Mail.Interfaces;

using Microsoft.Extensions.Configuration;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.Services
{
    public class ResetPasswordMailable_DTO
    {
        public string user_email { get; set; }
        public string user_name { get; set; }
        public string code { get; set; }
    }
    public class ResetPasswordViewMailable : Mailable<ResetPasswordMailable_DTO>
    {
        private ResetPasswordMailable_DTO _dto;
        public ResetPasswordViewMailable(ResetPasswordMailable_DTO user)
        {
            this._dto = user;
        }

        public override void Build()
        {
           
            this.To(_dto.user_email).From(new MailRecipient("softwaresupport@mailer.example", "Support Desk")).Subject("Reset Password")
                .View("~/Views/Mail/ResetPassword.cshtml", _dto);
        }
    }
}
