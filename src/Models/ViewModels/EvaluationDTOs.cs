/*
 * Carries an evaluation approval decision (id and result) and the scored outcome of one user's
 * evaluation.
 */
namespace WebApi.Models.ViewModels
{
    public class Evaluation_ApprovalData
    {
        public int id { get; set; }
        public string result { get; set; }
    }

    public class Evaluation_Approval_ResultModel
    {
        public int evaluation_approval_id { get; set; }
        public int user_id { get; set; }
        /// <summary>
        /// The question counts are integers, while marks, points and the average are doubles;
        /// answers is a single string.
        /// </summary>
        public int total_questions_count { get; set; }
        public int answered_questions_count { get; set; }
        public int skipped_questions_count { get; set; }
        public double given_questions_total_marks { get; set; }
        public double given_points { get; set; }
        public double points_average { get; set; }
        public string answers { get; set; }
    }
}
