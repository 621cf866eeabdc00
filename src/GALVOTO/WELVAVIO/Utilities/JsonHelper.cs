/*
 * Gives derived request and response types a flat JSON writer and a string-splitting reader. To
 * write, a derived ToString calls JsonInit, adds fields with AddValue or AddArray, and lets the
 * base ToString wrap the buffer in braces; EgaisResponse, for instance, yields
 * {"errorCode":0,"errorText":"OK"}. To read, GetElements cuts an object into name:value pieces,
 * GetName gives each piece's lower-cased name for matching, and the Get helpers parse its value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GALVOTO.WELVAVIO.Utilities
{
    /// <summary>
    /// Minimal flat JSON reader and writer for derived response and request types. String values
    /// are escaped when written but not unescaped when read.
    /// </summary>
    public abstract class JsonHelper
    {
        /// <summary>
        /// Kept between calls, so each new rendering must start with JsonInit or the previous
        /// fields stay in front.
        /// </summary>
        StringBuilder json = new StringBuilder();

        string Trim(string str) { return str.Trim(new char[] { ' ', '\t', '\r', '\n' }); }
        /// <summary>
        /// Strips whitespace and quote marks at both ends, so a raw value "OK" with its quotes
        /// comes back as OK.
        /// </summary>
        string TrimString(string str) 
        {
            var s = str.Trim(new char[] { ' ', '\t', '\r', '\n', '"' });
            if (s.Length > 0 && s[0] == '"')
                return s.Trim(new char[] { '"' });
            return s;
        }
        /// <summary>
        /// Strips all braces or brackets at the ends along with whitespace, which unwraps an object
        /// or array literal.
        /// </summary>
        string TrimElement(string str) { return str.Trim(new char[] { ' ', '\t', '\r', '\n', '{', '}' }); }
        string TrimArray(string str) { return str.Trim(new char[] { ' ', '\t', '\r', '\n', '[', ']' }); }

        // Разделяем по запятой, но не всегда
        string[] Split(string str)
        {
            // Cuts at commas that lie outside strings and outside any [] or {} nesting, dropping
            // empty pieces; the unwrapped object "a":1,"b":[1,2],"c":"x,y" gives three pieces.
            List<string> lst = new List<string>();
            string element;
            string s = Trim(str);
            int sqrc = 0;   // Квадратные скобки []
            int curc = 0;   // Фигурные скобки {}
            int start = 0;
            bool str_quotes = false;        // в строке '...' - люое количество скобок является частью строки

            for (int c = 0; c < s.Length; c++)
            {
                switch (s[c])
                {
                    // Inside a string a backslash escapes the next character, so a value
                    // holding \" keeps the quote state.
                    case '\\': if (str_quotes) c++; break;
                    case '"': str_quotes = !str_quotes; break;
                    case '[': if (!str_quotes) sqrc++; break;
                    case ']': if (!str_quotes) sqrc--; break;
                    case '{': if (!str_quotes) curc++; break;
                    case '}': if (!str_quotes) curc--; break;
                    case ',':
                        if (!str_quotes && sqrc == 0 && curc == 0)
                        {
                            element = Trim(s.Substring(start, c - start));
                            if (element.Length > 0)
                                lst.Add(element);
                            start = c + 1;
                        }
                        break;
                }
                // Checked after each character, so a closing bracket before its opening one fails
                // at once; unclosed brackets or an open string fail after the loop.
                if (sqrc < 0 || curc < 0)
                    throw new FormatException("Invalid bracket nesting level");
            }
            if (sqrc > 0 || curc > 0)
                throw new FormatException("Invalid bracket nesting count");
            if (str_quotes)
                throw new FormatException("Invalid string quotes nesting");

            element = Trim(s.Substring(start, s.Length - start));
            if (element.Length > 0)
                lst.Add(element);
            return lst.ToArray();
        }

        protected string[] GetElements(string str) { return Split(TrimElement(str)); }

        protected string GetName(string str)
        {
            // The name ends at the first colon; text without a colon, or starting with one, has no
            // name. Lower-casing lets ErrorCode and errorcode match the same label.
            var ss = str.IndexOf(':');
            if (ss <= 0)
                return "";
            return TrimString(str.Substring(0, ss)).ToLower();
        }

        string GetValue(string str)
        {
            // The value is everything after the first colon, so colons inside it survive: the
            // piece "t":"10:30" gives 10:30.
            var ss = str.IndexOf(':');
            if (ss <= 0)
                return "";
            return TrimString(str.Substring(ss + 1));
        }
        /// <summary>
        /// A piece such as "ids":[1,2,3] yields the strings 1, 2 and 3.
        /// </summary>
        protected string[] GetArrayElements(string str) {return Split(TrimArray(GetValue(str)));}
        protected string GetString(string str) { return GetValue(str); }
        /// <summary>
        /// The parse helpers throw on malformed values. Fractions are read with the invariant
        /// culture, as the writer puts them, and the other values with the current culture.
        /// </summary>
        protected int GetInt(string str) { return int.Parse(GetValue(str)); }
        protected long GetLong(string str) { return long.Parse(GetValue(str)); }
        protected double GetDouble(string str) { return double.Parse(GetValue(str), CultureInfo.InvariantCulture); }
        protected decimal GetDecimal(string str) { return decimal.Parse(GetValue(str), CultureInfo.InvariantCulture); }
        protected decimal GetCurrency(string str) { return Currency.ToDecimal(GetValue(str)); }
        protected DateTime GetDateTime(string str) { return DateTime.Parse(GetValue(str)); }
        protected DateTime GetDateTime(string str, string format) { return DateTime.ParseExact(GetValue(str), format, null); }
        protected bool GetBool(string str) { return bool.Parse(GetValue(str)); }

        protected bool IsEmpty { get { return json.Length == 0; } }
        protected int Length { get { return json.Length; } }

        /// <summary>
        /// Call before adding fields; without it a second ToString of the same object repeats every
        /// field after the first set.
        /// </summary>
        protected void JsonInit() { json.Length = 0; }
        /// <summary>
        /// A null value is written as JSON null; in any other string backslashes and quotes are
        /// escaped.
        /// </summary>
        protected void AddValue(string name, string value)
        {
            // A comma is written only when the buffer already has content, so the first field has
            // none; names are written as given, without escaping.
            if (json.Length > 0)
                json.Append(',');
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again: a"b is written as a\"b and a\b as a\\b.
            if (value != null)
                json.AppendFormat(null, "\"{0}\":\"{1}\"", name, value.Replace("\\", "\\\\").Replace("\"", "\\\""));
            else
                json.AppendFormat(null, "\"{0}\":null", name);
        }

        protected void AddValue(string name, int value)
        {
            if (json.Length > 0)
                json.Append(',');
            json.AppendFormat(null, "\"{0}\":{1}", name, value);
        }

        protected void AddValue(string name, long value)
        {
            if (json.Length > 0)
                json.Append(',');
            json.AppendFormat(null, "\"{0}\":{1}", name, value);
        }

        protected void AddValue(string name, decimal value)
        {
            if (json.Length > 0)
                json.Append(',');
            json.AppendFormat(null, "\"{0}\":{1}", name, Currency.ToString(value));
        }

        protected void AddValue(string name, double value)
        {
            if (json.Length > 0)
                json.Append(',');
            json.AppendFormat(null, "\"{0}\":{1}", name, Currency.ToString(value, '.', 3));
        }

        protected void AddValue(string name, bool value)
        {
            if (json.Length > 0)
                json.Append(',');
            // bool.ToString gives True or False; lower-casing turns them into the JSON literals
            // true and false.
            json.AppendFormat(null, "\"{0}\":{1}", name, value.ToString().ToLower());
        }

        /// <summary>
        /// A null element is written as null. Elements are written through ToString without quoting.
        /// </summary>
        protected void AddArray(string name, object[] array)
        {
            if (json.Length > 0)
                json.Append(',');
            json.AppendFormat(null, "\"{0}\":[", name);
            bool first = true;
            // Each element's own ToString is written as is, so a JsonHelper-derived element
            // becomes a nested object, and the elements 1, null, 2 give [1,null,2].
            foreach (object obj in array)
            {
                if (!first)
                    json.Append(',');
                first = false;
                if (obj != null)
                    json.AppendFormat(null, "{0}", obj.ToString());
                else
                    json.Append("null");
            }
            json.Append(']');
        }

        public override string ToString()
        {
            // When no fields have been written, the result is {}.
            return "{" + json.ToString() + "}";
        }
    }
}
