/*
 * Thin wrappers over one shared JavaScriptSerializer. Parse turns text into a key/value
 * dictionary, and Str and Int read fields from it without throwing on missing keys.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarteDor.Common
{
    public static class Json
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer() { MaxJsonLength = 16 * 1024 * 1024 };

        public static string Stringify(object o)
        {
            return Serializer.Serialize(o);
        }

        public static Dictionary<string, object> Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return new Dictionary<string, object>();
            // A JSON array or scalar fails the cast and yields an empty dictionary, while
            // malformed text still throws from the serializer.
            var o = Serializer.DeserializeObject(s) as Dictionary<string, object>;
            return o ?? new Dictionary<string, object>();
        }

        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            return v.ToString();
        }

        public static int Int(Dictionary<string, object> d, string k, int def = 0)
        {
            var s = Str(d, k);
            int v;
            // The value is read through its text form, so a number like 3.5 or a missing key
            // returns def.
            return int.TryParse(s, out v) ? v : def;
        }
    }
}
