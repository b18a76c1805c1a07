namespace FortuneKit.Licensing;

/// <summary>
/// 内蔵の公開鍵PEMで署名トークンを検証し、受理したトークンを tokenPath に保存します。
/// トークンが無ければ体験版、保存済みトークンが検証に通らなければロックです。
/// </summary>
public sealed class LicenseManager : ILicenseManager
{
    private readonly ILicenseService _service;
    private readonly string _publicKeyPem;
    private readonly string _tokenPath;

    public LicenseManager(ILicenseService service, string publicKeyPem, string tokenPath)
    {
        _service = service;
        _publicKeyPem = publicKeyPem;
        _tokenPath = tokenPath;
    }

    public LicenseStatus GetStatus()
    {
        if (!File.Exists(_tokenPath))
        {
            return new LicenseStatus(LicenseState.Trial, "ライセンス未認証のため体験版として動作しています。");
        }
        string code;
        try
        {
            code = File.ReadAllText(_tokenPath);
        }
        catch (IOException ex)
        {
            return new LicenseStatus(LicenseState.Locked, "保存済みライセンスを読み込めません: " + ex.Message);
        }
        var status = Check(code);
        return status.IsActivated ? status : status with { State = LicenseState.Locked, Detail = "保存済みライセンスが無効です: " + status.Detail };
    }

    public LicenseStatus Activate(string code)
    {
        var status = Check(code);
        if (!status.IsActivated)
        {
            return status with { State = GetStatus().IsLocked ? LicenseState.Locked : LicenseState.Trial };
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_tokenPath))!);
        File.WriteAllText(_tokenPath, code.Trim());
        return status;
    }

    public string CurrentDeviceInfo => _service.CurrentDeviceInfo;

    public ManualActivationRequest CreateRequest(string product, string deviceInfo) => _service.CreateRequest(product, deviceInfo);

    private LicenseStatus Check(string code)
    {
        var token = _service.Verify(code, _publicKeyPem, out var reason);
        if (token is null)
        {
            return new LicenseStatus(LicenseState.Trial, reason);
        }
        if (token.DeviceId is not null && token.DeviceId != _service.DeviceIdOf(_service.CurrentDeviceInfo))
        {
            return new LicenseStatus(LicenseState.Trial, "この端末向けに発行された認証コードではありません。", token.Id);
        }
        return new LicenseStatus(LicenseState.Activated, $"ライセンス {token.Id}（{token.Product}・{token.Reason}）で認証済みです。", token.Id);
    }
}
