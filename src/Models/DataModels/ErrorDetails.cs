/*
 * Error payload whose ToString turns all three properties into JSON with Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace WebApi.Models.DataModels
{
    public class ErrorDetails
    {
        public int StatusCode { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
