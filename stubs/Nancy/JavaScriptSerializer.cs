// Stand-in for Nancy.Json.JavaScriptSerializer (Nancy 1.1.0 fails on net10.0 for arrays of objects).
// Parsing is handed on to Newtonsoft.Json; objects come back as Dictionary<string, object>,
// arrays as ArrayList and values as their plain .NET types.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Nancy.Json
{
    public class JavaScriptSerializer
    {
        public T Deserialize<T>(string input)
        {
            return (T)Convert(JToken.Parse(input));
        }

        private static object Convert(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    return obj.Properties().ToDictionary(p => p.Name, p => Convert(p.Value));
                case JArray array:
                    return new ArrayList(array.Select(Convert).ToList());
                case JValue value:
                    return value.Value;
                default:
                    return null;
            }
        }
    }
}
