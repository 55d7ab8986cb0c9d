/*
 * One immediate evaluation entry: the user_id, a score, a reason and a category_id.
 */
namespace WebApi.Models.ViewModels.ImmediateEvaluation
{
    public class ImmediateEvaluationModel
    {
        public int user_id { get; set; }
        public int score { get; set; }
        public string reason { get; set; }
        public int category_id { get; set; }
    }
}
