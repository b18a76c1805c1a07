namespace FortuneKit.Licensing;

/// <summary>手動認証の要求コードを作ります（製品名と端末IDを含む）。</summary>
public sealed class CreateManualActivationRequestUseCase
{
    private readonly ILicenseManager _manager;

    public CreateManualActivationRequestUseCase(ILicenseManager manager) => _manager = manager;

    /// <summary>この端末の情報（認証コードの照合と同じもの）。</summary>
    public string CurrentDeviceInfo => _manager.CurrentDeviceInfo;

    public ManualActivationRequest Execute(string product, string deviceInfo) => _manager.CreateRequest(product, deviceInfo);
}

/// <summary>認証コードを検証し、受理すれば保存します。</summary>
public sealed class ActivateLicenseUseCase
{
    private readonly ILicenseManager _manager;

    public ActivateLicenseUseCase(ILicenseManager manager) => _manager = manager;

    public LicenseStatus Execute(string code) => _manager.Activate(code);
}

/// <summary>現在のライセンス状態（認証済み・体験版・ロック）。</summary>
public sealed class GetLicenseStatusUseCase
{
    private readonly ILicenseManager _manager;

    public GetLicenseStatusUseCase(ILicenseManager manager) => _manager = manager;

    public LicenseStatus Execute() => _manager.GetStatus();
}
