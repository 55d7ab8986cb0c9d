/*
 * Rows for immediate evaluations of a user, each with a score, a reason and a category, plus the
 * category list they point to.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.ImmediateEvaluation
{
    public class Immediate_Evaluation
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public int score { get; set; }
        public string reason { get; set; }
        /// <summary>
        /// Holds a Category.category_id; the two classes are linked by this value only.
        /// </summary>
        public int category_id { get; set; }
        public bool is_deleted { get; set; }
        public int created_by { get; set; }
        public DateTime created_date { get; set; }
    }

    public class Category
    {
        [Key]
        public int category_id { get; set; }
        public string category_name { get; set; }
        public bool is_deleted { get; set; }
    }
}
