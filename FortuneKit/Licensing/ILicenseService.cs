namespace FortuneKit.Licensing;

/// <summary>要求コードとライセンストークンの書式・署名・検証。</summary>
public interface ILicenseService
{
    string CurrentDeviceInfo { get; }

    string DeviceIdOf(string deviceInfo);

    ManualActivationRequest CreateRequest(string product, string deviceInfo);

    ManualActivationRequest ParseRequest(string requestCode);

    string Sign(LicenseToken token, string privateKeyPem);

    /// <summary>トークンを公開鍵で検証します。失敗時は null と理由を返します。</summary>
    LicenseToken? Verify(string code, string publicKeyPem, out string reason);
}

/// <summary>この端末のライセンス（認証・状態・保存）。</summary>
public interface ILicenseManager
{
    LicenseStatus GetStatus();

    LicenseStatus Activate(string code);

    /// <summary>認証コードの照合に使う、この端末の情報。</summary>
    string CurrentDeviceInfo { get; }

    ManualActivationRequest CreateRequest(string product, string deviceInfo);
}
