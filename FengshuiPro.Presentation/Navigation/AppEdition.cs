/*
 * The edition this build was made as. It is fixed when compiling (the premium build defines
 * FENGSHUI_PREMIUM); no setting at run time changes it.
 */
namespace FengshuiPro.Presentation.Navigation;

public static class AppEdition
{
#if FENGSHUI_PREMIUM
    public const FortuneEditionKind Kind = FortuneEditionKind.Premium;
#else
    public const FortuneEditionKind Kind = FortuneEditionKind.Pro;
#endif

    public static bool IsPremium => Kind == FortuneEditionKind.Premium;

    public static string ProductDisplayName => IsPremium ? "風水プロプレミアム鑑定ソフト" : "風水プロ鑑定ソフト";
}
