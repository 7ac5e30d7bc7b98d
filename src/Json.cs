using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CyveVo.Launcher
{
    // Writing JSON strings and reading fields of an object MiniJson parsed.
    internal static class Json
    {
        /// <summary>A JSON string literal in ASCII: quotes, backslashes, controls and anything past 0x7E escaped.</summary>
        internal static string Str(string s)
        {
            StringBuilder sb = new StringBuilder((s ?? "").Length + 2);
            sb.Append('"');
            foreach (char c in s ?? "")
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20 || c > 0x7E) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>The field's string, or null when it is missing or not a string.</summary>
        internal static string Text(Dictionary<string, object> o, string name)
        {
            object v;
            return o.TryGetValue(name, out v) ? v as string : null;
        }

        /// <summary>The field's whole number, or 0 when it is missing or not one.</summary>
        internal static long Int(Dictionary<string, object> o, string name)
        {
            object v;
            return o.TryGetValue(name, out v) && v is long ? (long)v : 0;
        }
    }
}
