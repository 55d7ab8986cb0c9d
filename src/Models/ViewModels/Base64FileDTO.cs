/*
 * Pairs a content string with ext; the company and location payloads reuse it for images.
 */
namespace WebApi.Models.ViewModels
{
    public class Base64FileDTO
    {
        public string content { get; set; }
        public string ext { get; set; }
    }
}
