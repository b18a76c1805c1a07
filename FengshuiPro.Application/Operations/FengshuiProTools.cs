namespace FengshuiPro.Application.Operations;

/// <summary>
/// 有料版限定機能の表示文言。
/// </summary>
public static class FengshuiProTools
{
    /// <summary>
    /// プロプレミアム版限定の機能をユーザーへ案内するときの文案。
    /// </summary>
    public static string PremiumOnlyMessage(string toolName)
        => $"{toolName}はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
}
