/*
 * Turns JSON text into a tree of nodes, each tagged by Kind, with typed accessors that throw
 * InvalidOperationException when the node holds a different kind. Parse runs a recursive-descent
 * parser in which every helper shares one index passed by ref: a helper starts on the first
 * character of its value and leaves the index just past it, and whitespace is skipped between
 * tokens. Syntax errors throw JsonParseException carrying the offending position. A missing object
 * key reads as a Null node instead of throwing, so callers choose between AsString (throws) and
 * AsStringOrNull (returns null).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuavaRix
{
    /// <summary>
    /// Minimal JSON tree reader for our two response shapes (/manifest + /keys/{id}).
    /// </summary>
    public class JsonTree
    {
        /// <summary>
        /// Kind decides which single private field below holds the value; the others keep their
        /// defaults and are never read for that node.
        /// </summary>
        public JsonKind Kind { get; private set; }
        private bool _boolVal;
        private double _numVal;
        private string _strVal;
        private List<JsonTree> _array;
        private Dictionary<string, JsonTree> _object;

        public static JsonTree Null() { return new JsonTree { Kind = JsonKind.Null }; }
        public static JsonTree Bool(bool v) { return new JsonTree { Kind = JsonKind.Bool, _boolVal = v }; }
        public static JsonTree Number(double v) { return new JsonTree { Kind = JsonKind.Number, _numVal = v }; }
        /// <summary>
        /// Null inputs become "" or an empty collection, so String, Array and Object nodes never
        /// hand back null; only AsStringOrNull on a Null node does.
        /// </summary>
        public static JsonTree String(string v) { return new JsonTree { Kind = JsonKind.String, _strVal = v ?? "" }; }
        public static JsonTree Array(List<JsonTree> items) { return new JsonTree { Kind = JsonKind.Array, _array = items ?? new List<JsonTree>() }; }
        public static JsonTree Object(Dictionary<string, JsonTree> fields) { return new JsonTree { Kind = JsonKind.Object, _object = fields ?? new Dictionary<string, JsonTree>() }; }

        public bool IsNull { get { return Kind == JsonKind.Null; } }
        public string AsString() { if (Kind != JsonKind.String) throw new InvalidOperationException("Expected string, got " + Kind); return _strVal; }
        public string AsStringOrNull() { if (Kind == JsonKind.Null) return null; if (Kind != JsonKind.String) throw new InvalidOperationException("Expected string or null, got " + Kind); return _strVal; }
        public double AsNumber() { if (Kind != JsonKind.Number) throw new InvalidOperationException("Expected number, got " + Kind); return _numVal; }
        /// <summary>
        /// The cast truncates toward zero, so 3.9 gives 3 and -3.9 gives -3.
        /// </summary>
        public int AsInt() { return (int)AsNumber(); }
        public bool AsBool() { if (Kind != JsonKind.Bool) throw new InvalidOperationException("Expected bool, got " + Kind); return _boolVal; }
        public List<JsonTree> AsArray() { if (Kind != JsonKind.Array) throw new InvalidOperationException("Expected array, got " + Kind); return _array; }
        public Dictionary<string, JsonTree> AsObject() { if (Kind != JsonKind.Object) throw new InvalidOperationException("Expected object, got " + Kind); return _object; }

        /// <summary>
        /// A missing key yields a new Null node, so key["revokedAt"].AsStringOrNull() is null when
        /// the field is absent. Indexing further into that Null node throws, because it is not an
        /// object.
        /// </summary>
        public JsonTree this[string key]
        {
            get
            {
                if (Kind != JsonKind.Object) throw new InvalidOperationException("Indexed string key on non-object (" + Kind + ")");
                JsonTree v;
                return _object.TryGetValue(key, out v) ? v : Null();
            }
        }

        public JsonTree this[int idx]
        {
            get
            {
                if (Kind != JsonKind.Array) throw new InvalidOperationException("Indexed int key on non-array (" + Kind + ")");
                if (idx < 0 || idx >= _array.Count) throw new IndexOutOfRangeException("Array index " + idx + " of " + _array.Count);
                return _array[idx];
            }
        }

        /// <summary>
        /// Whitespace is allowed on both sides of the single top-level value. An empty string fails
        /// in ParseValue with "unexpected end of input" at 0, and "{} x" fails with "trailing data"
        /// at 3, the position of x.
        /// </summary>
        public static JsonTree Parse(string json)
        {
            if (json == null) throw new JsonParseException("input is null", 0);
            var i = 0;
            SkipWs(json, ref i);
            var v = ParseValue(json, ref i);
            SkipWs(json, ref i);
            if (i != json.Length) throw new JsonParseException("trailing data after value", i);
            return v;
        }

        /// <summary>
        /// Only the first character picks the branch; each helper checks the rest, so "nul" reaches
        /// ParseNull and fails there.
        /// </summary>
        private static JsonTree ParseValue(string s, ref int i)
        {
            if (i >= s.Length) throw new JsonParseException("unexpected end of input", i);
            var c = s[i];
            if (c == '{') return ParseObjectRec(s, ref i);
            if (c == '[') return ParseArrayRec(s, ref i);
            if (c == '"') return JsonTree.String(ReadString(s, ref i));
            if (c == 't' || c == 'f') return ParseBool(s, ref i);
            if (c == 'n') return ParseNull(s, ref i);
            if (c == '-' || (c >= '0' && c <= '9')) return ParseNumber(s, ref i);
            throw new JsonParseException("unexpected character '" + c + "'", i);
        }

        /// <summary>
        /// Entered with i on '{'. A repeated key overwrites the earlier one, so {"a":1,"a":2} keeps
        /// 2. A trailing comma, as in {"a":1,}, fails because a '"' key must follow every comma.
        /// </summary>
        private static JsonTree ParseObjectRec(string s, ref int i)
        {
            i++;
            var fields = new Dictionary<string, JsonTree>();
            SkipWs(s, ref i);
            // The empty object is handled before the loop because the loop insists on a key first.
            if (i < s.Length && s[i] == '}') { i++; return JsonTree.Object(fields); }
            while (true)
            {
                SkipWs(s, ref i);
                if (i >= s.Length || s[i] != '"') throw new JsonParseException("expected string key in object", i);
                var key = ReadString(s, ref i);
                SkipWs(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new JsonParseException("expected ':' after key '" + key + "'", i);
                i++;
                SkipWs(s, ref i);
                var v = ParseValue(s, ref i);
                fields[key] = v;
                SkipWs(s, ref i);
                if (i >= s.Length) throw new JsonParseException("unterminated object", i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; return JsonTree.Object(fields); }
                throw new JsonParseException("expected ',' or '}' in object", i);
            }
        }

        /// <summary>
        /// Entered with i on '['. As with objects, [1,] fails because ParseValue meets ']' after
        /// the comma.
        /// </summary>
        private static JsonTree ParseArrayRec(string s, ref int i)
        {
            i++;
            var items = new List<JsonTree>();
            SkipWs(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return JsonTree.Array(items); }
            while (true)
            {
                SkipWs(s, ref i);
                var v = ParseValue(s, ref i);
                items.Add(v);
                SkipWs(s, ref i);
                if (i >= s.Length) throw new JsonParseException("unterminated array", i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == ']') { i++; return JsonTree.Array(items); }
                throw new JsonParseException("expected ',' or ']' in array", i);
            }
        }

        private static JsonTree ParseBool(string s, ref int i)
        {
            // Exact literals are matched and the index moves past them, so "trueish" yields true
            // and the caller then fails on the 'i' that follows.
            if (i + 4 <= s.Length && s.Substring(i, 4) == "true") { i += 4; return JsonTree.Bool(true); }
            if (i + 5 <= s.Length && s.Substring(i, 5) == "false") { i += 5; return JsonTree.Bool(false); }
            throw new JsonParseException("expected true/false", i);
        }

        private static JsonTree ParseNull(string s, ref int i)
        {
            if (i + 4 <= s.Length && s.Substring(i, 4) == "null") { i += 4; return JsonTree.Null(); }
            throw new JsonParseException("expected null", i);
        }

        /// <summary>
        /// The scan accepts an optional sign, digits, a fraction and an exponent, then
        /// double.TryParse judges the result, so a lone "-" throws "bad number" at its start.
        /// </summary>
        private static JsonTree ParseNumber(string s, ref int i)
        {
            var start = i;
            if (s[i] == '-') i++;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            if (i < s.Length && s[i] == '.')
            {
                i++;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            }
            var raw = s.Substring(start, i - start);
            double parsed;
            // Invariant culture keeps '.' as the decimal point whatever the server locale is.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                throw new JsonParseException("bad number '" + raw + "'", start);
            return JsonTree.Number(parsed);
        }

        /// <summary>
        /// Entered with i on the opening quote; returns the decoded text and leaves i after the
        /// closing quote. Unknown escapes such as \q add the character itself.
        /// </summary>
        private static string ReadString(string s, ref int i)
        {
            i++;
            var sb = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                // A backslash that is the last character of the input takes the else branch, is
                // kept literally, and the string is then reported unterminated.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    var esc = s[i + 1];
                    switch (esc)
                    {
                        case '"': sb.Append('"'); i += 2; break;
                        case '\\': sb.Append('\\'); i += 2; break;
                        case '/': sb.Append('/'); i += 2; break;
                        case 'b': sb.Append('\b'); i += 2; break;
                        case 'f': sb.Append('\f'); i += 2; break;
                        case 'n': sb.Append('\n'); i += 2; break;
                        case 'r': sb.Append('\r'); i += 2; break;
                        case 't': sb.Append('\t'); i += 2; break;
                        case 'u':
                        {
                            if (i + 5 < s.Length)
                            {
                                int n;
                                if (!int.TryParse(s.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n))
                                    throw new JsonParseException("bad \\u escape", i);
                                sb.Append((char)n);
                                i += 6;
                            }
                            else
                            {
                                sb.Append(esc);
                                i += 2;
                            }
                            break;
                        }
                        default: sb.Append(esc); i += 2; break;
                    }
                }
                else
                {
                    sb.Append(s[i]);
                    i++;
                }
            }
            // The loop stops either on the closing quote or at end of input; only the second case
            // gets here with i at Length.
            if (i >= s.Length) throw new JsonParseException("unterminated string", i);
            i++; // closing quote
            return sb.ToString();
        }

        /// <summary>
        /// Only space, tab, newline and carriage return count as whitespace, the same four JSON
        /// allows.
        /// </summary>
        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }
    }
}
