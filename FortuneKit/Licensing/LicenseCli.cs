using System.Security.Cryptography;

namespace FortuneKit.Licensing;

/// <summary>
/// 発行元向けのコマンド: 鍵ペア作成（private.pem / public.pem）、要求コードへのトークン発行、端末を問わないトークンの一括発行。
/// </summary>
public static class LicenseCli
{
    public const string PrivateKeyFile = "private.pem";
    public const string PublicKeyFile = "public.pem";

    public static void GenerateKeys(string dir)
    {
        Directory.CreateDirectory(dir);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllText(Path.Combine(dir, PrivateKeyFile), key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(dir, PublicKeyFile), key.ExportSubjectPublicKeyInfoPem());
        Console.WriteLine("鍵ペアを作成しました: " + Path.GetFullPath(dir));
    }

    public static bool IssueToken(string? keyDir, string? requestPath, string reason, string? outputPath)
    {
        var privateKey = ReadPrivateKey(keyDir);
        if (privateKey is null || string.IsNullOrWhiteSpace(requestPath) || !File.Exists(requestPath))
        {
            Console.Error.WriteLine("--license-issue には --key <鍵フォルダ> と --request <要求コードのファイル> が必要です。");
            return false;
        }
        var service = new LicenseService();
        ManualActivationRequest request;
        try
        {
            request = service.ParseRequest(File.ReadAllText(requestPath));
        }
        catch (FormatException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return false;
        }
        var token = new LicenseToken(NewId("LIC"), request.Product, request.DeviceId, reason, DateTimeOffset.UtcNow);
        Write(outputPath, service.Sign(token, privateKey));
        return true;
    }

    public static bool GenerateBatch(string? keyDir, int count, string? outputDir, string prefix)
    {
        var privateKey = ReadPrivateKey(keyDir);
        if (privateKey is null || string.IsNullOrWhiteSpace(outputDir) || count <= 0)
        {
            Console.Error.WriteLine("--license-batch には --key <鍵フォルダ>、--out <出力フォルダ>、1 以上の --count が必要です。");
            return false;
        }
        Directory.CreateDirectory(outputDir);
        var service = new LicenseService();
        var issuedAt = DateTimeOffset.UtcNow;
        for (var i = 1; i <= count; i++)
        {
            var token = new LicenseToken(NewId(prefix), prefix, null, "batch", issuedAt);
            File.WriteAllText(Path.Combine(outputDir, $"{prefix}-{i:D4}.txt"), service.Sign(token, privateKey));
        }
        Console.WriteLine($"{count} 件のトークンを発行しました: " + Path.GetFullPath(outputDir));
        return true;
    }

    private static string? ReadPrivateKey(string? keyDir)
    {
        var path = string.IsNullOrWhiteSpace(keyDir) ? null : Path.Combine(keyDir, PrivateKeyFile);
        return path is not null && File.Exists(path) ? File.ReadAllText(path) : null;
    }

    private static string NewId(string prefix) => prefix + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6));

    private static void Write(string? outputPath, string text)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            Console.WriteLine(text);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        File.WriteAllText(outputPath, text);
    }
}
