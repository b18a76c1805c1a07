namespace FortuneKit.Diagnostics;

public enum DiagnosticLevel
{
    Ok,
    Warning,
    Error,
}

/// <summary>診断項目ひとつ。Line は画面に並べる一行。</summary>
public sealed record DiagnosticCheck(string Name, DiagnosticLevel Level, string Detail)
{
    public bool Passed => Level != DiagnosticLevel.Error;

    public string Line => $"[{(Level == DiagnosticLevel.Ok ? "OK" : Level == DiagnosticLevel.Warning ? "注意" : "NG")}] {Name}: {Detail}";
}

public sealed record DiagnosticsReport(IReadOnlyList<DiagnosticCheck> Checks)
{
    public bool AllPassed => Checks.All(c => c.Passed);

    public IReadOnlyList<string> Lines => Checks.Select(c => c.Line).ToList();
}

public interface IDiagnosticsService
{
    DiagnosticsReport Run();
}

/// <summary>OS・ランタイム・64bit・メモリ・データフォルダの書き込み・空き容量・暦を調べます。</summary>
public sealed class DiagnosticsService : IDiagnosticsService
{
    private const long Gigabyte = 1024L * 1024 * 1024;
    private readonly IEnvironmentProbe _probe;

    public DiagnosticsService(IEnvironmentProbe probe) => _probe = probe;

    public DiagnosticsReport Run()
    {
        var checks = new List<DiagnosticCheck>
        {
            new("OS", DiagnosticLevel.Ok, _probe.OsDescription),
            new("ランタイム", DiagnosticLevel.Ok, _probe.RuntimeDescription),
            new("64bit", _probe.Is64BitProcess ? DiagnosticLevel.Ok : DiagnosticLevel.Warning,
                _probe.Is64BitProcess ? "64bit で動作しています" : "32bit で動作しています（軽量AIは使えません）"),
            new("メモリ", _probe.TotalMemoryBytes >= 4 * Gigabyte ? DiagnosticLevel.Ok : DiagnosticLevel.Warning,
                $"{_probe.TotalMemoryBytes / (double)Gigabyte:0.0} GB"),
        };
        var writable = _probe.CanWriteDataDirectory(out var detail);
        checks.Add(new("データフォルダ", writable ? DiagnosticLevel.Ok : DiagnosticLevel.Error, writable ? detail + " に書き込めます" : detail));
        var free = _probe.FreeDiskBytes;
        checks.Add(new("空き容量", free is null ? DiagnosticLevel.Warning : free >= Gigabyte ? DiagnosticLevel.Ok : DiagnosticLevel.Warning,
            free is null ? "確認できません" : $"{free.Value / (double)Gigabyte:0.0} GB"));
        var gregorian = _probe.CalendarName == nameof(System.Globalization.GregorianCalendar);
        checks.Add(new("暦", gregorian ? DiagnosticLevel.Ok : DiagnosticLevel.Warning, gregorian ? "西暦（グレゴリオ暦）" : _probe.CalendarName));
        return new DiagnosticsReport(checks);
    }
}

/// <summary>初回起動の自動診断。</summary>
public sealed class RunFirstDiagnosticsUseCase
{
    private readonly IDiagnosticsService _diagnostics;

    public RunFirstDiagnosticsUseCase(IDiagnosticsService diagnostics) => _diagnostics = diagnostics;

    public DiagnosticsReport Execute() => _diagnostics.Run();
}
