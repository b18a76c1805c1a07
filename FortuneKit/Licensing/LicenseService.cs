using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FortuneKit.Licensing;

/// <summary>
/// 要求コードは "FSREQ1-" + JSON の Base64URL、トークンは "FSLIC1." + JSON の Base64URL + "." + ECDSA P-256 (SHA-256) 署名の Base64URL。
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private const string RequestPrefix = "FSREQ1-";
    private const string TokenPrefix = "FSLIC1.";

    public string CurrentDeviceInfo => Environment.MachineName + "|" + Environment.UserName;

    public string DeviceIdOf(string deviceInfo) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceInfo ?? ""))).Substring(0, 16);

    public ManualActivationRequest CreateRequest(string product, string deviceInfo)
    {
        var deviceId = DeviceIdOf(deviceInfo);
        var createdAt = DateTimeOffset.UtcNow;
        var json = JsonSerializer.SerializeToUtf8Bytes(new RequestBody(product, deviceId, createdAt));
        return new ManualActivationRequest(product, deviceId, createdAt, RequestPrefix + Base64Url(json));
    }

    public ManualActivationRequest ParseRequest(string requestCode)
    {
        var code = (requestCode ?? "").Trim();
        RequestBody? body = null;
        try
        {
            if (code.StartsWith(RequestPrefix, StringComparison.Ordinal))
            {
                body = JsonSerializer.Deserialize<RequestBody>(FromBase64Url(code[RequestPrefix.Length..]));
            }
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
        }
        if (body is null || string.IsNullOrWhiteSpace(body.Product) || string.IsNullOrWhiteSpace(body.DeviceId))
        {
            throw new FormatException("要求コードの形式が正しくありません。");
        }
        return new ManualActivationRequest(body.Product, body.DeviceId, body.CreatedAt, code);
    }

    public string Sign(LicenseToken token, string privateKeyPem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        var payload = JsonSerializer.SerializeToUtf8Bytes(token);
        return TokenPrefix + Base64Url(payload) + "." + Base64Url(key.SignData(payload, HashAlgorithmName.SHA256));
    }

    public LicenseToken? Verify(string code, string publicKeyPem, out string reason)
    {
        code = (code ?? "").Trim();
        if (code.Length == 0)
        {
            reason = "認証コードが入力されていません。";
            return null;
        }
        var parts = code.StartsWith(TokenPrefix, StringComparison.Ordinal) ? code[TokenPrefix.Length..].Split('.') : [];
        byte[] payload, signature;
        try
        {
            if (parts.Length != 2)
            {
                throw new FormatException();
            }
            payload = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
        }
        catch (FormatException)
        {
            reason = "認証コードの形式が正しくありません。";
            return null;
        }

        using (var key = ECDsa.Create())
        {
            try
            {
                key.ImportFromPem(publicKeyPem);
            }
            catch (Exception ex) when (ex is ArgumentException or CryptographicException)
            {
                reason = "検証用の公開鍵を読み込めません。";
                return null;
            }
            if (key.KeySize != 256 || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            {
                reason = "署名を検証できません（この製品の発行元が発行した認証コードではないか、内容が改変されています）。";
                return null;
            }
        }

        LicenseToken? token;
        try
        {
            token = JsonSerializer.Deserialize<LicenseToken>(payload);
        }
        catch (JsonException)
        {
            token = null;
        }
        if (token is null || string.IsNullOrWhiteSpace(token.Id))
        {
            reason = "認証コードの内容が読み取れません。";
            return null;
        }
        reason = "";
        return token;
    }

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    private sealed record RequestBody(string Product, string DeviceId, DateTimeOffset CreatedAt);
}
