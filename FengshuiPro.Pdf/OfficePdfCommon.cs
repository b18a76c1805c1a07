/*
 * Draws the section heading shared by both exporters: an Enji accent bar, a bold Enji title and a
 * thin Line-coloured rule beneath.
 */
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FengshuiPro.Pdf;

/// <summary>Office系エクスポータ（メール鑑定・今月のお便り）の共通パーツ。</summary>
internal static class OfficePdfCommon
{
    /// <summary>
    /// セクション見出し：
    /// 左の縦線 ＋ 太字のタイトル ＋ 罫線。
    /// </summary>
    public static void SectionTitle(IContainer container, PdfReportContext ctx, string title, float size = 11.5f)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.ConstantItem(4).Background(ctx.Palette.Enji);
                // This item is left empty as a spacer, so the title starts 12 points from the left
                // edge.
                row.ConstantItem(8);
                row.RelativeItem()
                    .Text(title).FontSize(size).Bold()
                    .FontColor(ctx.Palette.Enji);
            });
            col.Item().PaddingTop(3).LineHorizontal(0.6f).LineColor(ctx.Palette.Line);
        });
    }
}
