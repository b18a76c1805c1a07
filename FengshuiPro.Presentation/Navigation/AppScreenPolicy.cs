/*
 * Which screens this edition opens: the premium workspaces only in the premium build.
 */
namespace FengshuiPro.Presentation.Navigation;

public static class AppScreenPolicy
{
    public static bool IsAllowed(AppScreen screen) => AppEdition.IsPremium
        || screen is not (AppScreen.ReportStudio or AppScreen.LibraryViewer or AppScreen.LiveCockpit
            or AppScreen.MailReadingPack or AppScreen.PresentationMode);
}
