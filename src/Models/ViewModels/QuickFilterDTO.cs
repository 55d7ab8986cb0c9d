/*
 * Saved quick filter with a name, the feature it belongs to, and children held as one string.
 */
namespace WebApi.Models.ViewModels
{
    public class QuickFilterDTO
    {
        public string name { get; set; }
        public string feature { get; set; }
        public string children { get; set; }
    }
}
