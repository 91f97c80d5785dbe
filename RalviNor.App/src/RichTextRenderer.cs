using System.Text;

namespace RalviNor.App;

/// <summary>Rich text in the shapes the Windows clipboard expects.</summary>
internal static class RichTextRenderer
{
    /// <summary>
    /// An HTML fragment wrapped as the clipboard's "HTML Format": a header with the byte offsets
    /// of the document and the fragment in the UTF-8 text that follows it.
    /// </summary>
    public static string ClipboardHtml(string fragment)
    {
        const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        const string before = "<html><body>\r\n<!--StartFragment-->";
        const string after = "<!--EndFragment-->\r\n</body></html>";

        // Each offset is written with ten digits, so the header's length does not depend on them.
        var startHtml = Encoding.UTF8.GetByteCount(string.Format(header, 0, 0, 0, 0));
        var startFragment = startHtml + Encoding.UTF8.GetByteCount(before);
        var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        var endHtml = endFragment + Encoding.UTF8.GetByteCount(after);
        return string.Format(header, startHtml, endHtml, startFragment, endFragment) + before + fragment + after;
    }
}
