using System.Globalization;
using System.Text;

namespace RalviNor.Core;

/// <summary>
/// A deliberately minimal PDF writer: greedy word wrap on a page grid, three built-in fonts, and nothing
/// else — no images, no compression, no embedded fonts. Sufficient for text export.
/// </summary>
/// <remarks>
/// <para>
/// Each page declares its font resources inline, so there is no shared state between pages. Three built-in
/// fonts — regular body text, bold headings and a monospaced font — are deliberately the whole font set.
/// </para>
/// <para>
/// The file is written in the classic PDF 1.4 form with a plain cross-reference table, without the
/// cross-reference streams and object streams of later versions.
/// </para>
/// </remarks>
public sealed class SimplePdf
{
    /// <summary>
    /// One point is 1/72 inch, so 595 by 842 points is 210 by 297 mm.
    /// </summary>
    private const double PageWidth = 595, PageHeight = 842;   // A4 in PostScript points
    private const double Margin = 56;

    private readonly List<(string Text, Font Font, double Size, double After)> paragraphs = [];

    public SimplePdf Add(string text, Font font = Font.Regular, double size = 10.5, double after = 6)
    {
        paragraphs.Add((text, font, size, after));
        return this;
    }

    /// <summary>Approximate advance width of one character as a fraction of the point size.</summary>
    private static double CharWidth(Font font) => font switch
    {
        Font.Mono => 0.6,
        Font.Bold => 0.58,
        _ => 0.53,
    };

    private static IEnumerable<string> Wrap(string text, Font font, double size)
    {
        // At 10.5 pt regular, 483 / (10.5 × 0.53) gives 86 characters per line; the floor of 10
        // keeps huge sizes from wrapping on every word.
        var perLine = Math.Max(10, (int)((PageWidth - 2 * Margin) / (size * CharWidth(font))));
        foreach (var source in text.Split('\n'))
        {
            // Leading spaces are kept as an indent and repeated on every continuation line, so
            // indented code and lists stay aligned.
            var indent = source.Length - source.TrimStart(' ').Length;
            var line = new StringBuilder(source[..indent]);
            foreach (var word in source.TrimStart(' ').Split(' '))
            {
                // A word longer than the line is never split; it goes on its own line and overruns
                // the margin.
                if (line.Length > indent && line.Length + 1 + word.Length > perLine)
                {
                    yield return line.ToString();
                    line.Clear().Append(' ', indent);
                }
                if (line.Length > indent) line.Append(' ');
                line.Append(word);
            }
            yield return line.ToString();
        }
    }

    private static void Add(List<byte[]> objects, string body) => objects.Add(Latin(body));

    public byte[] Build(string title)
    {
        // One content stream per page, laid out top down.
        var pages = new List<StringBuilder> { new() };
        var y = PageHeight - Margin;
        foreach (var (text, font, size, after) in paragraphs)
        {
            var leading = size * 1.3;
            foreach (var line in Wrap(text, font, size))
            {
                // A line that would drop below the bottom margin starts a new page at the top
                // instead.
                if (y - leading < Margin)
                {
                    pages.Add(new StringBuilder());
                    y = PageHeight - Margin;
                }
                y -= leading;
                // The font number is the enum value plus one, matching the /F1 to /F3 resource
                // names given on each page.
                pages[^1].Append(CultureInfo.InvariantCulture,
                    $"BT /F{(int)font + 1} {size:0.##} Tf {Margin:0.##} {y:0.##} Td ({Escape(line)}) Tj ET\n");
            }
            y -= after;
        }

        // Object numbering: 1 catalog · 2 page tree · 3–5 fonts · 6 info · then one (page, stream) pair per page.
        var objects = new List<byte[]>();
        Add(objects, "<< /Type /Catalog /Pages 2 0 R >>");
        // Pages start at object 7 and take two numbers each, page then its content stream, so page
        // i is 7 + 2i.
        var kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{7 + 2 * i} 0 R"));
        Add(objects, $"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>");
        // The order of this list fixes objects 3 to 5 and so which font each of /F1 to /F3 names.
        foreach (var baseFont in new[] { "Helvetica", "Helvetica-Bold", "Courier-Bold" })
            Add(objects, "<< /Type /Font /Subtype /Type1 /BaseFont /" + baseFont + " /Encoding /WinAnsiEncoding >>");
        Add(objects, "<< /Title (" + Escape(title) + ") /Producer (RalviNor) >>");
        for (var i = 0; i < pages.Count; i++)
        {
            Add(objects,
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PageWidth} {PageHeight}] " +
                $"/Resources << /Font << /F1 3 0 R /F2 4 0 R /F3 5 0 R >> >> /Contents {8 + 2 * i} 0 R >>");
            // /Length must count bytes, so it is measured after encoding; Latin maps each char to
            // one byte.
            var stream = Latin(pages[i].ToString());
            objects.Add([.. Latin($"<< /Length {stream.Length} >>\nstream\n"), .. stream,
                .. Latin("endstream")]);
        }

        // Assemble, then point the cross-reference table at the measured object offsets.
        using var file = new MemoryStream();
        // The second comment line holds bytes above 127, so transfer tools treat the file as
        // binary.
        file.Write(Latin("%PDF-1.4\n%âãÏÓ\n"));
        var offsets = new List<long>();
        for (var n = 0; n < objects.Count; n++)
        {
            // Offsets are recorded before each object header, because the cross-reference table
            // points at "n 0 obj".
            offsets.Add(file.Position);
            file.Write(Latin($"{n + 1} 0 obj\n"));
            file.Write(objects[n]);
            file.Write(Latin("\nendobj\n"));
        }
        var xref = file.Position;
        // Entry 0 is the mandatory free-list head; the count includes it, hence objects plus one.
        var table = new StringBuilder($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            table.Append(CultureInfo.InvariantCulture, $"{offset:0000000000} 00000 n \n");
        table.Append(CultureInfo.InvariantCulture,
            $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 6 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        file.Write(Latin(table.ToString()));
        return file.ToArray();
    }

    /// <summary>
    /// Bytes the viewer maps through WinAnsiEncoding; thin spaces become spaces, anything unmappable becomes '?'.
    /// </summary>
    private static byte[] Latin(string text)
    {
        var bytes = new byte[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Below 128 and from U+00A0 to U+00FF, WinAnsiEncoding matches the char code, so the
            // code is the byte.
            bytes[i] = c < 128 || c is >= '\u00A0' and <= 'ÿ' ? (byte)c : WinAnsi(c);
        }
        return bytes;

        static byte WinAnsi(char c) => c switch
        {
            '–' => 150, '—' => 151, '‘' => 145, '’' => 146, '“' => 147, '”' => 148,
            '„' => 132, '…' => 133, '•' => 149, '‹' => 139, '›' => 155, '€' => 128,
            '\u2009' or '\u202F' => 32, _ => 63,
        };
    }

    /// <summary>
    /// Backslash is doubled first so the backslashes added for parentheses are not doubled again.
    /// </summary>
    private static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    public enum Font { Regular, Bold, Mono }
}
