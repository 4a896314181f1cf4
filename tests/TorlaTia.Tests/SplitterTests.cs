/*
 * Tests splitting a contract's plain text into sections, paragraphs and sentences, the line
 * numbers and ids kept for each part, and the renderings as text, HTML, a sections list and a
 * table of contents. Also tests packing sections into parts by token count. The sample contract
 * has Roman-numeral headings, a "Článek III" heading with its name on the next line, numbered
 * paragraphs, a date, and an amount with a space inside. The date and amount must neither end a
 * sentence nor start a paragraph.
 */
using LLMUtil = TorlaTia.AI.LLM.Util;
using TorlaTia.MLUtil.Splitter;
using Xunit;

namespace TorlaTia.Tests;

public class SplitterTests
{
    public const string Contract = """
        SMLOUVA O DÍLO
        č. 2024/15

        I. Smluvní strany
        1. Objednatel: Obec Dolní Lhota, IČO: 00231371
        2. Zhotovitel: Stavby Novák s.r.o., IČO: 27082440

        II. Předmět smlouvy
        2.1 Zhotovitel provede opravu střechy. Práce budou dokončeny do 30. 6. 2024.
        2.2 Objednatel dílo převezme.

        Článek III
        Cena díla
        3.1 Cena činí 100 000 Kč bez DPH.
        """;

    static SplitSmlouva Split() => SplitSmlouva.Create("123", "7", Contract);

    [Fact]
    public void Create_SplitsSectionsParagraphsSentences()
    {
        var split = Split();

        // The id joins the two id arguments with an underscore.
        Assert.Equal("123_7", split.Id);
        // The preamble section has an empty number, and Roman numerals become Arabic ones.
        Assert.Equal(new[] { "", "1", "2", "3" }, split.Sections.Select(s => s.SectionNumber));
        // A section's heading forms its first paragraph, which has no number; "1." keeps its dot.
        Assert.Equal(new[] { "", "1.", "2." }, split.Sections[1].Paragraphs.Select(p => p.ParagraphNumber));
        var p21 = split.Sections[2].Paragraphs[1];
        Assert.Equal("2.1", p21.ParagraphNumber);
        // The split comes after "střechy.", not inside the date, and the paragraph number stays in
        // the first sentence.
        Assert.Equal(new[] { "2.1 Zhotovitel provede opravu střechy.", "Práce budou dokončeny do 30. 6. 2024." },
            p21.Sentences.Select(s => s.OriginalText));
        // Order counts from 1, and the heading paragraph is first.
        Assert.Equal((9, 9, 2), (p21.StartLine, p21.EndLine, p21.Order));
        // An empty or null id part is rejected.
        Assert.Throws<ArgumentNullException>(() => SplitSmlouva.Create("", "7", Contract));
        Assert.Throws<ArgumentNullException>(() => SplitSmlouva.Create("123", null, Contract));
    }

    [Fact]
    public void ParseText_HeadingsNumbersAndSentenceEnds()
    {
        var split = Split();
        // text before the first heading is a section without a number
        Assert.Equal("SMLOUVA O DÍLO\nč. 2024/15", split.Sections[0].OriginalText);
        Assert.Single(split.Sections[0].Paragraphs);
        // a heading with its name on the next line
        var s3 = split.Sections[3];
        Assert.Equal(("Článek III", "Cena díla", "sp_3"), (s3.SectionNumberOrig, s3.SectionName, s3.SectionUniqueId));
        // The section's lines include both its heading and name lines.
        Assert.Equal((12, 14), (s3.StartLine, s3.EndLine));
        // 100 000 Kč is no paragraph number, the date no sentence end
        Assert.Equal(new[] { "", "3.1" }, s3.Paragraphs.Select(p => p.ParagraphNumber));
        Assert.Single(s3.Paragraphs[1].Sentences);

        // Here the heading's name is on the same line, and the unnumbered closing text stays
        // inside the only section.
        var other = SplitSmlouva.Create("1", "1", "Čl. 4 Závěrečná ustanovení\n4.1 Smlouva nabývá účinnosti\npodpisem. Platí do 31. 12. 2025.\n\nDodatek bez čísla.");
        var s4 = Assert.Single(other.Sections);
        Assert.Equal(("4", "Čl. 4", "Závěrečná ustanovení"), (s4.SectionNumber, s4.SectionNumberOrig, s4.SectionName));
        // a line without a number continues the paragraph, a blank line ends it
        Assert.Equal(new[] { "", "4.1", "" }, s4.Paragraphs.Select(p => p.ParagraphNumber));
        Assert.Equal((2, 3), (s4.Paragraphs[1].StartLine, s4.Paragraphs[1].EndLine));
        // The second sentence starts on the continuation line.
        Assert.Equal(new[] { 2, 3 }, s4.Paragraphs[1].Sentences.Select(s => s.StartLine));
    }

