namespace FortuneKit.Licensing;

/// <summary>ライセンスの状態。体験版は未認証、ロックは保存済みトークンが無効なとき。</summary>
public enum LicenseState
{
    Trial,
    Activated,
    Locked,
}

/// <summary>ライセンス状態と、その理由・詳細。</summary>
public sealed record LicenseStatus(LicenseState State, string Detail, string? LicenseId = null)
{
    public bool IsActivated => State == LicenseState.Activated;

    public bool IsTrial => State == LicenseState.Trial;

    public bool IsLocked => State == LicenseState.Locked;

    public string Label => State switch
    {
        LicenseState.Activated => "認証済み",
        LicenseState.Locked => "ロック中（再認証が必要）",
        _ => "体験版（未認証）",
    };
}

/// <summary>手動認証（オフライン認証）の要求。RequestCode を発行元へ送ります。</summary>
public sealed record ManualActivationRequest(string Product, string DeviceId, DateTimeOffset CreatedAt, string RequestCode);

/// <summary>署名済みライセンストークンの中身。DeviceId が null のものは端末を問わない（一括発行）。</summary>
public sealed record LicenseToken(string Id, string Product, string? DeviceId, string Reason, DateTimeOffset IssuedAt);
