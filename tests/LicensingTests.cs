/*
 * Tests the licensing flow with keys made in each test's temporary folder. LicenseCli generates a
 * key pair and signs a token from a request code; LicenseManager then verifies tokens against
 * whichever public key it is given and saves a token at TokenPath only when activation succeeds.
 * Tokens signed by the generated key are checked both with that key and with the program's
 * embedded key, where they fail. Further tests cover malformed codes, batch issuing, request
 * parsing, first-run diagnostics and the startup route.
 */
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;

namespace FengshuiPro.Tests;

public sealed class LicensingTests : IDisposable
{
    // App.xaml.cs に内蔵の公開鍵
    private const string EmbeddedPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEcKP9x0JQ389Uz+1noi2RJyPA1P30\nD/s/ejWxCM4LWuy/1WL4saQGZToDg5GX0nLam/q55HouHac/zdTAjPlvIQ==\n-----END PUBLIC KEY-----\n";
    private readonly string _dir = Directory.CreateTempSubdirectory("fsp-lic-").FullName;
    private readonly LicenseService _service = new();

    public void Dispose() => Directory.Delete(_dir, true);

    private string KeyDir => Path.Combine(_dir, "keys");

    private string PublicPem => File.ReadAllText(Path.Combine(KeyDir, LicenseCli.PublicKeyFile));

    private string TokenPath => Path.Combine(_dir, "license.token");

    /// <summary>
    /// Every manager uses the same token path, so a token saved through one manager is read by the
    /// others.
    /// </summary>
    private LicenseManager Manager(string pem) => new(_service, pem, TokenPath);

    /// <summary>
    /// Keys are generated on first use in each instance; the request code is built for the given
    /// device info and then signed by the CLI.
    /// </summary>
    private string Issue(string deviceInfo)
    {
        if (!Directory.Exists(KeyDir))
        {
            LicenseCli.GenerateKeys(KeyDir);
        }
        var requestPath = Path.Combine(_dir, "request.txt");
        File.WriteAllText(requestPath, new CreateManualActivationRequestUseCase(Manager(EmbeddedPem)).Execute("PRO-LICENSE", deviceInfo).RequestCode);
        var outPath = Path.Combine(_dir, "token.txt");
        Assert.True(LicenseCli.IssueToken(KeyDir, requestPath, "purchase", outPath));
        return File.ReadAllText(outPath);
    }

    [Fact]
    public void IssuedToken_IsAcceptedByItsOwnKey_AndRefusedByTheProgramsKey()
    {
        var code = Issue(_service.CurrentDeviceInfo);

        var refused = new ActivateLicenseUseCase(Manager(EmbeddedPem)).Execute(code);
        Assert.False(refused.IsActivated);
        // A refusal gives a reason that mentions the signature and writes no token file, so the
        // status stays trial.
        Assert.Contains("署名", refused.Detail);
        Assert.False(File.Exists(TokenPath));
        Assert.True(new GetLicenseStatusUseCase(Manager(EmbeddedPem)).Execute().IsTrial);

        var ownKey = Manager(PublicPem);
        Assert.True(new ActivateLicenseUseCase(ownKey).Execute(code).IsActivated);
        // A successful activation stores the code exactly as given.
        Assert.Equal(code, File.ReadAllText(TokenPath));
        Assert.True(new GetLicenseStatusUseCase(ownKey).Execute().IsActivated);
        // 保存済みトークンも内蔵鍵では通らず、ロックになる
        Assert.True(new GetLicenseStatusUseCase(Manager(EmbeddedPem)).Execute().IsLocked);
    }

