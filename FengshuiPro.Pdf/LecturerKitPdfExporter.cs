/*
 * Renders a lecturer kit PDF in two halves that share the same page builders: first a worksheet
 * pass with reveal false, then an answer pass with reveal true. Each half has a cover and a field
 * table, plus hint and quiz pages when those lists are non-empty. Export checks the request,
 * builds one report context for every page, and writes the composed document to a timestamped
 * file. It then reads that file back to count its pages by scanning for page objects. The
 * masked-field count is computed once and reused on both covers and in the result.
 */
using FengshuiPro.Application.Operations;
using FortuneKit.Domain;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FengshuiPro.Pdf;

public sealed class LecturerKitPdfExporter : ILecturerKitPdfExporter
{
    /// <summary>
    /// Printed at the foot of both cover pages, so the worksheet and the answer half carry the same
    /// note.
    /// </summary>
    private const string UsageNote = "※ 本教材は受講生への配布可。教材そのものの転売はご遠慮ください。";

    public LecturerKitPdfResult Export(LecturerKitPdfRequest request)
    {
        ToolsPdfCommon.Validate("講師キット", request.OutputDirectory);
        // An empty field list is rejected before anything is rendered, and the exception names the
        // request parameter.
        if (request.Fields.Count == 0)
        {
            throw new ArgumentException("Fields are required.", nameof(request));
        }

        var ctx = ToolsPdfCommon.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        // Only Intermediate maps to the intermediate label, so Beginner and any other value both get
        // the beginner label.
        var levelLabel = request.Level == LecturerKitLevel.Intermediate ? "中級" : "初級";
        // Counts the blanks once. For example, 3 masked fields out of 10 gives 3, which appears on
        // both covers and in the result.
        var maskedCount = request.Fields.Count(f => f.IsMasked);

        var document = Document.Create(container =>
        {
            // Pages are appended in call order, so all four worksheet calls must come before the
            // answer calls, or the two halves would interleave.
            AddCoverPage(container, ctx, request, levelLabel, maskedCount, isAnswerHalf: false);
            AddFieldsPage(container, ctx, request, reveal: false);
            AddHintPage(container, ctx, request, reveal: false);
            AddQuizPage(container, ctx, request, reveal: false);

            AddCoverPage(container, ctx, request, levelLabel, maskedCount, isAnswerHalf: true);
            AddFieldsPage(container, ctx, request, reveal: true);
            AddHintPage(container, ctx, request, reveal: true);
            AddQuizPage(container, ctx, request, reveal: true);
        });

        // The material label, birth date, level and local time to the second go into the name, so
        // identical exports made within the same second map to the same path.
        var fileName = $"{request.MaterialLabel}_{request.Birth:yyyyMMdd}_{levelLabel}_{DateTime.Now:yyyyMMdd_HHmmss}_講師キット.pdf".MakeSafeFileName();
        var path = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(path);
        // The page count is read from the written file rather than predicted, because a long field
        // table or a long list of hints or questions can flow onto extra pages.
        var pageCount = PdfPageCounter.Count(path);

        // The file size is taken from disk after writing, and the message repeats the level, blank
        // count and page count.
        return new LecturerKitPdfResult(path, new FileInfo(path).Length, pageCount, maskedCount, DateTimeOffset.Now,
            $"講師キットPDF（{levelLabel}・穴埋め{maskedCount}箇所・{pageCount}頁）を作成しました。");
    }

