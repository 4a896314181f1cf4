/*
 * Declares two plain data holders: a start/end span with an optional split number, and a
 * table-of-contents entry that SplitSmlouva.Section.ToTocItem fills with a level, section and
 * paragraph numbers, an element id and display text.
 * Parser splits a contract's plain text into sections, paragraphs and sentences, and renders the
 * table of contents as HTML.
 */
using Devmasters;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TorlaTia.MLUtil.Splitter.Smlouva
{
    public class ParserSplit
    {
        public ParserSplit()
        {

        }

        /// <summary>
        /// Leaves SplitNumber as an empty string rather than null.
        /// </summary>
        public ParserSplit(int start, int end) : this(start, end, string.Empty)
        {
        }

        public ParserSplit(int start, int end, string splitNumber)
        {
            this.Start = start;
            this.End = end;
            this.SplitNumber = splitNumber;
        }

        public int Start { get; set; }
        public int End { get; set; }
        public string SplitNumber { get; set; }
    }

    public class ToCItem
    {
        public string Id { get; set; }
        public int Level { get; set; }
        public string SectionNumber { get; set; }
        public string SectionNumberOrig { get; set; }
        public string SectionName { get; set; }
        public string ParagraphNumber { get; set; }
        public string Text { get; set; }
    }

    public static class Parser
    {
        /// <summary>
        /// "II. Předmět smlouvy", "Článek III" or "Čl. 3 Cena": a Roman numeral with a dot, or
        /// Článek/Čl. with a Roman or Arabic number, and the section name, if any.
        /// </summary>
        static readonly Regex sectionHeading = new Regex(
            @"^\s*(?<orig>(?<num>[IVXLC]+)\.|(?i:článek|čl\.)\s*(?<num>[IVXLC]+|\d+)\.?)(\s+(?<name>.*?))?\s*$");

        /// <summary>
        /// "1.", "2.1" or "3.2.1." followed by a space and no further number, so neither
        /// "100 000 Kč" nor "30. 6. 2024" starts a paragraph.
        /// </summary>
        static readonly Regex paragraphStart = new Regex(@"^\s*(?<num>\d+\.(\d+\.?)*)(?=\s+[^\d\s])");

        /// <summary>
        /// White space after ., ! or ? that is followed by a capital letter, except after the
        /// paragraph number at the start of the text.
        /// </summary>
        static readonly Regex sentenceEnd = new Regex(@"(?<=[.!?])(?<!^\s*\d+(\.\d+)*\.)\s+(?=\p{Lu})");

        /// <summary>
        /// Sections begin at heading lines, text before the first heading being a section without
        /// a number. A section's heading is its first paragraph; numbered lines start the others,
        /// lines without a number continue them and a blank line ends them. Line numbers and
        /// orders count from 1.
        /// </summary>
        public static SplitSmlouva ParseText(string plaintext)
        {
            var lines = (plaintext ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var headings = new List<(int start, int headingEnd, Match m, string name)>();
            for (int i = 0; i < lines.Length; i++)
            {
                var m = sectionHeading.Match(lines[i]);
                if (!m.Success)
                    continue;
                string name = m.Groups["name"].Value;
                int headingEnd = i;
                if (name == "" && i + 1 < lines.Length && lines[i + 1].Trim() != ""
                    && !sectionHeading.IsMatch(lines[i + 1]) && !paragraphStart.IsMatch(lines[i + 1]))
                    name = lines[++headingEnd].Trim();
                headings.Add((i, headingEnd, m, name));
                i = headingEnd;
            }

            var res = new SplitSmlouva();
            int firstHeading = headings.Count > 0 ? headings[0].start : lines.Length;
            if (lines.Take(firstHeading).Any(l => l.Trim() != ""))
                AddSection(res, lines, 0, -1, firstHeading - 1, new SplitSmlouva.Section());

            for (int h = 0; h < headings.Count; h++)
            {
                var (start, headingEnd, m, name) = headings[h];
                string num = m.Groups["num"].Value;
                AddSection(res, lines, start, headingEnd, (h + 1 < headings.Count ? headings[h + 1].start : lines.Length) - 1,
                    new SplitSmlouva.Section()
                    {
                        SectionNumber = (num.All(char.IsDigit) ? int.Parse(num) : RomanToInt(num)).ToString(),
                        SectionNumberOrig = m.Groups["orig"].Value,
                        SectionName = name
                    });
            }
            return res;
        }

        static void AddSection(SplitSmlouva res, string[] lines, int start, int headingEnd, int end, SplitSmlouva.Section section)
        {
            while (start < end && lines[start].Trim() == "")
                start++;
            while (end > start && lines[end].Trim() == "")
                end--;

            var spans = new List<ParserSplit>();
            if (headingEnd >= start)
                spans.Add(new ParserSplit(start, headingEnd));
            ParserSplit? cur = null;
            for (int i = headingEnd + 1; i <= end; i++)
            {
                if (lines[i].Trim() == "")
                {
                    cur = null;
                    continue;
                }
                var m = paragraphStart.Match(lines[i]);
                if (m.Success || cur == null)
                    spans.Add(cur = new ParserSplit(i, i, m.Success ? m.Groups["num"].Value : ""));
                else
                    cur.End = i;
            }

            foreach (var span in spans)
            {
                var paragraph = Fill(new SplitSmlouva.Paragraph() { ParagraphNumber = span.SplitNumber },
                    lines, span.Start, span.End, section.Paragraphs.Count + 1);
                // the heading stays one sentence
                var ends = span.Start == start && headingEnd >= start
                    ? new List<Match>() : sentenceEnd.Matches(paragraph.OriginalText).ToList();
                int pos = 0;
                foreach (var e in ends.Append(null))
                {
                    string text = e == null ? paragraph.OriginalText.Substring(pos) : paragraph.OriginalText[pos..e.Index];
                    int startLine = paragraph.StartLine + paragraph.OriginalText[..pos].Count(c => c == '\n');
                    paragraph.Sentences.Add(new SplitSmlouva.Sentence()
                    {
                        OriginalText = text,
                        StartLine = startLine,
                        EndLine = startLine + text.Count(c => c == '\n'),
                        Length = text.Length,
                        Order = paragraph.Sentences.Count + 1
                    });
                    pos = e == null ? pos : e.Index + e.Length;
                }
                section.Paragraphs.Add(paragraph);
            }

            res.Sections.Add(Fill(section, lines, start, end, res.Sections.Count + 1));
        }

        static T Fill<T>(T part, string[] lines, int start, int end, int order) where T : SplitSmlouva.Part
        {
            part.OriginalText = string.Join("\n", lines[start..(end + 1)]).Trim();
            part.StartLine = start + 1;
            part.EndLine = end + 1;
            part.Length = part.OriginalText.Length;
            part.Order = order;
            return part;
        }

        static int RomanToInt(string roman)
        {
            int total = 0, prev = 0;
            foreach (char c in roman.Reverse())
            {
                int v = c switch { 'I' => 1, 'V' => 5, 'X' => 10, 'L' => 50, _ => 100 };
                total += v < prev ? -v : v;
                prev = Math.Max(prev, v);
            }
            return total;
        }

        /// <summary>
        /// The text that follows the paragraph number at the start of a line, or the whole text
        /// when the number is not there, with white space folded and trimmed.
        /// </summary>
        public static string CleanUpText(string text, string paragraphNumber)
        {
            var m = Regex.Match(text ?? "", @"^[ \t]*" + Regex.Escape(paragraphNumber ?? "") + @"\s+(?<rest>.*)",
                RegexOptions.Multiline | RegexOptions.Singleline);
            return Regex.Replace(m.Success ? m.Groups["rest"].Value : text ?? "", @"\s+", " ").Trim();
        }

        /// <summary>
        /// Each item becomes templateItem filled with a link to pageUrl#id, its text indented by
        /// indent once per level below 1; all of them go into template.
        /// </summary>
        public static string TableOfContentsToHtml(IEnumerable<ToCItem> items, string pageUrl,
            string template, string templateItem, string indent)
        {
            var sb = new StringBuilder();
            foreach (var item in items)
            {
                string indents = string.Concat(Enumerable.Repeat(indent, Math.Max(item.Level - 1, 0)));
                sb.Append(string.Format(templateItem,
                    $"{indents}<a href='{pageUrl}#{WebUtility.UrlEncode(item.Id)}'>{WebUtility.HtmlEncode(item.Text)}</a>"));
            }
            return string.Format(template, sb.ToString());
        }
    }
}
