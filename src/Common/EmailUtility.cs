/*
 * Sends mail through an SMTP server and reports the outcome as an EmailResultEntity instead of
 * throwing. The server's host, port and credentials come from the "Coravel:Mail" configuration
 * section. The EmailNotification overload builds an HTML MailMessage with optional attachments and
 * CC, then passes it to the MailMessage overload, which does the actual send. Startup.StaticConfig
 * must be set before either overload is called.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using WebApi.Models.DataModels;

namespace WebApi.Common
{
    public static class EmailUtility
    {
        public static EmailResultEntity SendEmail(MailMessage mail)
        {
            // The result starts unset. Code becomes 1 after a completed Send and 0 in every catch,
            // where Description takes the exception message.
            EmailResultEntity emailResult = new EmailResultEntity();
            try
            {
                IConfigurationSection Config = Startup.StaticConfig.GetSection("Coravel").GetSection("Mail");
                string Username = Config["Username"];
                string Password = Config["Password"];
                // The port text goes through Convert.ToInt32, so a non-numeric value throws
                // FormatException, which the general catch turns into Code 0.
                SmtpClient smtp = new SmtpClient(Config["Host"], Convert.ToInt32(Config["Port"]));
                smtp.UseDefaultCredentials = false;
                smtp.Credentials = new NetworkCredential(Username, Password);
                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtp.EnableSsl = true;
                smtp.Timeout = 30000;

                // Send blocks until the server accepts the message or the 30000 ms timeout runs
                // out.
                smtp.Send(mail);
                emailResult.Code = 1;
                emailResult.Description = "Successful";
            }
            catch (ArgumentNullException ex)
            {
                emailResult.Code = 0;
              
                    emailResult.Description = ex.Message;

              

            }
            catch (InvalidOperationException ex)
            {
                emailResult.Code = 0;
                emailResult.Description = ex.Message;
            }
            catch (SmtpException ex)
            {
                emailResult.Code = 0;
                emailResult.Description = ex.Message;
            }
            catch(Exception ex)
            {
                emailResult.Code = 0;
                emailResult.Description = ex.Message;
            }
            return emailResult;
        }

        private static SmtpClient GetSmtpClient()
        {
            SmtpClient smtpClient = new SmtpClient();

            smtpClient.Port = 587;
            smtpClient.Host = "smtp.gmail.com";
            smtpClient.UseDefaultCredentials = true;
            smtpClient.EnableSsl = true;
            smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
            return smtpClient;
        }

        /// <summary>
        /// Exceptions raised while the message is built, such as a malformed sender or recipient
        /// address, happen outside any try block and reach the caller instead of becoming Code 0.
        /// </summary>
        public static EmailResultEntity SendEmail(EmailNotification model)
        {
            MailMessage message = new MailMessage();
            message.From = new MailAddress(model.SenderEmail, model.SenderName);
            message.To.Add(model.RecipientEmail);
            if (model.IsAttachment)
            {
                foreach (MemoryStream file in model.Attachment)
                {
                    // Every attachment gets the same name, FileName plus ".xlsx", and the same
                    // content type, whatever each stream holds.
                    message.Attachments.Add(new Attachment(file, model.FileName + ".xlsx", model.FileType));
                }
            }

            // CC is added only when the string is neither null nor empty.
            if (model.CC != null && model.CC != "")
            {
                message.CC.Add(model.CC);
            }
            message.IsBodyHtml = true;
            message.Subject = model.subject;
            message.Body = model.Message;

            return SendEmail(message);
        }

    }
}
