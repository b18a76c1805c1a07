/*
 * Holds the licensing ECDSA P-256 public key as PEM text, and HasRealPublicKey reports whether
 * that text lacks a marker string.
 */
namespace FengshuiPro.Application.Licensing;

public static class FengshuiLicensing
{
    /// <summary>
    /// 鍵ペアの公開鍵。ECDSA P-256。
    /// </summary>
    public const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEcKP9x0JQ389Uz+1noi2RJyPA1P30
        D/s/ejWxCM4LWuy/1WL4saQGZToDg5GX0nLam/q55HouHac/zdTAjPlvIQ==
        -----END PUBLIC KEY-----

        """;

    /// <summary>
    /// Ordinal, case-sensitive substring test on the PEM text.
    /// </summary>
    public static bool HasRealPublicKey => !PublicKeyPem.Contains("PLACEHOLDER_PUBLIC_KEY",
        StringComparison.Ordinal);
}
