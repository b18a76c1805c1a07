/*
 * These are const counts, so callers copy them at compile time and any change needs a rebuild.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>家族マトリクスに載せる人数の下限・上限。</summary>
public static class FamilyMatrixLimits
{
    public const int MinMembers = 3;
    public const int MaxMembers = 6;
}
