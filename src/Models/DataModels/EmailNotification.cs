/*
 * An outgoing mail with sender, recipient, CC, subject, body and optional in-memory attachments,
 * along with a result shape holding a code and a description.
 */
using System.Collections.Generic;
using System.IO;

namespace WebApi.Models.DataModels
{
    public class EmailNotification
    {
        public string SenderEmail { get; set; }
        public string SenderName { get; set; }
        public string RecipientEmail { get; set; }
        public string CC { get; set; }
        public string subject { get; set; }
        public string Message { get; set; }
        public bool IsAttachment { get; set; }
        /// <summary>
        /// Attachments come as a list of streams, while FileName and FileType are single values.
        /// </summary>
        public List<MemoryStream> Attachment { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
    }

    public class EmailResultEntity
    {
        public int Code { get; set; }
        public string Description { get; set; }
    }
}