    [Fact]
    public void DamagedEmptyOrOtherDeviceCodes_AreRefused()
    {
        var code = Issue("OTHER-PC|someone");
        var manager = Manager(PublicPem);
        // Changes one character at index 10 so the token no longer matches its signature.
        var damaged = code[..10] + (code[10] == 'A' ? 'B' : 'A') + code[11..];
        // Empty, blank, malformed, damaged and valid-but-other-device codes must all be refused
        // with a non-empty reason; the valid code was issued for "OTHER-PC", not this machine.
        foreach (var bad in new[] { "", "   ", "FSLIC1.abc", damaged, code })
        {
            var status = new ActivateLicenseUseCase(manager).Execute(bad);
            Assert.False(status.IsActivated);
            Assert.False(string.IsNullOrWhiteSpace(status.Detail));
        }
        Assert.False(File.Exists(TokenPath));
        File.WriteAllText(TokenPath, damaged);
        // A damaged token found on disk locks the license rather than falling back to trial.
        Assert.True(manager.GetStatus().IsLocked);
    }

    [Fact]
    public void Batch_WritesCountDistinctValidTokensWithPrefix()
    {
        LicenseCli.GenerateKeys(KeyDir);
        var outDir = Path.Combine(_dir, "batch");
        Assert.True(LicenseCli.GenerateBatch(KeyDir, 5, outDir, "FSP"));
        var files = Directory.GetFiles(outDir);
        Assert.Equal(5, files.Length);
        Assert.All(files, f => Assert.StartsWith("FSP-", Path.GetFileName(f)));
        var tokens = files.Select(File.ReadAllText).ToList();
        Assert.Equal(5, tokens.Distinct().Count());
        // Each batch token must verify with the generated key and carry the prefix in its id; the
        // five tokens must all differ, and each file name starts with the prefix.
        Assert.All(tokens, t => Assert.StartsWith("FSP-", _service.Verify(t, PublicPem, out _)!.Id));
    }

    [Fact]
    public void RequestCode_CarriesProductAndDevice()
    {
        var request = new CreateManualActivationRequestUseCase(Manager(EmbeddedPem)).Execute("PRO-LICENSE", "PC1|taro");
        var parsed = _service.ParseRequest(request.RequestCode);
        Assert.Equal("PRO-LICENSE", parsed.Product);
        // The device id is derived from the device info, so a different PC name gives a different
        // id; a code that cannot be parsed throws FormatException.
        Assert.Equal(_service.DeviceIdOf("PC1|taro"), parsed.DeviceId);
        Assert.NotEqual(parsed.DeviceId, _service.DeviceIdOf("PC2|taro"));
        Assert.Throws<FormatException>(() => _service.ParseRequest("FSREQ1-???"));
    }

    [Fact]
    public void FirstDiagnostics_ListsItsChecks()
    {
        var report = new RunFirstDiagnosticsUseCase(new DiagnosticsService(new SystemEnvironmentProbe("FengshuiPro", Path.Combine(_dir, "data")))).Execute();
        // Seven checks in this order, each with one report line; the data-folder check must pass
        // for the temporary folder.
        Assert.Equal(["OS", "ランタイム", "64bit", "メモリ", "データフォルダ", "空き容量", "暦"], report.Checks.Select(c => c.Name));
        Assert.Equal(DiagnosticLevel.Ok, report.Checks.Single(c => c.Name == "データフォルダ").Level);
        Assert.Equal(report.Checks.Count, report.Lines.Count);
    }

    [Fact]
    public void StartupRoute_FirstRunThenActivationThenDashboard()
    {
        var statePath = Path.Combine(_dir, "state.json");
        LicenseCli.GenerateKeys(KeyDir);
        var manager = Manager(PublicPem);
        Assert.Equal(StartupRoute.FirstRunDiagnostics, new GetStartupRouteUseCase(new JsonAppStateStore(statePath), manager).Execute());
        // Only the state file changes between the first and second calls, so the first call must
        // record that first-run diagnostics were shown; without activation the route is then
        // Activation, and after it Dashboard.
        Assert.Equal(StartupRoute.Activation, new GetStartupRouteUseCase(new JsonAppStateStore(statePath), manager).Execute());
        Assert.True(manager.Activate(Issue(_service.CurrentDeviceInfo)).IsActivated);
        Assert.Equal(StartupRoute.Dashboard, new GetStartupRouteUseCase(new JsonAppStateStore(statePath), manager).Execute());
    }
}
