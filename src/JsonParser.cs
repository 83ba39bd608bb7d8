using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuavaRix
{
    /// <summary>
    /// Reads a flat settings object: each top-level value as a string, for DordaRioConfig.Load.
    /// </summary>
    public static class JsonParser
    {
        /// <summary>
        /// Strings stay as they are, numbers use invariant culture (120 gives "120"), true/false
        /// give "true"/"false" and null gives null. A nested array or object gives its canonical
        /// JSON text.
        /// </summary>
        public static Dictionary<string, string> ParseObject(string json)
        {
            var values = new Dictionary<string, string>();
            foreach (var kv in JsonTree.Parse(json).AsObject())
            {
                var v = kv.Value;
                switch (v.Kind)
                {
                    case JsonKind.Null: values[kv.Key] = null; break;
                    case JsonKind.String: values[kv.Key] = v.AsString(); break;
                    case JsonKind.Number: values[kv.Key] = v.AsNumber().ToString(CultureInfo.InvariantCulture); break;
                    case JsonKind.Bool: values[kv.Key] = v.AsBool() ? "true" : "false"; break;
                    default: values[kv.Key] = Encoding.UTF8.GetString(CanonicalJson.Encode(v)); break;
                }
            }
            return values;
        }
    }
}
