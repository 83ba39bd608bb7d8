/*
 * Turns a JsonTree into the exact UTF-8 bytes that a manifest signature covers. Write recurses
 * through the tree and hands strings and object keys to WriteString and numbers to FormatNumber.
 * It sorts each object's keys before writing them and adds no spaces or newlines, so two trees
 * with the same content give the same bytes whatever order their keys were added in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuavaRix
{
    /// <summary>
    /// Canonical JSON (the RFC 8785 form for what a manifest carries): object keys in ordinal
    /// order, no whitespace, minimal string escapes, integers as plain digits. The manifest
    /// signature is made over these bytes.
    /// </summary>
    public static class CanonicalJson
    {
        public static byte[] Encode(JsonTree value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return new UTF8Encoding(false).GetBytes(sb.ToString());
        }

        private static void Write(StringBuilder sb, JsonTree v)
        {
            // A kind matched by none of the cases below appends nothing.
            switch (v.Kind)
            {
                case JsonKind.Null: sb.Append("null"); break;
                case JsonKind.Bool: sb.Append(v.AsBool() ? "true" : "false"); break;
                case JsonKind.Number: sb.Append(FormatNumber(v.AsNumber())); break;
                case JsonKind.String: WriteString(sb, v.AsString()); break;
                case JsonKind.Array:
                    sb.Append('[');
                    var items = v.AsArray();
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Write(sb, items[i]);
                    }
                    sb.Append(']');
                    break;
                case JsonKind.Object:
                    sb.Append('{');
                    var fields = v.AsObject();
                    var keys = new List<string>(fields.Keys);
                    // An ordinal sort compares UTF-16 code units, so "B" (0x42) comes before "a"
                    // (0x61), as the test in InstallPartsTests expects; a culture-aware sort would
                    // put "a" first.
                    keys.Sort(StringComparer.Ordinal);
                    for (int i = 0; i < keys.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        // Keys go through the same escaping as string values.
                        WriteString(sb, keys[i]);
                        sb.Append(':');
                        Write(sb, fields[keys[i]]);
                    }
                    sb.Append('}');
                    break;
            }
        }

        /// <summary>
        /// An integer gives plain digits (1024, -3, and 0 for -0); any other number its invariant
        /// round-trip form.
        /// </summary>
        private static string FormatNumber(double d)
        {
            // For example, 1024.0 equals its floor and gives "1024", and -0.0 also equals its
            // floor and casts to long 0, giving "0". 1.5 fails the floor test and goes to "R",
            // giving "1.5". The 1e15 bound keeps the cast to long well inside its range.
            if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return ((long)d).ToString(CultureInfo.InvariantCulture);
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
