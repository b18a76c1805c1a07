// Stands in for QuestPDF (not served here): pagination and PDF output through PDFsharp. Page images (GenerateImages)
// are rendered from the PDF by PDFtoImage (PDFium and SkiaSharp).
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Fluent;

namespace QuestPDF.Elements;

internal static class Renderer
{
    /// <summary>Splits each page descriptor's content into as many physical pages as it needs, then draws them knowing the total.</summary>
    public static byte[] Render(List<PageDescriptor> defs, DocumentMetadata? meta)
    {
        var pages = new List<(PageDescriptor D, El Body)>();
        foreach (var d in defs)
        {
            El? rest = d.Body.E;
            do
            {
                var (cw, top, avail) = Area(d);
                var (fit, r) = rest.Split(cw, avail, true);
                // When not even the first part of the content fits on an empty page, the whole
                // remainder goes onto one page and runs past its bottom; QuestPDF instead stops
                // with a layout exception for content that can never fit.
                if (fit == null) (fit, r) = (rest, null);
                pages.Add((d, fit)); rest = r;
            } while (rest != null);
        }

        using var doc = new PdfDocument();
        if (meta != null)
        {
            doc.Info.Title = meta.Title ?? ""; doc.Info.Author = meta.Author ?? ""; doc.Info.Subject = meta.Subject ?? "";
            doc.Info.Keywords = meta.Keywords ?? ""; doc.Info.Creator = meta.Creator ?? "";
        }
        for (int i = 0; i < pages.Count; i++)
        {
            var (d, body) = pages[i];
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(d.PageSize.Width); page.Height = XUnit.FromPoint(d.PageSize.Height);
            using var g = XGraphics.FromPdfPage(page);
            var r = new R { G = g, Page = i + 1, Total = pages.Count };
            var c = El.Col(d.Color);
            if (!c.IsEmpty) g.DrawRectangle(new XSolidBrush(c), 0, 0, d.PageSize.Width, d.PageSize.Height);
            var (cw, top, avail) = Area(d);
            var inner = d.PageSize.Height - d.MT - d.MB;
            d.Back.E.Draw(r, d.ML, d.MT, cw, inner);
            d.Head.E.Draw(r, d.ML, d.MT, cw, d.Head.E.H(cw));
            body.Draw(r, d.ML, top, cw, avail);
            var fh = d.Foot.E.H(cw);
            d.Foot.E.Draw(r, d.ML, d.PageSize.Height - d.MB - fh, cw, fh);
            d.Front.E.Draw(r, d.ML, d.MT, cw, inner);
        }
        if (pages.Count == 0) doc.AddPage();
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    static (float W, float Top, float Avail) Area(PageDescriptor d)
    {
        var w = d.PageSize.Width - d.ML - d.MR; var hh = d.Head.E.H(w);
        return (w, d.MT + hh, Math.Max(1, d.PageSize.Height - d.MT - d.MB - hh - d.Foot.E.H(w)));
    }

    /// <summary>One PNG per page, in page order.</summary>
    public static IEnumerable<byte[]> Rasterize(byte[] pdf, int dpi) =>
        PDFtoImage.Conversion.ToImages(pdf, options: new PDFtoImage.RenderOptions(Dpi: dpi)).Select(b =>
        {
            using (b) using (var data = b.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100)) return data.ToArray();
        }).ToList();
}
