/*
 * Declares two plain data holders: a start/end span with an optional split number, and a
 * table-of-contents entry that SplitSmlouva.Section.ToTocItem fills with a level, section and
 * paragraph numbers, an element id and display text.
 */
using Devmasters;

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
}
