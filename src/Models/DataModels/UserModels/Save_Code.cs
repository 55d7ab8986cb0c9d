/*
 * A code saved against an email address, with an optional creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.UserModels
{
    public class Save_Code
    {
        [Key]
        public int id { get; set; }
        public string email { get; set; }
        public string code { get; set; }
        public DateTime? created_date { get; set; }
    }
}