    [Fact]
    public void Render_TextHtmlAndSectionsList()
    {
        var split = Split();

        var words = split.ToText().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        // ToText may change white space but keeps every word in order.
        Assert.Equal(Contract.Split((char[])null, StringSplitOptions.RemoveEmptyEntries), words);
        // Only "Doln" is matched because í is written as a numeric entity.
        Assert.Contains("Obec Doln", split.ToHtml());
        // A section's anchor is its unique id and a numbered paragraph's anchor is its number;
        // sentences are separated by <br />.
        Assert.StartsWith("<p id='sp_2'><p>II. Předmět smlouvy</p><br /><p id='2.1'>2.1 Zhotovitel provede opravu střechy.<br />Pr&#225;ce",
            split.Sections[2].ToHtml());
        // Lists number plus name for each numbered section and skips the preamble.
        Assert.Equal(new[] { "1 Smluvní strany", "2 Předmět smlouvy", "3 Cena díla" }, split.SectionsList());
    }

    [Fact]
    public void TableOfContents_ListsSectionsAndParagraphs()
    {
        var split = Split();

        var toc = split.TableOfContents();
        // Long entries are shortened and end with an ellipsis, short ones stay whole, and a
        // heading's name is appended to its number.
        Assert.Equal(new[] { "I. Smluvní strany", "1. Objednatel: Obec Dolní Lhota, IČO: 0023…", "2. Zhotovitel: Stavby Novák s.r.o., IČO: 2…",
            "II. Předmět smlouvy", "2.1 Zhotovitel provede opravu střechy. Prác…", "2.2 Objednatel dílo převezme.", "Článek III Cena díla", "3.1 Cena činí 100 000 Kč bez DPH." },
            toc.Select(t => t.Text));

        string html = split.TableOfContentsToHtml("smlouva.html");
        // Each link is the given page plus "#" plus the anchor, and paragraph entries are indented
        // with &nbsp;.
        Assert.StartsWith("<div class='sml_toc'><div class='sml_toc item'><a href='smlouva.html#sp_1'>I. Smluvn&#237; strany</a></div>", html);
        Assert.Contains("<div class='sml_toc item'>&nbsp;&nbsp;&nbsp;<a href='smlouva.html#2.1'>2.1 Zhotovitel", html);
        // a section named by its number alone is listed with its text
        Assert.Equal("Článek 5 Článek 5 5 Smlouva nabývá účinnosti.",
            SplitSmlouva.Create("1", "1", "Článek 5\n5\nSmlouva nabývá\n účinnosti.").TableOfContents()[0].Text);
    }

    [Fact]
    public void ToParts_PacksSectionsByTokens()
    {
        var split = Split();

        // With 1000 tokens the whole contract fits one part.
        Assert.Single(LLMUtil.ToParts(split, 1000));
        // With 1 token each section becomes its own part, its text plus a newline, and a section
        // larger than the limit is still not split.
        var parts = LLMUtil.ToParts(split, 1);
        Assert.Equal(split.Sections.Select(s => s.ToText() + Environment.NewLine), parts);

        // The simple algorithm gives 4 for three words with a double space, so it does not count
        // words.
        Assert.Equal(4, LLMUtil.TokenCount("one two  three", LLMUtil.TokenizeAlgorithm.simple));
        Assert.Equal("one two", LLMUtil.TruncateTextByTokens("one two three", 2, LLMUtil.TokenizeAlgorithm.simple));
        // The default algorithm counts "hello world" as two tokens and truncates to exactly those.
        Assert.Equal(2, LLMUtil.TokenCount("hello world"));
        Assert.Equal("hello world", LLMUtil.TruncateTextByTokens("hello world again", 2));
    }
}
