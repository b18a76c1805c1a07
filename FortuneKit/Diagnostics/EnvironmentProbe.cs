using System.Globalization;
using System.Runtime.InteropServices;

namespace FortuneKit.Diagnostics;

/// <summary>初回診断が調べる実行環境。</summary>
public interface IEnvironmentProbe
{
    string OsDescription { get; }

    string RuntimeDescription { get; }

    bool Is64BitProcess { get; }

    long TotalMemoryBytes { get; }

    string DataDirectory { get; }

    /// <summary>データフォルダに書き込めるか（試しに書いて消します）。</summary>
    bool CanWriteDataDirectory(out string detail);

    long? FreeDiskBytes { get; }

    string CalendarName { get; }
}

/// <summary>この PC の実環境を調べます。データフォルダは既定でローカルアプリデータ配下の appName。</summary>
public sealed class SystemEnvironmentProbe : IEnvironmentProbe
{
    public SystemEnvironmentProbe(string appName, string? dataDirectory = null)
    {
        DataDirectory = dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
    }

    public string OsDescription => RuntimeInformation.OSDescription;

    public string RuntimeDescription => RuntimeInformation.FrameworkDescription;

    public bool Is64BitProcess => Environment.Is64BitProcess;

    public long TotalMemoryBytes => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    public string DataDirectory { get; }

    public bool CanWriteDataDirectory(out string detail)
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            var probe = Path.Combine(DataDirectory, ".write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            detail = DataDirectory;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            detail = DataDirectory + ": " + ex.Message;
            return false;
        }
    }

    public long? FreeDiskBytes
    {
        get
        {
            try
            {
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(DataDirectory))!).AvailableFreeSpace;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    public string CalendarName => CultureInfo.CurrentCulture.DateTimeFormat.Calendar.GetType().Name;
}