    /// <summary>
    /// Builds a cover for either half. Only the subtitle, the name and date lines, and the boxed
    /// instruction differ between them.
    /// </summary>
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, LecturerKitPdfRequest request,
        string levelLabel, int maskedCount, bool isAnswerHalf)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            page.Content().Column(column =>
            {
                column.AddHeading(ctx, "風水（八宅）　講師キット",
                    isAnswerHalf ? "解答編（講師用）" : "ワークシート（受講生用）");
                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(110);
                        columns.RelativeColumn();
                    });
                    table.AddKeyValueRow(ctx, "教材ラベル", request.MaterialLabel);
                    // The long description is used for every level except Beginner, which matches
                    // the labelling rule in Export.
                    table.AddKeyValueRow(ctx, "穴埋めレベル", levelLabel + (request.Level == LecturerKitLevel.Beginner ? "（本命卦のみ伏せる）" : "（本命卦・東西四命・五行・生気と絶命の方位・流年中宮の九星を伏せる）"));
                    table.AddKeyValueRow(ctx, "穴埋め箇所数", $"{maskedCount}箇所");
                    // Each cover reads the clock itself, separately from the timestamp used in the
                    // file name.
                    table.AddKeyValueRow(ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });
                // The name and attendance-date blanks appear only on the student worksheet.
                if (!isAnswerHalf)
                {
                    column.Item().PaddingTop(28).Text("氏名　＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿").FontSize(11);
                    column.Item().PaddingTop(10).Text("受講日　　　　年　　　月　　　日").FontSize(11);
                }

                column.Item().PaddingTop(30).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Text(isAnswerHalf
                        ? "この解答編は講師の採点用です。受講生にお渡しの際は、答え合わせの段階でご利用ください。"
                        : "命盤の空欄（＿）を、ヒントと練習問題を参考に埋めてください。空欄以外の値は手がかりとしてそのまま使えます。")
                    .FontSize(9.6f).LineHeight(1.6f);
                column.Item().PaddingTop(16).Text(UsageNote).FontSize(8.6f).FontColor(p.SubInk);
            });
            page.AddFooter(ctx);
        });
    }

    private static void AddFieldsPage(IDocumentContainer container, PdfReportContext ctx,
        LecturerKitPdfRequest request, bool reveal)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            page.Content().Column(column =>
            {
                column.AddHeading(ctx, "命盤　穴埋めシート",
                    $"生年月日 {request.Birth:yyyy年M月d日}　性別 {GenderLabel(request.Gender)}{(reveal ? "（解答）" : "")}");
                column.Item().PaddingTop(14).Text("本命卦　―　八宅のすべての判断の起点").FontSize(11.5f).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(6).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(150);
                        columns.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        header.Cell().Background(p.Navy).Padding(5).Text("項目").FontSize(9.5f).SemiBold().FontColor(Colors.White);
                        header.Cell().Background(p.Navy).Padding(5).Text("値").FontSize(9.5f).SemiBold().FontColor(Colors.White);
                    });
                    // Pairs each field with its position for striping: index 0 is white, index 1
                    // gets the washi tone, and so on.
                    foreach (var (field, index) in request.Fields.Select((f, i) => (f, i)))
                    {
                        var rowBg = index % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(rowBg).BorderBottom(0.8f).BorderColor(p.Line).Padding(6)
                            .Text(field.Label).FontSize(10).SemiBold();
                        // Only masked fields are blanked, and only in the worksheet half. Unmasked
                        // values print in both halves as clues.
                        var shown = field.IsMasked && !reveal
                            ? "　　＿＿＿＿＿＿　　"
                            : field.Answer;
                        // In the answer half, revealed masked values are coloured enji so they
                        // stand out from the values that were never hidden.
                        table.Cell().Background(rowBg).BorderBottom(0.8f).BorderColor(p.Line).Padding(6)
                            .Text(shown).FontSize(10.5f).SemiBold()
                            .FontColor(field.IsMasked && reveal ? p.Enji : p.Ink);
                    }
                });
            });
            page.AddFooter(ctx);
        });
    }

    private static void AddHintPage(IDocumentContainer container, PdfReportContext ctx,
        LecturerKitPdfRequest request, bool reveal)
    {
        // With no hint steps, neither half gets a hint page.
        if (request.HintSteps.Count == 0)
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            page.Content().Column(column =>
            {
                column.AddHeading(ctx, reveal ? "計算のなぜ　解説" : "計算のなぜ　ヒント",
                    reveal ? "各ステップの式・値と、やさしい解説" : "式や値はワークシート側では伏せています。まず自分で導いてみましょう");
                foreach (var step in request.HintSteps)
                {
                    // ShowEntire keeps a step's title, formula and explanation together, moving
                    // the block to a new page instead of splitting it.
                    column.Item().PaddingTop(12).ShowEntire().Column(block =>
                    {
                        block.Item().Text(step.No + "．" + step.Title).FontSize(11).SemiBold().FontColor(p.Navy);
                        // The formula is hidden on the worksheet, while the explanation text is
                        // printed in both halves.
                        if (reveal)
                        {
                            block.Item().PaddingTop(3).Background(p.Washi).Padding(6)
                                .Text(step.Formula).FontSize(9.6f).FontColor(p.Enji).SemiBold();
                        }

                        block.Item().PaddingTop(4).Text(step.Explanation).FontSize(9.5f).LineHeight(1.6f).FontColor(p.Ink);
                    });
                }
            });
            page.AddFooter(ctx);
        });
    }

    private static void AddQuizPage(IDocumentContainer container, PdfReportContext ctx,
        LecturerKitPdfRequest request, bool reveal)
    {
        // With no questions, neither half gets a quiz page.
        if (request.Quiz.Count == 0)
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            page.Content().Column(column =>
            {
                column.AddHeading(ctx, reveal ? "練習問題　解答" : "練習問題", $"{request.Quiz.Count}問　選択式");
                foreach (var q in request.Quiz)
                {
                    column.Item().PaddingTop(12).ShowEntire().Column(block =>
                    {
                        block.Item().Text("問" + q.No + "．" + q.Question).FontSize(10.6f).SemiBold().FontColor(p.Navy);
                        foreach (var choice in q.Choices)
                        {
                            // Every choice flagged correct is marked, so a question with several
                            // correct choices shows several marks.
                            var highlight = reveal && choice.IsCorrect;
                            block.Item().PaddingTop(2).PaddingLeft(10)
                                .Text(choice.Label + "　" + choice.Text + (highlight ? "　←正解" : ""))
                                .FontSize(9.8f).FontColor(highlight ? p.Enji : p.Ink);
                        }

                        // The explanation is withheld from students and appears only in the answer
                        // half.
                        if (reveal)
                        {
                            block.Item().PaddingTop(4).Text("解説　" + q.Explanation).FontSize(9).FontColor(p.SubInk).LineHeight(1.55f);
                        }
                    });
                }
            });
            page.AddFooter(ctx);
        });
    }

    /// <summary>
    /// Any value other than male or female is shown as unspecified.
    /// </summary>
    private static string GenderLabel(Gender gender) => gender switch
    {
        Gender.Male => "男性",
        Gender.Female => "女性",
        _ => "未指定"
    };
}
