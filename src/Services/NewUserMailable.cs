/*
 * Defines Coravel mailables for new-user emails, each rendering a Razor view from the Views/Mail
 * folder and sending from a fixed support sender. NewUserViewMailable sends to the user's own
 * email address and passes the DTO, including its code, to the view as the model. The test variant
 * takes a bare email address and sets no subject.
 */
using Coravel.Mailer.Mail;
using Coravel.Mailer.Mail.Interfaces;

using Microsoft.Extensions.Configuration;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.Services
{
    public class NewUserMailable_DTO
    {
        public User user { get; set; }
        public string code { get; set; }
    }
    public class NewUserViewMailable : Mailable<NewUserMailable_DTO>
    {
        private NewUserMailable_DTO _dto;
        public NewUserViewMailable(NewUserMailable_DTO user)
        {
            this._dto = user;
        }

        public override void Build()
        {
            
           // The recipient comes from the nested user, so a DTO with a null user throws here when
           // Build runs.
           this.To(_dto.user.user_email).From(new MailRecipient("softwaresupport@mailer.example", "Support Desk")).Subject("Setup Password")
                .View("~/Views/Mail/NewUser.cshtml", _dto);
        }
    }

    public class NewUserMailable_test
    {
        public string email { get; set; }
        public string code { get; set; }
    }
    public class NewUserViewMailabletest : Mailable<NewUserMailable_test>
    {
        private NewUserMailable_test _dto;
        public NewUserViewMailabletest(NewUserMailable_test user)
        {
            this._dto = user;
        }

        public override void Build()
        {

            this.To(_dto.email).From(new MailRecipient("softwaresupport@mailer.example", "Support Desk"))
                 .View("~/Views/Mail/NewUserTest.cshtml", _dto);
        }
    }
}
