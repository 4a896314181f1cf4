/*
 * Stand-in for the Devmasters utility library, which NuGet does not serve. It holds only the
 * members that the TorlaTia libraries call, written from those callers: regex and text helpers,
 * number parsing, a stopwatch and the enum display-name attributes.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Devmasters
{
    public static class RegexUtil
    {
        /// <summary>
        /// The value of the named group in the first match, or an empty string. Spaces in the
        /// pattern are layout only (IgnorePatternWhitespace).
        /// </summary>
        public static string GetRegexGroupValue(string text, string pattern, string groupName)
        {
            var m = Regex.Match(text ?? "", pattern, RegexOptions.IgnorePatternWhitespace);
            return m.Success ? m.Groups[groupName].Value : string.Empty;
        }

        public static string ReplaceWithRegex(string text, string replacement, string pattern)
        {
            return Regex.Replace(text ?? "", pattern, replacement);
        }
    }

    public static class TextUtil
    {
        /// <summary>
        /// Runs of the given character become one.
        /// </summary>
        public static string ReplaceDuplicates(string text, char duplicated)
        {
            return Regex.Replace(text ?? "", Regex.Escape(duplicated.ToString()) + "{2,}", duplicated.ToString());
        }

        /// <summary>
        /// Text longer than maxLength is cut and ends with an ellipsis, maxLength characters in all.
        /// </summary>
        public static string ShortenMe(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
                return text ?? "";
            return text.Substring(0, maxLength - 1).TrimEnd() + "…";
        }
    }

    public static class ParseText
    {
        /// <summary>
        /// The number in the text (invariant culture), or null when it is no number. Also called
        /// as the extension text.ToDecimal().
        /// </summary>
        public static decimal? ToDecimal(this string? text)
        {
            return decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
        }
    }
}

namespace Devmasters.DT
{
    public class StopWatchEx : System.Diagnostics.Stopwatch
    {
    }
}

namespace Devmasters.Enums
{
    [AttributeUsage(AttributeTargets.Enum)]
    public class ShowNiceDisplayNameAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class NiceDisplayNameAttribute : Attribute
    {
        public NiceDisplayNameAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }
}
