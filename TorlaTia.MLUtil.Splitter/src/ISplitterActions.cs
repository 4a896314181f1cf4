/*
 * Declares the contract shared by every split structure: render it as plain text and as HTML.
 */
namespace TorlaTia.MLUtil.Splitter
{
    public interface ISplitterActions
    {
        string ToText();
        string ToHtml();
    }


}
