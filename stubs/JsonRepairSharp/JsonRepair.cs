/*
 * Stand-in for the JsonRepairSharp library, which NuGet does not serve. It repairs what a language
 * model's JSON answer typically gets wrong: prose or ``` fences around the JSON, trailing commas,
 * and brackets, braces or a string left open at the end.
 */
using System.Text;

namespace JsonRepairSharp
{
    public static class JsonRepair
    {
        /// <summary>
        /// Takes the JSON value that starts at the first '{' or '[' and ends where its brackets
        /// close; text with neither is returned unchanged.
        /// </summary>
        public static string RepairJson(string text)
        {
            int start = text.IndexOfAny(new[] { '{', '[' });
            if (start < 0)
                return text;

            var sb = new StringBuilder();
            var open = new Stack<char>();
            bool inString = false, escaped = false, pendingComma = false;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (inString)
                {
                    sb.Append(c);
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                    continue;
                }
                if (char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                    continue;
                }
                // a comma is written only when a value follows it, so trailing commas disappear
                if (c == ',')
                {
                    pendingComma = true;
                    continue;
                }
                if (pendingComma && c != '}' && c != ']')
                    sb.Append(',');
                pendingComma = false;

                if (c == '{' || c == '[')
                    open.Push(c == '{' ? '}' : ']');
                else if ((c == '}' || c == ']') && open.Count > 0)
                    open.Pop();
                else if (c == '"')
                    inString = true;
                sb.Append(c);
                if (open.Count == 0)
                    break;
            }

            if (inString)
                sb.Append('"');
            var repaired = sb.ToString().TrimEnd();
            if (repaired.EndsWith(':'))
                repaired += "null";
            while (open.Count > 0)
                repaired += open.Pop();
            return repaired;
        }
    }
}
