namespace FengshuiPro.Pdf;

/// <summary>
/// Counts pages in a written PDF by scanning its raw bytes for page-object markers rather than
/// parsing the file structure.
/// </summary>
internal static class PdfPageCounter
{
    private static readonly System.Text.RegularExpressions.Regex PageObjectPattern =
        new(@"/Type\s*/Page\b", System.Text.RegularExpressions.RegexOptions.Compiled);

    public static int Count(string pdfPath)
    {
        // Latin1 maps every byte to exactly one character, so binary sections cannot break the
        // text scan.
        var text = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(pdfPath));
        // The word boundary after Page stops the pattern from matching the Pages tree node,
        // because the following s is a word character.
        var count = PageObjectPattern.Matches(text).Count;
        // Reports at least one page even when no marker is found.
        return count > 0 ? count : 1;
    }
}
