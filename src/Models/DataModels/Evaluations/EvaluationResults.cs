/*
 * Entity rows for evaluations: a template holds questions, each question holds scored options, and
 * per-user results are recorded against an evaluation approval, either as a status row or as a
 * scored summary. The classes link only through integer id fields with no navigation properties,
 * so each link is followed by querying on the matching id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.Evaluations
{
    public class Evaluation_Approval_Results
    {
        [Key]
        public int id { get; set; }
        public int evaluation_approval_id { get; set; }
        public int user_id { get; set; }
        public string result { get; set; }
        public string status { get; set; }
        public bool is_pending { get; set; }
        public DateTime created_date { get; set; }
    }

    public class Evaluation_Approval_Results_2
    {
        [Key]
        public int id { get; set; }
        public int evaluation_approval_id { get; set; }
        public int user_id { get; set; }
        /// <summary>
        /// The three counts are stored separately; for example, a total of 10 with 7 answered and 3
        /// skipped is three independent values, and nothing here derives one from the others.
        /// </summary>
        public int total_questions_count { get; set; }
        public int answered_questions_count { get; set; }
        public int skipped_questions_count { get; set; }
        public double given_questions_total_marks { get; set; }
        public double given_points { get; set; }
        /// <summary>
        /// Stored rather than computed, so it has to be rewritten whenever given_points changes.
        /// </summary>
        public double points_average { get; set; }
        /// <summary>
        /// All answers sit in one string, so any structure in them is serialized by whoever writes
        /// the row.
        /// </summary>
        public string answers { get; set; }
        public DateTime created_date { get; set; }
    }

    public class Evaluation_Templates_Question
    {
        [Key]
        public int id { get; set; }
        public int evaluation_template_id { get; set; }
        public string question { get; set; }
        public string type { get; set; }
        public string text_value { get; set; }
    }

    public class Evaluation_Templates_Option
    {
        [Key]
        public int id { get; set; }
        /// <summary>
        /// Holds an Evaluation_Templates_Question.id, the middle step of the template, question and
        /// option chain.
        /// </summary>
        public int evaluation_template_question_id { get; set; }
        public string option_text { get; set; }
        public int points { get; set; }
    }
}
