/*
 * Splits reading text into ordered (heading, body) pairs through the PDF splitter, re-wrapping
 * each label in 【】; an empty label gives an empty heading.
 */
using FortuneKit.Pdf;

namespace FengshuiPro.Application.Readings;

/// <summary>「【見出し】本文」の鑑定文を、現れる順に (【見出し】, 本文) へ分ける（見出しは括弧ごと返す）。</summary>
public static class ReadingTextSections
{
    public static IReadOnlyList<(string Heading, string Body)> Split(string? readingText) =>
        PdfReportComponents.SplitReadingTextOrdered(readingText)
            .Select(s => (s.Label.Length > 0 ? "【" + s.Label + "】" : "", s.Body)).ToList();
}
