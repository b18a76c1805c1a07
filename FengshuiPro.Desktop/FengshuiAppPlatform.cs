/*
 * The program's data folder and the files in it. The folder is the user's local application data
 * unless FENGSHUI_PRO_DATA_DIR names another (QA runs use an isolated folder). The local AI server
 * is llama-server in its "llama" subfolder unless FENGSHUI_PRO_LLAMA_SERVER names another program
 * (e.g. the stand-in's llama-server.dll); models (.gguf) go in "models".
 */
using System.IO;
using FortuneKit.Data.Sqlite;
using FortuneKit.LocalAi;
using FortuneKit.Security;

namespace FengshuiPro.Desktop;

public static class FengshuiAppPlatform
{
    private static string DataDirectory
    {
        get
        {
            var overridden = Environment.GetEnvironmentVariable("FENGSHUI_PRO_DATA_DIR");
            var dir = string.IsNullOrWhiteSpace(overridden)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FengshuiPro")
                : overridden;
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string LicenseTokenPath => Path.Combine(DataDirectory, "license.token");

    public static string ReportLayoutPath => Path.Combine(DataDirectory, "report-layout.json");

    public static string CockpitNotesPath => Path.Combine(DataDirectory, "cockpit-notes.json");

    public static string MailTemplatesPath => Path.Combine(DataDirectory, "mail-templates.json");

    public static string PractitionerProfilePath => Path.Combine(DataDirectory, "practitioner-profile.json");

    public static string AppStatePath => Path.Combine(DataDirectory, "app-state.json");

    public static LocalAiSettings LocalAi => new(
        Environment.GetEnvironmentVariable("FENGSHUI_PRO_LLAMA_SERVER") is { Length: > 0 } server
            ? server
            : Path.Combine(DataDirectory, "llama", OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server"),
        Path.Combine(DataDirectory, "models"));

    public static BackupFormat BackupFormat { get; } = new("FSPBAK", "FengshuiPro-Backup-v1");

    public static SqliteDataOptions CreateDataOptions() => new(Path.Combine(DataDirectory, "fengshui-pro.db"));
}
