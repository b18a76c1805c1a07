/*
 * Holds the request and result records for a practitioner's text report export, plus fixed section
 * text and the summary groups kept in that report; nothing here writes files.
 */
using FortuneKit.Application.Operations;

namespace FengshuiPro.Application.Operations;

/// <summary>テキストドラフト帳票の出力要求。</summary>
public sealed record TextReportExportRequest(string CustomerName, string Theme, string RuleSetName, string ReadingText,
    IReadOnlyList<ReadingLineDto> SummaryLines, string OutputDirectory, TextReportFormat Format,
    PractitionerProfile? Profile = null);

/// <summary>テキストドラフト帳票の出力結果。</summary>
public sealed record TextReportExportResult(string OutputPath, long BytesWritten, DateTimeOffset CreatedAt, string Message);

/// <summary>テキストドラフト帳票（コードビハインド非依存・純ロジック）に持たせるセクション定義。</summary>
public static class TextReportSections
{
    /// <summary>
    /// The heading and body form a fixed placeholder block for the practitioner to replace with
    /// their own message before delivery.
    /// </summary>
    public const string MessagePlaceholderHeading = "■鑑定士からのメッセージ";
    public const string MessagePlaceholderBody = "（ここに鑑定士ご自身の言葉で編集・加筆してご納品ください）";

    /// <summary>サマリー一覧のうち、テキスト帳票に載せる2グループ（本命卦・八宅）。</summary>
    public static readonly IReadOnlyList<string> RelevantSummaryGroups = ["本命卦", "八宅"];
}
