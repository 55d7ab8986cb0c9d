/*
 * A named filter saved by one user for one feature, with its contents kept as a single string in
 * children.
 */
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels
{
    public class Quick_Filter
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public string feature { get; set; }
        public string name { get; set; }
        public string children { get; set; }
    }
}
