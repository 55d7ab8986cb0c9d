/*
 * Department entity belonging to a company, with a soft-delete flag. It holds its location as a
 * string and total_user as a string, not a number.
 */
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels
{
    public class Department
    {
        [Key]
        public int department_id { get; set; }
        public string department_name { get; set; }
        public string location { get; set; }
        public string location_name { get; set; }
        public string manager_name { get; set; }
        public string total_user { get; set; }
        public int company_key { get; set; }
        public bool is_deleted { get; set; }
    }
}
