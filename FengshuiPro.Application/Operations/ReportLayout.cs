/*
 * Saves the report layout (which chapters are switched on, plus one custom chapter) as indented
 * JSON at a fixed path, and loads it back on request.
 */
using System.Text.Json;

namespace FengshuiPro.Application.Operations;

public sealed record ReportChapterSetting(string Key, bool Enabled);

public sealed record ReportLayoutSettings(
    IReadOnlyList<ReportChapterSetting> StandardChapters,
    IReadOnlyList<ReportChapterSetting> LifetimeChapters,
    string CustomChapterTitle,
    string CustomChapterBody);

/// <summary>
/// 出力する章とオリジナル章の設定を保存。
/// </summary>
public sealed class JsonReportLayoutStore : IReportLayoutStore
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _path;

    public JsonReportLayoutStore(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Every exception is swallowed, so null means the file is absent, unreadable or unparsable.
    /// </summary>
    public ReportLayoutSettings? Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            return JsonSerializer.Deserialize<ReportLayoutSettings>(File.ReadAllText(_path), Options);
        }
        catch
        {
            return null;
        }
    }

    public void Save(ReportLayoutSettings settings)
    {
        // The parent folder is created before writing so that the first save succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Options));
    }
}
