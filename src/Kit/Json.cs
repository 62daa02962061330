/*
 * Turns JSON text into plain .NET values and turns those values back into JSON text. Parse walks
 * the text with one shared index. ReadValue picks a branch from the next character and calls
 * itself for nested objects and arrays. ReadString, Word and Expect each move the index past what
 * they consume. Str, Num and Arr read one key and return null or an empty list instead of
 * throwing. Serialize goes through Write, which branches on the runtime type and indents two
 * spaces per nesting level when asked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A JSON object: names and values as Json reads and writes them.
    /// </summary>
    internal sealed class JsonObject : Dictionary<string, object>
    {
    }

    /// <summary>
    /// Reads JSON into JsonObject, List&lt;object&gt;, string, double, bool and null, and writes
    /// those back, always in the invariant culture.
    /// </summary>
    internal static class Json
    {
        /// <summary>
        /// Every number is parsed and written with this culture, so "1.5" never depends on the
        /// machine's decimal separator.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Throws FormatException on malformed text, trailing text included.
        /// </summary>
        public static object Parse(string text)
        {
            // A null input is treated as empty text, so it fails with "Unexpected end of JSON."
            // rather than a NullReferenceException.
            text = text ?? "";
            int i = 0;
            object value = ReadValue(text, ref i);
            SkipSpace(text, ref i);
            // Only whitespace may follow the value: "1 x" reads 1, skips the space to index 2, and
            // throws because the length is 3.
            if (i != text.Length) throw new FormatException("Unexpected text after the JSON value at " + i + ".");
            return value;
        }

        public static string Str(object o, string key)
        {
            // Null when o is not a JsonObject, the key is missing, or the value is not a string.
            return Get(o, key) as string;
        }

        public static double? Num(object o, string key)
        {
            object v = Get(o, key);
            // Parsed numbers are always double, so this yields a value for any number under the
            // key and null for anything else.
            return v is double ? (double?)v : null;
        }

        /// <summary>
        /// The array under key, or an empty list when it is missing or not an array.
        /// </summary>
        public static List<object> Arr(object o, string key)
        {
            return Get(o, key) as List<object> ?? new List<object>();
        }

        public static string Serialize(object value, bool indent)
        {
            var sb = new StringBuilder();
            Write(sb, value, indent, 0);
            return sb.ToString();
        }

        /// <summary>
        /// The shared lookup behind Str, Num and Arr; a missing key and a key holding JSON null
        /// both come back as null.
        /// </summary>
        private static object Get(object o, string key)
        {
            var obj = o as JsonObject;
            object v;
            return obj != null && obj.TryGetValue(key, out v) ? v : null;
        }

        private static void Write(StringBuilder sb, object value, bool indent, int depth)
        {
            // The string test must come before the IEnumerable test below, or a string would be
            // written as an array of characters.
            if (value == null) { sb.Append("null"); return; }
            if (value is string) { WriteString(sb, (string)value); return; }
            if (value is bool) { sb.Append((bool)value ? "true" : "false"); return; }
            // "R" writes a double with enough digits to parse back to the same value; 1.0 is
            // written as "1".
            if (value is double || value is float) { sb.Append(Convert.ToDouble(value, Inv).ToString("R", Inv)); return; }
            // Dictionaries are enumerable too, so they are tested before the general IEnumerable
            // branch and written as objects.
            var dict = value as IDictionary<string, object>;
            if (dict != null)
            {
                sb.Append('{');
                int n = 0;
                foreach (var pair in dict)
                {
                    // n counts the members written so far; it adds commas between members and
                    // decides whether a closing line break is needed, so an empty object stays
                    // "{}".
                    if (n++ > 0) sb.Append(',');
                    NewLine(sb, indent, depth + 1);
                    WriteString(sb, pair.Key);
                    sb.Append(indent ? ": " : ":");
                    Write(sb, pair.Value, indent, depth + 1);
                }
                if (n > 0) NewLine(sb, indent, depth);
                sb.Append('}');
                return;
            }
            // Any other sequence, such as a List<object> from Parse or an array, is written as a
            // JSON array.
            var list = value as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                int n = 0;
                foreach (object item in list)
                {
                    if (n++ > 0) sb.Append(',');
                    NewLine(sb, indent, depth + 1);
                    Write(sb, item, indent, depth + 1);
                }
                if (n > 0) NewLine(sb, indent, depth);
                sb.Append(']');
                return;
            }
            // Whole numbers of any width.
            sb.Append(Convert.ToString(value, Inv));
        }

        /// <summary>
        /// With indent on, {"a":[1]} comes out as "{\n  \"a\": [\n    1\n  ]\n}": depth 1 gives two
        /// spaces, depth 2 gives four.
        /// </summary>
        private static void NewLine(StringBuilder sb, bool indent, int depth)
        {
            if (indent) sb.Append('\n').Append(' ', depth * 2);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                // Other control characters and everything outside ASCII are escaped, so the text
                // stays valid when written as ASCII.
                else if (c < ' ' || c > '~') sb.Append("\\u").Append(((int)c).ToString("x4", Inv));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        private static void SkipSpace(string t, ref int i)
        {
            while (i < t.Length && char.IsWhiteSpace(t[i])) i++;
        }

        /// <summary>
        /// Reads one value starting at i, after any leading whitespace, and leaves i just past it;
        /// containers call this recursively for each member.
        /// </summary>
        private static object ReadValue(string t, ref int i)
        {
            SkipSpace(t, ref i);
            if (i >= t.Length) throw new FormatException("Unexpected end of JSON.");
            char c = t[i];
            if (c == '{')
            {
                var obj = new JsonObject();
                i++;
                SkipSpace(t, ref i);
                // An empty object is closed here, because the loop below always expects a quoted
                // key first.
                if (i < t.Length && t[i] == '}') { i++; return obj; }
                while (true)
                {
                    SkipSpace(t, ref i);
                    if (i >= t.Length || t[i] != '"') throw new FormatException("Expected a key at " + i + ".");
                    string key = ReadString(t, ref i);
                    SkipSpace(t, ref i);
                    Expect(t, ref i, ':');
                    // Assignment by index means a repeated key keeps its last value and raises no
                    // error.
                    obj[key] = ReadValue(t, ref i);
                    SkipSpace(t, ref i);
                    // After a comma the loop demands another key, so a trailing comma as in
                    // {"a":1,} fails at the '}'.
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    Expect(t, ref i, '}');
                    return obj;
                }
            }
            if (c == '[')
            {
                var list = new List<object>();
                i++;
                SkipSpace(t, ref i);
                if (i < t.Length && t[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(ReadValue(t, ref i));
                    SkipSpace(t, ref i);
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    Expect(t, ref i, ']');
                    return list;
                }
            }
            if (c == '"') return ReadString(t, ref i);
            // The literal checks are ordinal and case-sensitive; "trueX" matches true, and the
            // leftover "X" is then rejected by the caller or by Parse.
            if (Word(t, ref i, "true")) return true;
            if (Word(t, ref i, "false")) return false;
            if (Word(t, ref i, "null")) return null;

            // Any run of sign, digit, dot and exponent characters is taken as the number, and
            // double.TryParse decides if it is valid: "-1.5e3" gives -1500, while "1-2" fails and
            // throws at its start.
            int start = i;
            while (i < t.Length && "+-0123456789.eE".IndexOf(t[i]) >= 0) i++;
            double d;
            if (i == start || !double.TryParse(t.Substring(start, i - start), NumberStyles.Float, Inv, out d))
                throw new FormatException("Unexpected character at " + start + ".");
            return d;
        }

        private static bool Word(string t, ref int i, string word)
        {
            // CompareOrdinal gives nonzero when the text ends before the word is complete, so a
            // short "tru" returns false without an exception.
            if (string.CompareOrdinal(t, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        /// <summary>
        /// Consumes exactly the character c or throws, reporting the index where it was expected.
        /// </summary>
        private static void Expect(string t, ref int i, char c)
        {
            if (i >= t.Length || t[i] != c) throw new FormatException("Expected '" + c + "' at " + i + ".");
            i++;
        }

        /// <summary>
        /// Expects i on the opening quote and returns with i just past the closing quote; escapes
        /// are decoded as they are read.
        /// </summary>
        private static string ReadString(string t, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                // The bounds check comes before every read, so a string cut off in the middle,
                // even right after a backslash, ends in FormatException.
                if (i >= t.Length) throw new FormatException("Unterminated string.");
                char c = t[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= t.Length) throw new FormatException("Unterminated string.");
                char e = t[i++];
                if (e == 'n') sb.Append('\n');
                else if (e == 'r') sb.Append('\r');
                else if (e == 't') sb.Append('\t');
                else if (e == 'b') sb.Append('\b');
                else if (e == 'f') sb.Append('\f');
                else if (e == 'u')
                {
                    int code;
                    // Exactly four hex digits are taken; fewer than four left in the text, or a
                    // character that is not hex, throws.
                    if (i + 4 > t.Length || !int.TryParse(t.Substring(i, 4), NumberStyles.HexNumber, Inv, out code))
                        throw new FormatException("Bad \\u escape at " + i + ".");
                    sb.Append((char)code);
                    i += 4;
                }
                else if (e == '"' || e == '\\' || e == '/') sb.Append(e);
                else throw new FormatException("Bad escape at " + i + ".");
            }
        }
    }
}
