/*
 * Models an attachment as sections that hold paragraphs, which hold sentences; each of these is a
 * Part with a line range, order, original text and lemmas. Create checks both ids, lets
 * Parser.ParseText build the tree, then sets the ids, and Id is derived from them lazily. Plain
 * text and HTML are built bottom-up: sentences give their original text and paragraphs and
 * sections join their children. The table of contents is built section by section, and each
 * section sees the entries gathered so far so that repeated numbers are skipped. Nest attributes
 * steer how fields are mapped for indexing.
 */
using TorlaTia.MLUtil.Splitter.Smlouva;
using Nest;
using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TorlaTia.MLUtil.Splitter
{
    public class SplitSmlouva : ISplitterActions
    {
        /// <summary>
        /// Mapped as a keyword. The getter computes the id on first read and caches it. While
        /// either id is missing, GetId gives null, nothing is cached and the next read tries again.
        /// Once cached, later changes to SmlouvaId or PrilohaId leave it unchanged unless Id is set
        /// directly.
        /// </summary>
        [Nest.Keyword]
        [Description("Unikátní ID zaznamu. Nevyplňujte, ID se vygeneruje samo.")]
        public string Id
        {
            get
            {
                if (string.IsNullOrEmpty(_id))
                    _id = GetId();
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public string GetId()
        {
            return GetId(SmlouvaId, PrilohaId);
        }
        /// <summary>
        /// Returns null when either part is null or empty; otherwise joins them with an underscore,
        /// so "123" and "7" give "123_7".
        /// </summary>
        public static string GetId(string smlouvaId, string prilohaId)
        {
            if (string.IsNullOrEmpty(smlouvaId) || string.IsNullOrEmpty(prilohaId))
                return null;
            else
                return smlouvaId + "_" + prilohaId;
        }

        /// <summary>
        /// Both ids are checked before any parsing. The ids are assigned after ParseText returns,
        /// and Id is only derived when read, so the result's Id matches these ids unless Id was
        /// already set or read.
        /// </summary>
        public static SplitSmlouva Create(string smlouvaId,
            string prilohaId, string plaintext)
        {
            if (string.IsNullOrEmpty(smlouvaId))
                throw new ArgumentNullException(nameof(smlouvaId));
            if (string.IsNullOrEmpty(prilohaId))
                throw new ArgumentNullException(nameof(prilohaId));

            SplitSmlouva m = Parser.ParseText(plaintext);
            m.SmlouvaId = smlouvaId;
            m.PrilohaId = prilohaId;
            return m;
        }

        public SplitSmlouva()
        {
        }

        private string _id = null;
        public string SmlouvaId { get; set; }
        public string PrilohaId { get; set; }

        public string SplitterVersion { get; set; }

        public Smlouva.AIResult[] AIResults { get; set; }
        public UserReview[] UserReviews { get; set; }




        /// <summary>
        /// Common base for sentence, paragraph and section. The Nest attributes map the title and
        /// original text as text fields and the line range, length and order as numbers. Lemmas
        /// starts empty and carries no mapping attribute.
        /// </summary>
        public abstract class Part : ISplitterActions
        {
            protected Part() { }

            [Nest.Text]
            public string PartTitle { get; set; }
            [Nest.Number]
            public int StartLine { get; set; } = 0;

            [Nest.Number]
            public int EndLine { get; set; } = 0;

            [Nest.Number]
            public int Length { get; set; } = 0;

            [Nest.Number]
            public int Order { get; set; } = 0;

            [Nest.Text]
            public string OriginalText { get; set; } = "";

            public List<string> Lemmas { get; set; } = new List<string>();
            public abstract string ToHtml();

            public abstract string ToText();
        }




        public class Sentence : Part
        {
            public virtual void MakeLemmas()
            {
            }

            /// <summary>
            /// Encodes the original text, so any markup characters inside a sentence are shown
            /// literally.
            /// </summary>
            public override string ToHtml()
            {
                return System.Net.WebUtility.HtmlEncode(ToText());
            }

            public override string ToText()
            {
                return OriginalText;
            }
        }

        public class Paragraph : Part
        {
            /// <summary>
            /// Equals ParagraphNumber when that is non-empty. Reading it throws if ParagraphNumber
            /// was set to null, because Length is read without a null check.
            /// </summary>
            public string ParagraphUniqueId
            {
                get
                {
                    if (ParagraphNumber.Length > 0)
                        return this.ParagraphNumber;
                    else return string.Empty;
                }
            }

            [Keyword]
            public string ParagraphNumber { get; set; } = "";

            public int? Level { get; set; } = null;

            public string AnyMark { get; set; } = null;

            public List<Sentence> Sentences { get; set; } = new List<Sentence>();

            public TopicEnum? Topic { get; set; } = null;

            /// <summary>
            /// A numbered paragraph gets a URL-encoded id, and its sentences are separated by line
            /// breaks. Without a number, sentences are joined by spaces inside a bare &lt;p&gt;.
            /// </summary>
            public override string ToHtml()
            {
                if (string.IsNullOrEmpty(this.ParagraphUniqueId))
                    return $"<p>{string.Join(" ", Sentences.Select(s => s.ToHtml()).ToArray())}</p>";
                else
                    return $"<p id='{System.Net.WebUtility.UrlEncode(ParagraphUniqueId)}'>{string.Join("<br />", Sentences.Select(s => s.ToHtml()).ToArray())}</p>";

            }

            /// <summary>
            /// Every sentence, including the last, is followed by one space, so the result ends
            /// with a space. An empty paragraph gives an empty string.
            /// </summary>
            public override string ToText()
            {
                StringBuilder sb = new StringBuilder();
                foreach (var s in this.Sentences)
                {
                    string t = s.ToText();
                    sb.Append(t);
                    sb.Append(" ");
                }

                return sb.ToString();
            }

        }

        public class Section : Part
        {

            [Keyword]
            public string SectionName { get; set; } = "";

            [Keyword]
            public string SectionNumber { get; set; } = "";

            [Keyword]
            public string SectionNumberOrig { get; set; } = "";

            /// <summary>
            /// Gives a prefixed id such as "sp_4" for SectionNumber "4", and an empty string when
            /// there is no number. It throws if SectionNumber is null.
            /// </summary>
            public string SectionUniqueId
            {
                get => SectionNumber.Length > 0 ? "sp_" + SectionNumber : string.Empty;
            }

            public int? Level { get; set; } = null;

            public List<Paragraph> Paragraphs { get; set; } = new List<Paragraph>();

            public string AnyMark { get; set; } = null;

            /// <summary>
            /// Joins paragraph texts, each followed by a space. Since each paragraph already ends
            /// with a space, paragraphs "A " and "B " give "A  B  ", with two spaces between them.
            /// </summary>
            public override string ToText()
            {
                StringBuilder sb = new StringBuilder();
                foreach (var s in this.Paragraphs)
                {
                    string t = s.ToText();
                    sb.Append(t);
                    sb.Append(" ");
                }

                return sb.ToString();
            }


            /// <summary>
            /// Both branches separate paragraphs with line breaks. Only a numbered section gets a
            /// URL-encoded id on its &lt;p&gt;, which wraps the paragraphs' own &lt;p&gt; elements.
            /// </summary>
            public override string ToHtml()
            {
                if (string.IsNullOrEmpty(this.SectionUniqueId))
                    return $"<p>{string.Join("<br />", Paragraphs.Select(s => s.ToHtml()).ToArray())}</p>";
                else
                    return $"<p id='{System.Net.WebUtility.UrlEncode(SectionUniqueId)}'>{string.Join("<br />", Paragraphs.Select(s => s.ToHtml()).ToArray())}</p>";

            }

            /// <summary>
            /// Returns the entries this section adds to a table of contents that already holds
            /// prefToci; a null list is treated as empty. A section entry is added only for a
            /// numbered section whose number is not yet present, so a number repeated in a later
            /// section is listed once. Its level defaults to 1.
            /// </summary>
            public ToCItem[] ToTocItem(IEnumerable<ToCItem> prefToci)
            {
                List<ToCItem> _ret = new List<ToCItem>();
                if (prefToci == null)
                    prefToci = new ToCItem[] { };

                if (!string.IsNullOrEmpty(this.SectionNumber)
                        &&
                        !prefToci.Any(m => m.SectionNumber == this.SectionNumber)
                    )
                {
                    string sectionText = this.SectionName.Trim();
                    if (SectionName.Trim() == SectionNumber.Trim())
                    {
                        var orgPart = Devmasters.RegexUtil.
                            ReplaceWithRegex(this.OriginalText, @" ", @"\s");
                        orgPart = Devmasters.TextUtil.ReplaceDuplicates(orgPart, ' ');
                        sectionText = orgPart.Trim();
                    }

                    _ret.Add(new ToCItem()
                    {
                        Id = this.SectionUniqueId,
                        Level = this.Level ?? 1,
                        SectionName = this.SectionName,
                        SectionNumber = this.SectionNumber,
                        SectionNumberOrig = this.SectionNumberOrig,
                        Text = this.SectionNumberOrig + " " + sectionText

                    });
                }
                foreach (var p in this.Paragraphs)
                {

                    // A paragraph entry is skipped when the same paragraph number has already been
                    // listed under the same section number.
                    if (!string.IsNullOrEmpty(p.ParagraphNumber) &&
                        !prefToci.Any(m => m.ParagraphNumber == p.ParagraphNumber
                                        && m.SectionNumber == SectionNumber))
                    {
                        // The level counts dots after dropping trailing ones: "3.2.1." becomes
                        // "3.2.1", which has two dots and gives level 3, while "5" gives level 1.
                        var num = p.ParagraphNumber.TrimEnd('.');

                        // The entry text is the paragraph number followed by Parser.CleanUpText
                        // applied to the section's original text, shortened by ShortenMe with a
                        // limit of 40.
                        var ti = new ToCItem()
                        {
                            Id = p.ParagraphUniqueId,
                            Level = num.Count(m => m == '.') + 1,
                            Text = p.ParagraphNumber + " "
                            + Devmasters.TextUtil.ShortenMe(
                                Parser.CleanUpText(this.OriginalText, p.ParagraphNumber), 40),
                            ParagraphNumber = p.ParagraphNumber,
                            SectionName = this.SectionName,
                            SectionNumber = this.SectionNumber,
                            SectionNumberOrig = this.SectionNumberOrig

                        };

                        _ret.Add(ti);
                    }

                }

                return _ret.ToArray();
            }
        }


        public List<Section> Sections { get; set; } = new List<Section>();

        /// <summary>
        /// Lists the distinct, trimmed "number name" labels of numbered sections, so a section
        /// numbered "2" with an empty name gives "2". A null Sections list gives an empty list.
        /// </summary>
        public List<string> SectionsList()
        {
            if (this.Sections != null)
            {
                return this.Sections.Where(m => !string.IsNullOrEmpty(m.SectionNumber))
                    .Select(p => (p.SectionNumber+ " " + p.SectionName).Trim()).Distinct().ToList();
            }
            else
                return new List<string>();
        }

        /// <summary>
        /// Sections are separated by a blank line. A null Sections list throws.
        /// </summary>
        public string ToText()
        {
            return string.Join("\n\n", this.Sections.Select(s => s.ToText()).ToArray());
        }
        /// <summary>
        /// Encodes each section's plain text instead of calling the sections' ToHtml, so no section
        /// or paragraph ids appear. Sections are separated by two line breaks.
        /// </summary>
        public string ToHtml()
        {
            return string.Join("<br /><br />", this.Sections.Select(p => System.Net.WebUtility.HtmlEncode(p.ToText())).ToArray());
        }


        /// <summary>
        /// Each section receives the entries gathered from earlier sections, which lets ToTocItem
        /// drop repeated section and paragraph numbers. Entries keep document order.
        /// </summary>
        public List<ToCItem> TableOfContents()
        {
            List<ToCItem> tocItems = new List<ToCItem>();
            foreach (var s in this.Sections)
            {
                var stoc = s.ToTocItem(tocItems);
                if (stoc != null && stoc.Length > 0)
                {
                    tocItems.AddRange(stoc);
                }
            }
            return tocItems;
        }

        /// <summary>
        /// Builds the table of contents and passes it, with the page URL, both templates and three
        /// non-breaking spaces, to Parser.TableOfContentsToHtml, which produces the markup.
        /// </summary>
        public string TableOfContentsToHtml(string pageUrl="",
            string template = "<div class='sml_toc'>{0}</div>", 
            string templateItem ="<div class='sml_toc item'>{0}</div>")
        {

            return Parser.TableOfContentsToHtml(this.TableOfContents(), pageUrl, 
                template, templateItem, "&nbsp;&nbsp;&nbsp;");
           }


        /// <summary>
        /// Topic labels used for paragraphs and AI results. The display-name attributes supply the
        /// Czech text shown for each value.
        /// </summary>
        [Devmasters.Enums.ShowNiceDisplayName]
        public enum TopicEnum
        {
            [Devmasters.Enums.NiceDisplayName("Souhrn Smlouvy")]
            Souhrn,

            [Devmasters.Enums.NiceDisplayName("Smluvni strany")]
            SmluvniStrany,

            [Devmasters.Enums.NiceDisplayName("Předmět smlouvy")]
            PredmetSmlouvy,

            [Devmasters.Enums.NiceDisplayName("Platební podmínky")]
            PlatebníPodmínky,

            [Devmasters.Enums.NiceDisplayName("Dodací podmínky")]
            DodaciPodminky,

            [Devmasters.Enums.NiceDisplayName("Sankce")]
            Sankce,
        }

    }

    /// <summary>
    /// Records which user reviewed the attachment and when.
    /// </summary>
    public class UserReview
    {
        public string User { get; set; }
        public System.DateTime Created { get; set; }
    }
}
