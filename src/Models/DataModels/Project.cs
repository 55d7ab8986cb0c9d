using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels
{
    public class Project
    {
        [Key]
        public int project_id { get; set; }
        public string project_title { get; set; }
        public string project_detail { get; set; }
        public string project_status { get; set; }
        public string project_date { get; set; }
        public int company_id { get; set; }
        public string department_key { get; set; }
        public string location_key { get; set; }
        public int created_by { get; set; }
        public bool is_deleted { get; set; }
    }

    public class ProjectTasks
    {
        [Key]
        public int task_id { get; set; }
        public string task_name { get; set; }
        public string user_id { get; set; }
        public string project_id { get; set; }
        public string company_id { get; set; }
        public string status { get; set; }
        public bool is_pinned { get; set; }
        public bool is_deleted { get; set; }
    }
}
