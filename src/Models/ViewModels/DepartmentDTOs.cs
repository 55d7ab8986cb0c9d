/*
 * Department row for listings, with location and manager given as strings.
 */
namespace WebApi.Models.ViewModels
{
    public class Department_Dto
    {
        public int department_id { get; set; }
        public string name { get; set; }
        public string location { get; set; }
        public string manager { get; set; }
    }
}
