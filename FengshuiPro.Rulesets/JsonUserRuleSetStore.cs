/*
 * Persists the user's CalculationProfile as indented JSON in a file, by default in a folder under
 * local app data. Save and Load both overwrite the id and display name with the constants below,
 * so whatever the file holds for those two fields never reaches callers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Rulesets;

/// <summary>IUserRuleSetStore の実装。既定では LocalApplicationData\FengshuiPro\user-ruleset.json（indent付きjson）に CalculationProfile を保存する。
/// RuleSetId は常に "FENGSHUI_USER_DEFINED"・DisplayName は "ユーザー定義" に正規化する。</summary>
public sealed class JsonUserRuleSetStore : IUserRuleSetStore
{
    public const string RuleSetId = "FENGSHUI_USER_DEFINED";
    public const string DisplayName = "ユーザー定義";

    private readonly string _path;
    public JsonUserRuleSetStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FengshuiPro", "user-ruleset.json");
    }

    public CalculationProfile? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var loaded = JsonSerializer.Deserialize<CalculationProfile>(File.ReadAllText(_path), Options);
            // A missing file yields null, and so does a JSON literal null. Any read or parse
            // exception is swallowed, so callers fall back to their defaults.
            return loaded is null ? null : loaded with { RuleSetId = RuleSetId, DisplayName = DisplayName };
        }
        catch { return null; }
    }

    public void Save(CalculationProfile profile)
    {
        var normalized = profile with { RuleSetId = RuleSetId, DisplayName = DisplayName };
        // Creates the folder if it does not exist. Unlike in Load, write errors here propagate to
        // the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(normalized, Options));
    }

    // Enum は列挙名文字列（"TiGua"等）で可読に出力する。
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
