namespace FengshuiPro.Application.Operations;

/// <summary>
/// SNS 投稿カード画像の出力契約。
/// </summary>
public interface ISnsCardImageExporter
{
    /// <summary>単一のカード画像を出力する。</summary>
    SnsCardExportResult Export(SnsCardExportRequest request);

    /// <summary>1週間分を一括出力する。</summary>
    IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request);
}
