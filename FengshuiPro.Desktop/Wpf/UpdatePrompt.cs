/*
 * Stand-in for the maker's update service: no update server can be reached from this program,
 * so the background check finds no newer version and never prompts.
 */
using System.Windows;

namespace FortuneKit.Wpf;

public static class UpdatePrompt
{
    /// <summary>更新確認。更新サーバーが無いため、新しい版は見つからず何も表示しない。</summary>
    public static void StartBackgroundCheck(Window owner, string productId, bool silent)
    {
    }
}
