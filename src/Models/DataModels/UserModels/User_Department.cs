/*
 * Join row pairing a uid with a depid, identified by its own key column id.
 */
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.UserModels
{
    public class User_Department
    {
        [Key]
        public int id { get; set; }
        public int uid { get; set; }
        public int depid { get; set; }
    }
}
