// Stand-in for Nancy.Json.JavaScriptSerializer (Nancy 1.1.0 fails on net10.0 for arrays of objects).
// Parsing is handed on to Newtonsoft.Json; objects come back as JsonObject (read by key through the
// indexer or as a dynamic member, enumerated as key/value pairs), arrays as ArrayList and values as
// their plain .NET types.
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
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
                    return new JsonObject(obj.Properties().ToDictionary(p => p.Name, p => Convert(p.Value)));
                case JArray array:
                    return new ArrayList(array.Select(Convert).ToList());
                case JValue value:
                    return value.Value;
                default:
                    return null;
            }
        }
    }

    public class JsonObject : DynamicObject, IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> _values;

        public JsonObject(Dictionary<string, object> values)
        {
            _values = values;
        }

        public object this[string key] => _values.TryGetValue(key, out var value) ? value : null;

        public int Count => _values.Count;

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
