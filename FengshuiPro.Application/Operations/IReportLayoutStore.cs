/*
 * Loads and saves report layout settings as one whole object.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>
/// レポートのレイアウト設定の保存契約。
/// </summary>
public interface IReportLayoutStore
{
    ReportLayoutSettings Load();

    void Save(ReportLayoutSettings settings);
}
