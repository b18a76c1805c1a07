/*
 * Names each screen of the app by a logical identifier. The members carry no data, and their order
 * sets the underlying integers, starting at zero with FirstRunDiagnostics.
 */
namespace FengshuiPro.Presentation.Navigation;

/// <summary>
/// アプリ内画面の論理 ID。
/// </summary>
public enum AppScreen
{
    FirstRunDiagnostics,
    ManualActivation,
    Dashboard,
    CustomerManagement,
    IntakeExecution,
    ChartWorkbench,
    ChartDetails,
    FortuneCycles,
    RuleSetComparison,
    Compatibility,
    ReadingTextEditor,
    PdfReport,
    RuleSetSettings,
    MasterDataManagement,
    Practice,
    AiAssistant,
    SocialPost,
    Settings,
    ReportStudio,
    LibraryViewer,
    LiveCockpit,
    MailReadingPack,
    PresentationMode,
    LicenseAcquisition,
    Diagnostics = FirstRunDiagnostics, License = ManualActivation, Customers = CustomerManagement, CustomerIntake = IntakeExecution,
    MeibanWorkbench = ChartWorkbench, PalaceDetails = ChartDetails, ReadingEditor = ReadingTextEditor, Pdf = PdfReport,
    MasterData = MasterDataManagement, ReadingLibrary = LibraryViewer,
}
