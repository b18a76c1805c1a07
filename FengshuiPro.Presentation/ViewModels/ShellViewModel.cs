/*
 * Backs the main window: it holds the intake fields, the current chart and the display state of
 * every screen, and turns user commands into calls on the reading, customer, appointment, rule-set
 * and PDF use cases. Almost every intake edit runs RecomputeChart, which builds a ReadingRequest
 * from the intake, computes a chart and assigns LastChart. That setter then refreshes the
 * presenter, the annual and monthly fortune rows, the library, the lifetime curve, the live
 * cockpit and the office screens. The constructor has to load rule sets, customers and the first
 * chart before it routes to the start screen. Premium-only screens, themes and report lines are
 * all gated on AppEdition.IsPremium.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FengshuiPro.Application.Operations;
using FengshuiPro.Application.Readings;
using FengshuiPro.Application.RuleSets;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FengshuiPro.Presentation.Models;
using FengshuiPro.Presentation.Navigation;
using FengshuiPro.Rulesets;
using FengshuiPro.Text;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Domain;
using FortuneKit.Licensing;
using FortuneKit.Presentation.Models;
using FortuneKit.Presentation.Services;
using FortuneKit.Presentation.ViewModels;

namespace FengshuiPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>体験版で登録できる顧客の件数上限（ライセンス認証で解除）。</summary>
    public const int TrialCustomerLimit = 5;

    /// <summary>
    /// Computes charts, lists rule sets and produces PDFs. The engine is also handed to the live
    /// cockpit and presentation view models built in the constructor.
    /// </summary>
    private readonly ExecuteReadingUseCase _executeReading;
    private readonly GetRuleSetsUseCase _getRuleSets;
    private readonly IFengshuiCalculationEngine _engine;
    private readonly IRuleSetCatalog _ruleSetCatalog;
    /// <summary>
    /// Holds the single user-defined calculation profile. LoadUserRuleSet reads it at startup and
    /// SaveUserRuleSet writes it.
    /// </summary>
    private readonly Rulesets.IUserRuleSetStore _userRuleSetStore;
    private readonly ExportPdfReportUseCase _exportPdf;
    private readonly IReadingReportPreviewer _previewer;
    /// <summary>
    /// Writes the narrative for the two-person report and is used only when compatibility export
    /// content is built.
    /// </summary>
    private readonly ICompatibilityReadingTextGenerator _compatibilityTextGenerator;
    private readonly DeleteCustomerUseCase _deleteCustomer;
    /// <summary>
    /// Asks the user a yes/no question. DeleteSelectedCustomer proceeds only on a true answer, and
    /// the same instance is passed to the live cockpit.
    /// </summary>
    private readonly IConfirmationDialog _confirmationDialog;

    /// <summary>
    /// Customer-side use cases. LoadCustomers initialises the store before the first search, and a
    /// reading session is appended after each explicit reading.
    /// </summary>
    private readonly PolishReadingTextUseCase _polishText;
    private readonly InitializeCustomerStoreUseCase _initializeCustomerStore;
    private readonly SearchCustomersUseCase _searchCustomers;
    private readonly CreateCustomerUseCase _createCustomer;
    private readonly CreateReadingSessionUseCase _createReadingSession;
    private readonly ListReadingSessionsUseCase _listReadingSessions;

    /// <summary>
    /// Appointment and revenue use cases. LoadPractice initialises the store before listing, and
    /// RefreshRevenue rereads the summary and the monthly rows after every new appointment.
    /// </summary>
    private readonly InitializePracticeStoreUseCase _initializePractice;
    private readonly CreateAppointmentUseCase _createAppointment;
    private readonly ListAppointmentsUseCase _listAppointments;
    private readonly GetRevenueSummaryUseCase _getRevenue;
    private readonly GetMonthlyRevenueUseCase _getMonthlyRevenue;

    /// <summary>
    /// Backing fields for LastChart and LastCompatibility. Assign through the properties so that
    /// change notifications and the dependent refreshes run.
    /// </summary>
    private FengshuiChart? _lastChart;
    private FengshuiCompatibilityResult? _lastCompatibility;
    /// <summary>直近の相性鑑定（一対一）で使ったA・Bの命式。相性鑑定書PDFが参照します。</summary>
    private FengshuiChart? _lastCompatibilityChartA;
    /// <summary>
    /// Only ComputeOneToOneCompatibility sets chart A, chart B and LastCompatibility, and it sets
    /// all three together after a successful analysis, so the report always uses one run's pair.
    /// </summary>
    private FengshuiChart? _lastCompatibilityChartB;

    /// <summary>
    /// The current screen. Its change handler can overwrite the value again (for a locked app or a
    /// disallowed screen) before it syncs the sidebar.
    /// </summary>
    [ObservableProperty]
    private AppScreen _selectedScreen;

    /// <summary>
    /// The customer picked in the list. Changing it copies that customer into the intake fields,
    /// which recomputes the chart, and it also reloads the reading history.
    /// </summary>
    [ObservableProperty]
    private CustomerListItem? _selectedCustomer;

    /// <summary>相性鑑定のB側。未選択のときは「自分以外の先頭の顧客」を使います。</summary>
    [ObservableProperty]
    private CustomerListItem? _selectedCompatibilityCustomerB;

    /// <summary>
    /// Rule-set id used for every chart computed in this class. The constructor sets it to the
    /// first catalog entry, and any change recomputes the chart.
    /// </summary>
    [ObservableProperty]
    private string _selectedRuleSetId;

    /// <summary>鑑定入力タブで氏名を入力すると、鑑定を再計算して反映する</summary>
    [ObservableProperty]
    private string _intakeDisplayName = "佐藤 太郎";

    /// <summary>鑑定入力タブで具体的な生年月日を入力すると、鑑定を再計算して反映する</summary>
    [ObservableProperty]
    private string _intakeBirthDateText = "1985/06/15";

    /// <summary>鑑定入力タブで具体的な生年時刻を入力すると、鑑定を再計算して反映する</summary>
    [ObservableProperty]
    private string _intakeBirthTimeText = "10:30";

    /// <summary>鑑定入力タブで具体的な性別を入力すると、鑑定を再計算して反映する</summary>
    [ObservableProperty]
    private string _intakeGenderText = "男";

    /// <summary>鑑定入力タブの鑑定テーマ</summary>
    [ObservableProperty]
    private string _intakeThemeText = "総合鑑定";

    /// <summary>出生地の経度（東経度）。未入力なら既定値を使用する。</summary>
    [ObservableProperty]
    private string? _birthLongitudeText = "135";

    /// <summary>
    /// Text generated with the latest chart. Unlike ReadingEditorText, it is overwritten on every
    /// recompute, and it is the fallback text for exports, mail drafts and polishing.
    /// </summary>
    [ObservableProperty]
    private string _previewText;

    /// <summary>鑑定文（編集可能）。「鑑定文と設定」タブの編集欄にバインドし、仕上げ・修正後にPDF化へ反映する。</summary>
    [ObservableProperty]
    private string _readingEditorText;

    /// <summary>
    /// Wraps LastChart for the chart views and for the SVG embedded in single-person PDFs. It is
    /// null while no chart exists.
    /// </summary>
    [ObservableProperty]
    private ChartPresenter? _presenter;

    /// <summary>サイドバーの選択項目（NavItems と双方向）。</summary>
    [ObservableProperty]
    private NavItem? _selectedNavItem;

    /// <summary>玄空飛星タブ：家の向き（北=0・時計回りの方位角・度、例 180＝南向き）</summary>
    [ObservableProperty]
    private string _houseFacingDegreesText = "180";

    /// <summary>玄空飛星タブ：家の入居（建築）年。</summary>
    [ObservableProperty]
    private string _houseOccupancyYearText = DateTime.Now.Year.ToString();

    /// <summary>玄空飛星タブの結果表示欄</summary>
    [ObservableProperty]
    private string _xuankongStatus = "家の向き（方位角0–360）と入居/建築の年を入れて「玄空盤を作成」を押してください。";

    /// <summary>予約画面：新規予約の入力（氏名・日時・売上・テーマ）</summary>
    [ObservableProperty]
    private string? _newAppointmentName = "";
    /// <summary>
    /// AddAppointment parses this with DateTime.TryParse, so the current culture decides which
    /// formats are accepted besides the prefilled one.
    /// </summary>
    [ObservableProperty]
    private string? _newAppointmentDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
    /// <summary>
    /// Parsed as an integer when an appointment is added. Text that does not parse is recorded as a
    /// fee of 0.
    /// </summary>
    [ObservableProperty]
    private string? _newAppointmentFee = "10000";
    [ObservableProperty]
    private string? _newAppointmentTheme = "総合鑑定";
    [ObservableProperty]
    private string? _revenueSummaryText = "予約 0 件 / 今月売上 0 円";

    /// <summary>グループ相性の結果サマリー</summary>
    [ObservableProperty]
    private string? _groupSummary = "メンバーを2名以上選び「グループ相性を計算」を押してください。";

    /// <summary>鑑定履歴の状態表示</summary>
    [ObservableProperty]
    private string? _readingHistoryStatus = "顧客を選ぶと、その方の鑑定履歴を表示します。";

    /// <summary>CSV一括鑑定：CSVパスと実行結果</summary>
    [ObservableProperty]
    private string? _batchCsvPath = "";
    [ObservableProperty]
    private string? _batchStatus = "氏名,生年月日,性別 形式のCSVのパスを入れて「一括鑑定」を押してください。";

    /// <summary>通知：アラートのサマリー</summary>
    [ObservableProperty]
    private string? _alertSummary = "顧客の誕生日が近い方を表示します。";

    /// <summary>メール作成：下書き本文</summary>
    [ObservableProperty]
    private string? _mailDraftText;

    /// <summary>JSONエクスポートの結果</summary>
    [ObservableProperty]
    private string? _jsonExportStatus;

    /// <summary>吉日カレンダー：対象月（yyyy/MM）</summary>
    [ObservableProperty]
    private string? _auspiciousMonthText = DateTime.Now.ToString("yyyy/MM");
    [ObservableProperty]
    private string? _auspiciousStatus = "対象月を入れて「表示」を押すと、本人の本命卦に基づく吉日の目安を表示します。";

    /// <summary>ユーザー定義流派：年の境界／性別ルール／玄空盤／運の境界</summary>
    [ObservableProperty]
    private string? _userYearBoundary = "";
    [ObservableProperty]
    private string? _userGenderRule = "";
    [ObservableProperty]
    private string? _userXuankongPlate = "";
    [ObservableProperty]
    private string? _userPeriodBoundary = "";
    [ObservableProperty]
    private string? _userRuleSetStatus = "ユーザー定義流派の各項目を選び「ユーザー定義流派を保存」を押してください。";

    /// <summary>サイドバーの選択を画面に合わせている最中か（その間は画面遷移しない）。</summary>
    private bool _isSyncingNav;

    /// <summary>年運・月運の対象年（西暦）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FortuneFlowTitle))]
    private int _fortuneYear = DateTime.Now.Year;

    /// <summary>年運・月運の対象月（1〜12）。</summary>
    [ObservableProperty]
    private int _fortuneMonth = DateTime.Now.Month;

    /// <summary>鑑定実行時の対象者キー</summary>
    private string _readingSubjectKey = "";

    /// <summary>PDF出力画面：プレビュー描画中か。描画中は重複実行しない。</summary>
    [ObservableProperty]
    private bool _isPreviewBusy;

    /// <summary>PDF出力画面：プレビューの状態表示。</summary>
    [ObservableProperty]
    private string? _previewStatus;

    /// <summary>プレビュー・出力の対象。standard/annual/summary。</summary>
    private string? _previewKind = "standard";

    /// <summary>一生運気カーブを計算した命式。命式が変わったときだけ作り直す。</summary>
    private FengshuiChart? _curveChart;
    /// <summary>
    /// Cache for LifetimeCurvePoints. It is valid only while _curveChart is the same instance as
    /// _lastChart; the check is by reference, so a newly computed but equal chart still triggers a
    /// rebuild.
    /// </summary>
    private IReadOnlyList<LifetimeCurvePoint> _curvePoints = System.Array.Empty<LifetimeCurvePoint>();

    /// <summary>紹介文機能の下書きに混ぜる鑑定種別キーワード（共通ロジックに渡す）。</summary>
    protected override IReadOnlyList<string>? SocialPostHashtagSeeds { get; } =
        new[] { "風水", "占い", "本命卦" };

    /// <summary>
    /// Stores the dependencies and builds the child view models, substituting do-nothing stores
    /// when optional ones are absent. It then builds the sidebar and loads state in a fixed order:
    /// license and user rule set, then customers, intake and the first chart, then appointments and
    /// birthday alerts, and finally routing. The optional social-post use case is only forwarded to
    /// the base class.
    /// </summary>
    public ShellViewModel(
        RunFirstDiagnosticsUseCase runDiagnostics,
        GetStartupRouteUseCase getStartupRoute,
        IAppStateStore appState,
        CreateManualActivationRequestUseCase createManualActivation,
        GetLicenseStatusUseCase getLicenseStatus,
        ActivateLicenseUseCase activateLicense,
        ISaveLocationPicker saveLocationPicker,
        AskAiAssistantUseCase askAiAssistant,
        CreateBackupUseCase createBackup,
        IPractitionerProfileStore profileStore,
        ExecuteReadingUseCase executeReading,
        GetRuleSetsUseCase getRuleSets,
        IFengshuiCalculationEngine engine,
        IRuleSetCatalog ruleSetCatalog,
        Rulesets.IUserRuleSetStore userRuleSetStore,
        ExportPdfReportUseCase exportPdf,
        IReadingReportPreviewer previewer,
        ICompatibilityReadingTextGenerator compatibilityTextGenerator,
        DeleteCustomerUseCase deleteCustomer,
        IConfirmationDialog confirmationDialog,
        PolishReadingTextUseCase polishText,
        InitializeCustomerStoreUseCase initializeCustomerStore,
        SearchCustomersUseCase searchCustomers,
        CreateCustomerUseCase createCustomer,
        CreateReadingSessionUseCase createReadingSession,
        ListReadingSessionsUseCase listReadingSessions,
        InitializePracticeStoreUseCase initializePractice,
        CreateAppointmentUseCase createAppointment,
        ListAppointmentsUseCase listAppointments,
        GetRevenueSummaryUseCase getRevenue,
        GetMonthlyRevenueUseCase getMonthlyRevenue,
        GenerateSocialPostUseCase? generateSocialPost = null,
        IReportLayoutStore? reportLayoutStore = null,
        ICockpitNoteStore? cockpitNoteStore = null,
        IMailTemplateStore? mailTemplateStore = null,
        IMailReadingPdfExporter? mailReadingPdfExporter = null)
        : base(runDiagnostics, getStartupRoute, appState, createManualActivation, getLicenseStatus,
              activateLicense, saveLocationPicker, askAiAssistant, createBackup, profileStore, generateSocialPost)
    {
        _executeReading = executeReading;
        _getRuleSets = getRuleSets;
        _engine = engine;
        _ruleSetCatalog = ruleSetCatalog;
        _userRuleSetStore = userRuleSetStore;
        _exportPdf = exportPdf;
        _previewer = previewer;
        _compatibilityTextGenerator = compatibilityTextGenerator;
        _deleteCustomer = deleteCustomer;
        _confirmationDialog = confirmationDialog;
        _polishText = polishText;
        _initializeCustomerStore = initializeCustomerStore;
        _searchCustomers = searchCustomers;
        _createCustomer = createCustomer;
        _createReadingSession = createReadingSession;
        _listReadingSessions = listReadingSessions;
        _initializePractice = initializePractice;
        _createAppointment = createAppointment;
        _listAppointments = listAppointments;
        _getRevenue = getRevenue;
        _getMonthlyRevenue = getMonthlyRevenue;
        LoadBranding();
        // Each optional store falls back to one of the private Null implementations at the end of
        // this class, so the child view models always receive an object they can call.
        ReportStudio = new ReportStudioViewModel(reportLayoutStore ?? new NullReportLayoutStore());
        Library = new LibraryViewerViewModel();
        LiveCockpit = new LiveCockpitViewModel(engine, cockpitNoteStore ?? new NullCockpitNoteStore(), confirmationDialog);
        MailReadingPack = new MailReadingPackViewModel(executeReading, mailTemplateStore ?? new NullMailTemplateStore(), mailReadingPdfExporter ?? new NullMailReadingPdfExporter(), profileStore);
        Presentation = new PresentationModeViewModel(engine);

        // Sidebar order is fixed here: core screens first, premium-only screens in the middle,
        // then practice, settings and tools. MasterDataManagement has no item of its own;
        // SyncNavSelection highlights the rule-set item for it.
        var nav = new ObservableCollection<NavItem>
        {
            new(AppScreen.Dashboard, "ダッシュボード"),
            new(AppScreen.CustomerManagement, "顧客管理"),
            new(AppScreen.IntakeExecution, "鑑定実行"),
            new(AppScreen.ChartWorkbench, "八宅方位盤"),
            new(AppScreen.ChartDetails, "方位別詳細・玄空盤"),
            new(AppScreen.FortuneCycles, "年運"),
            new(AppScreen.RuleSetComparison, "流派比較"),
            new(AppScreen.Compatibility, "相性鑑定"),
            new(AppScreen.ReadingTextEditor, "鑑定文"),
            new(AppScreen.PdfReport, "PDF出力"),
        };
        // プロプレミアム専用の作業場（鑑定書スタジオ・解説文庫・ライブ鑑定など）をここに差し込む
        foreach (var item in PremiumNavItems())
        {
            nav.Add(item);
        }
        nav.Add(new NavItem(AppScreen.Practice, "予約・売上"));
        nav.Add(new NavItem(AppScreen.RuleSetSettings, "流派・マスタ"));
        nav.Add(new NavItem(AppScreen.AiAssistant, "AIアシスタント"));
        nav.Add(new NavItem(AppScreen.SocialPost, "SNS投稿下書き"));
        nav.Add(new NavItem(AppScreen.Settings, "設定"));
        // Must be assigned before SelectedScreen changes, because SyncNavSelection searches this
        // collection on every screen change.
        NavItems = nav;

        // Built once from the use case. Nothing in this class rebuilds the list later.
        RuleSets = new ObservableCollection<RuleSetViewItem>(
            _getRuleSets.Execute().Select(x => new RuleSetViewItem(x.RuleSetId, x.DisplayName, x.Description, x.Editable)));
        // Falls back to the standard id when no rule sets are returned. This assignment already
        // fires the rule-set change handler and therefore a recompute.
        SelectedRuleSetId = RuleSets.Count > 0 ? RuleSets[0].RuleSetId : "FENGSHUI_STANDARD";
        // Starts empty. RecomputeChart fills it the first time it finds it empty, and
        // ExecuteReadingAsync rebuilds it every time.
        RuleSetComparisonRows = new ObservableCollection<RuleSetComparisonRow>();
        Appointments = new ObservableCollection<AppointmentDto>();

        // Diagnostics and license state come first, then the user rule set and PDF settings, then
        // customers. The first customer can only be selected and copied into the intake after the
        // list exists.
        RunDiagnostics();
        RefreshLicense();
        LoadUserRuleSet();
        LoadPdfSettings();
        LoadCustomers();
        // Selecting the first customer already runs OnSelectedCustomerChanged. The explicit calls
        // below repeat that work and also cover an empty list, where SelectedCustomer stays null
        // and the chart comes from the prefilled intake.
        SelectedCustomer = Customers.FirstOrDefault();
        ApplyCustomerToIntake(SelectedCustomer);
        RecomputeChart();
        // Appointments and revenue load after the chart. LoadPractice swallows any failures.
        LoadPractice();
        // Birthday alerts depend on the customer list loaded above.
        RefreshCustomerAlerts();

        ChatMessages.Add(new ChatBubble
        {
            IsUser = false,
            IsWelcome = true,
            Text = "こんにちは。このソフトの使い方や、風水の用語（本命卦・八宅・東西四命・八游星・玄空飛星など）についてお答えします。鑑定を実行すると、表示中の方位盤についてもご質問いただけます。\n例：「PDFの保存先を変えたい」「生気って何？」「私の吉方位はどこ？」",
        });

        // Routing runs last, once the state the start screen shows is in place. The explicit sync
        // then highlights the matching item even when routing left the screen unchanged, since no
        // change handler fires in that case.
        RouteToStartScreen();
        SyncNavSelection();
    }

    /// <summary>
    /// 製品名。エディションにより「風水プロ鑑定ソフト」／「風水プロ鑑定ソフト Premium Edition」に切り替わる。
    /// </summary>
    public override string ProductName => AppEdition.ProductDisplayName;

    /// <summary>左上の大きなブランド表示（プレミアムは「風水プロプレミアム」）。</summary>
    public string SidebarBrandName =>
        AppEdition.IsPremium ? "風水プロプレミアム" : "風水プロ鑑定";

    /// <summary>ユーザーデータ保存フォルダ名。</summary>
    protected override string DocumentsFolderName => "FengshuiPro";

    /// <summary>設定が未入力のときの既定プロフィール（風水版のブランド名・印）。</summary>
    protected override PractitionerProfile DefaultProfile => FengshuiBranding.DefaultProfile;

    /// <summary>アシスタント画面の冒頭文（風水用語の案内）。</summary>
    public override string AssistantIntroText =>
        "アプリの使い方や、風水の用語、表示中の方位盤についてお答えします。回答はこのPC内のAIが生成し、外部送信はありません。占いの最終的な判断は鑑定結果（計算）が正です。";

    /// <summary>入力欄の案内文（風水用の例）。</summary>
    public override string AssistantInputPlaceholder =>
        "質問を入力（例：生気って何？／PDFの保存先を変えたい）";

    /// <summary>
    /// Base-class routing hooks. Each assignment goes through OnSelectedScreenChanged, so the lock
    /// and policy checks still apply.
    /// </summary>
    protected override void NavigateToActivation() => SelectedScreen = AppScreen.ManualActivation;

    protected override void NavigateToDashboard() => SelectedScreen = AppScreen.Dashboard;

    protected override void NavigateToDiagnostics() => SelectedScreen = AppScreen.FirstRunDiagnostics;

    // ------------------------------------------------------------------
    // 入力変更時の反映
    // ------------------------------------------------------------------

    partial void OnSelectedScreenChanged(AppScreen value)
    {
        // ロック中は手動認証画面から動かさない
        if (IsLocked && value != AppScreen.ManualActivation)
        {
            // Assigning inside the change handler re-enters it with ManualActivation, which passes
            // the lock check, so the recursion stops after one level.
            SelectedScreen = AppScreen.ManualActivation;
            return;
        }
        // A screen the policy does not allow is replaced by the dashboard. The re-entered call
        // syncs the title and sidebar, so returning here skips nothing.
        if (!AppScreenPolicy.IsAllowed(value))
        {
            SelectedScreen = AppScreen.Dashboard;
            return;
        }
        // The title and sidebar are refreshed only for a screen that passed both checks.
        OnPropertyChanged(nameof(CurrentScreenTitle));
        SyncNavSelection();
    }

    partial void OnSelectedCustomerChanged(CustomerListItem? value)
    {
        // Whether delete is possible depends only on having a selection, so the command is
        // re-queried on every change.
        OnPropertyChanged(nameof(CanDeleteSelectedCustomer));
        DeleteSelectedCustomerCommand.NotifyCanExecuteChanged();
        // Copying into the intake fires the change handler of every field whose value differs, and
        // each one recomputes. The explicit recompute below covers a null customer and unchanged
        // fields.
        ApplyCustomerToIntake(value);
        RecomputeChart();
        // History and the live cockpit are refreshed after the recompute so they see the new
        // customer and chart.
        RefreshReadingHistory();
        RefreshLiveCockpit();
    }

    partial void OnSelectedRuleSetIdChanged(string value)
    {
        // SelectedRuleSetName is derived from the id, so its notification is raised by hand.
        OnPropertyChanged(nameof(SelectedRuleSetName));
        RecomputeChart();
    }

    /// <summary>
    /// Each intake edit recomputes immediately. Half-typed values either fail to parse or are
    /// caught in RecomputeChart, and the previous chart stays on screen.
    /// </summary>
    partial void OnIntakeDisplayNameChanged(string value) => RecomputeChart();

    partial void OnIntakeBirthDateTextChanged(string value) => RecomputeChart();

    partial void OnIntakeBirthTimeTextChanged(string value) => RecomputeChart();

    partial void OnIntakeGenderTextChanged(string value) => RecomputeChart();

    partial void OnBirthLongitudeTextChanged(string? value) => RecomputeChart();

    /// <summary>
    /// Pushes edited reading text to the live cockpit as the practitioner types.
    /// </summary>
    partial void OnReadingEditorTextChanged(string value) => RefreshLiveCockpit();

    partial void OnSelectedNavItemChanged(NavItem? value)
    {
        // Ignores assignments made by SyncNavSelection and a cleared selection, so highlighting an
        // item never causes navigation.
        if (_isSyncingNav || value is null)
        {
            return;
        }
        SelectedScreen = value.Screen;
    }

    /// <summary>
    /// A change of year or month rebuilds only the monthly rows. The annual rows come from the
    /// chart and do not depend on the selected year.
    /// </summary>
    partial void OnFortuneYearChanged(int value) => RefreshMonthlyFortunes();

    partial void OnFortuneMonthChanged(int value) => RefreshMonthlyFortunes();

    public ObservableCollection<NavItem> NavItems { get; }

    /// <summary>
    /// LoadCustomers rebuilds both Customers and GroupMembers from the same items,
    /// CreateCustomer inserts into both at the front, and DeleteSelectedCustomer removes from both.
    /// </summary>
    public ObservableCollection<CustomerListItem> Customers { get; } = new();

    public ObservableCollection<RuleSetViewItem> RuleSets { get; }

    public ObservableCollection<RuleSetComparisonRow> RuleSetComparisonRows { get; }

    public ObservableCollection<AppointmentDto> Appointments { get; }

    /// <summary>グループ相性のメンバー選択</summary>
    public ObservableCollection<SelectableMember> GroupMembers { get; } = new();

    /// <summary>
    /// One row per unordered member pair from the last group calculation.
    /// </summary>
    public ObservableCollection<GroupPairRow> GroupPairs { get; } = new();

    /// <summary>
    /// The monthly rows last read by RefreshRevenue, which asks for 12.
    /// </summary>
    public ObservableCollection<MonthlyRevenueDto> MonthlyRevenue { get; } = new();

    /// <summary>通知：今後の誕生日（顧客基準）</summary>
    public ObservableCollection<CustomerAlert> BirthdayAlerts { get; } = new();

    /// <summary>鑑定履歴（選択中の顧客の履歴）</summary>
    public ObservableCollection<ReadingHistoryRow> ReadingHistory { get; } = new();

    /// <summary>CSV一括鑑定の結果</summary>
    public ObservableCollection<BatchReadingRow> BatchResults { get; } = new();

    /// <summary>吉日カレンダーの候補日リスト</summary>
    public ObservableCollection<AuspiciousDayRow> AuspiciousDays { get; } = new();

    /// <summary>
    /// Matched as exact strings when requests are built. Any other text maps to Gender.Unknown.
    /// </summary>
    public IReadOnlyList<string> GenderOptions { get; } = ["男", "女", "不明"];
    public IReadOnlyList<string> ReadingThemeOptions { get; } =
        ["総合鑑定", "恋愛", "結婚", "仕事", "転職", "健康", "金運", "家庭"];

    /// <summary>マスタ管理（参照表）の行</summary>
    public IReadOnlyList<MasterRow> MasterRows { get; } = MasterCatalog.BuildMasterRows();

    /// <summary>用語辞典</summary>
    public IReadOnlyList<GlossaryEntry> GlossaryRows { get; } = MasterCatalog.Glossary;

    /// <summary>ユーザー定義流派の選択肢（日本語ラベル）</summary>
    public IReadOnlyList<string> UserYearBoundaryOptions { get; } =
        RuleSetAxisLabels.Labels<YearBoundaryMode>(RuleSetAxisLabels.YearBoundary);
    /// <summary>
    /// Each list is the label set for one profile axis. SaveUserRuleSet turns the chosen labels
    /// back into enums with RuleSetAxisLabels.Parse, so the options and the parse must use the same
    /// table.
    /// </summary>
    public IReadOnlyList<string> UserGenderRuleOptions { get; } =
        RuleSetAxisLabels.Labels<GenderRule>(RuleSetAxisLabels.GenderRule);
    public IReadOnlyList<string> UserXuankongPlateOptions { get; } =
        RuleSetAxisLabels.Labels<XuankongPlateMode>(RuleSetAxisLabels.XuankongPlate);
    public IReadOnlyList<string> UserPeriodBoundaryOptions { get; } =
        RuleSetAxisLabels.Labels<PeriodBoundaryMode>(RuleSetAxisLabels.PeriodBoundary);

    /// <summary>
    /// Central state of this class. Setting a different chart refreshes the presenter and fortune
    /// rows, then the library, then the premium views; assigning the same instance does nothing
    /// because SetProperty returns false.
    /// </summary>
    public FengshuiChart? LastChart
    {
        get => _lastChart;
        private set
        {
            if (SetProperty(ref _lastChart, value))
            {
                RefreshPresenter();
                Library.SetChart(value);     // 解説文庫にも同じ命式を渡す
                RefreshPremiumViews();       // 一生運気カーブ・ライブ鑑定（プレミアム限定）
            }
        }
    }

    public FengshuiCompatibilityResult? LastCompatibility
    {
        get => _lastCompatibility;
        private set => SetProperty(ref _lastCompatibility, value);
    }

    /// <summary>
    /// Falls back to the standard label when the id is not in RuleSets, for example the hard-coded
    /// fallback id used when no rule sets were returned.
    /// </summary>
    public string SelectedRuleSetName =>
        RuleSets.FirstOrDefault(r => r.RuleSetId == SelectedRuleSetId)?.DisplayName ?? "標準";

    /// <summary>
    /// Computed title, raised manually from OnSelectedScreenChanged. A screen without a case shows
    /// the product name.
    /// </summary>
    public string CurrentScreenTitle => SelectedScreen switch
    {
        AppScreen.FirstRunDiagnostics => "初回起動・自動診断",
        AppScreen.ManualActivation => "手動認証（オフライン認証）",
        AppScreen.Dashboard => "ダッシュボード",
        AppScreen.CustomerManagement => "顧客管理",
        AppScreen.IntakeExecution => "鑑定入力・鑑定実行",
        AppScreen.ChartWorkbench => "八宅方位盤（本命卦・吉方位）",
        AppScreen.ChartDetails => "方位別詳細・玄空飛星盤",
        AppScreen.FortuneCycles => "年運（流年）",
        AppScreen.RuleSetComparison => "流派比較鑑定",
        AppScreen.Compatibility => "相性鑑定",
        AppScreen.ReadingTextEditor => "鑑定文エディタ",
        AppScreen.PdfReport => "PDF鑑定書作成",
        AppScreen.RuleSetSettings => "流派ルール設定",
        AppScreen.MasterDataManagement => "マスタ管理",
        AppScreen.Practice => "予約・売上・択日",
        AppScreen.AiAssistant => "AIアシスタント（使い方・用語の案内）",
        AppScreen.SocialPost => "SNS投稿下書き",
        AppScreen.Settings => "設定・バックアップ・ライセンス",
        AppScreen.ReportStudio => "鑑定書スタジオ",
        AppScreen.LibraryViewer => "解説文庫",
        AppScreen.LiveCockpit => "ライブ鑑定コックピット",
        AppScreen.MailReadingPack => "メール鑑定パック",
        AppScreen.PresentationMode => "プレゼンモード",
        _ => ProductName,
    };

    private void SyncNavSelection()
    {
        // Screens without their own sidebar item map to a related one: diagnostics and activation
        // map to the dashboard, and master data maps to the rule-set settings.
        var target = SelectedScreen switch
        {
            AppScreen.FirstRunDiagnostics or AppScreen.ManualActivation => AppScreen.Dashboard,
            AppScreen.MasterDataManagement => AppScreen.RuleSetSettings,
            _ => SelectedScreen,
        };

        // The flag makes OnSelectedNavItemChanged ignore this assignment. The finally block clears
        // it even if a handler throws; otherwise every later sidebar click would be ignored.
        _isSyncingNav = true;
        try
        {
            // Null when the target has no item, for example premium screens in the standard
            // edition, which clears the highlight.
            SelectedNavItem = NavItems.FirstOrDefault(n => n.Screen == target);
        }
        finally
        {
            _isSyncingNav = false;
        }
    }

    private void RefreshPresenter()
    {
        // A new presenter is created for each chart, and the fortune rows are rebuilt from the
        // same chart right after.
        Presenter = _lastChart is null ? null : new ChartPresenter(_lastChart);
        RefreshFortuneFlows();
    }

    /// <summary>対象年の月運。</summary>
    public ObservableCollection<MonthlyFortuneRow> MonthlyFortunes { get; } = new();

    /// <summary>命式の年運（流年）。</summary>
    public ObservableCollection<AnnualFortuneRow> AnnualFortunes { get; } = new();

    /// <summary>月運の対象年の候補（今年の5年前から16年分）。</summary>
    public IReadOnlyList<int> FortuneYearOptions { get; } =
        Enumerable.Range(DateTime.Now.Year - 5, 16).ToArray();

    public IReadOnlyList<int> FortuneMonthOptions { get; } = Enumerable.Range(1, 12).ToArray();

    /// <summary>月運タブの見出し。</summary>
    public string FortuneFlowTitle => $"{FortuneYear}年 の月運";

    /// <summary>現在の鑑定命式から、年運と、対象年の月運を作り直す。</summary>
    private void RefreshFortuneFlows()
    {
        // Annual rows are rebuilt from the chart's own Annuals. Without a chart the monthly rows
        // are cleared as well and nothing is added.
        AnnualFortunes.Clear();
        if (_lastChart is null)
        {
            MonthlyFortunes.Clear();
            return;
        }

        // The row whose Year equals the current calendar year gets the final flag, which marks it
        // as this year.
        var thisYear = DateTime.Now.Year;
        foreach (var annual in _lastChart.Annuals)
        {
            AnnualFortunes.Add(new AnnualFortuneRow(
                $"{annual.Year}年",
                annual.CenterStar.ToString(),
                annual.GrandDukeDirection.Kanji(),
                annual.YearBreakerDirection.Kanji(),
                annual.HighlightDirection.Kanji(),
                annual.HighlightStar.Kanji(),
                annual.Note,
                annual.Year == thisYear));
        }

        // Monthly rows are rebuilt last so they follow the new chart and the FortuneYear that is
        // still selected.
        RefreshMonthlyFortunes();
    }

    /// <summary>選ばれた対象年の月運だけを作り直す。年運の再計算はしない。</summary>
    private void RefreshMonthlyFortunes()
    {
        MonthlyFortunes.Clear();
        if (_lastChart is null)
        {
            return;
        }

        // A month is flagged as current only when the selected year is this year and the month
        // numbers match, so browsing another year flags nothing.
        var thisYear = DateTime.Now.Year;
        var thisMonth = DateTime.Now.Month;
        // The engine computes monthly fortunes on demand for the selected year; they are not
        // stored in the chart.
        foreach (var monthly in _engine.BuildMonthlyFortunes(_lastChart, FortuneYear))
        {
            MonthlyFortunes.Add(new MonthlyFortuneRow(
                $"{monthly.Month}月",
                monthly.CenterStar.ToString(),
                monthly.CautionDirection.Kanji(),
                monthly.Note,
                FortuneYear == thisYear && monthly.Month == thisMonth));
        }
    }

    /// <summary>顧客一覧で選択中の方が削除できるか（未選択なら削除ボタンを無効にする）。</summary>
    public bool CanDeleteSelectedCustomer => SelectedCustomer is not null;

    /// <summary>顧客を確認後にデータベースから削除する。関わる鑑定履歴もまとめて削除される。</summary>
    [RelayCommand(CanExecute = nameof(CanDeleteSelectedCustomer))]
    private void DeleteSelectedCustomer()
    {
        // Captured once so the removal and both messages refer to the same item, even though
        // SelectedCustomer changes during removal.
        var customer = SelectedCustomer;
        if (customer is null)
        {
            return;
        }

        // The delete runs only after an explicit confirmation. Cancelling leaves both the list and
        // the database untouched.
        var confirmed = _confirmationDialog.Confirm(
            "顧客の削除",
            $"顧客「{customer.DisplayName}」を削除します。\r\nこの顧客の鑑定履歴もすべて削除され、元に戻せません。\r\n\r\n削除してよろしいですか？");
        if (!confirmed)
        {
            return;
        }

        try
        {
            // Blocks until the asynchronous delete finishes. On failure the exception message is
            // shown and the customer stays in the list.
            _deleteCustomer.ExecuteAsync(customer.CustomerId).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // 削除に失敗したら理由をそのまま伝える
            StatusMessage = $"顧客の削除に失敗しました: {ex.Message}";
            return;
        }

        // Removing the item from both lists and selecting the first remaining one fires the
        // selection handler, which reloads the intake, chart and history. With an empty list the
        // selection becomes null.
        Customers.Remove(customer);
        foreach (var member in GroupMembers.Where(m => m.Customer == customer).ToList())
        {
            GroupMembers.Remove(member);
        }
        SelectedCustomer = Customers.FirstOrDefault();
        StatusMessage = $"顧客「{customer.DisplayName}」を削除しました。";
    }

    /// <summary>
    /// Sidebar buttons navigate through SelectedScreen, so the same lock and policy checks apply.
    /// </summary>
    [RelayCommand]
    private void Navigate(AppScreen screen) => SelectedScreen = screen;

    [RelayCommand]
    private async Task ExecuteReadingAsync()
    {
        // An intake that does not parse is reported as status text, and nothing is computed.
        var request = BuildReadingRequestFromIntake(out var intakeError);
        if (request is null)
        {
            StatusMessage = intakeError;
            return;
        }
        try
        {
            // The reading runs on the thread pool so the window stays responsive. After the await,
            // the results are applied on the captured context.
            var output = await Task.Run(() => _executeReading.Execute(request));
            LastChart = output.Chart;
            PreviewText = output.ReadingText;
            // Unlike RecomputeChart, an explicit reading always overwrites the editor text and
            // discards manual edits.
            ReadingEditorText = output.ReadingText;
            // Recording the subject key means later recomputes for the same person keep the editor
            // text.
            _readingSubjectKey = MakeReadingSubjectKey(request);
            // The rule-set comparison is always rebuilt here, whereas RecomputeChart fills it only
            // when it is empty.
            RebuildRuleSetComparison(request);
            if (SelectedCustomer is not null)
            {
                // A history row is saved only for a selected customer. The empty strings fill the
                // request's remaining fields, and any failure is swallowed so the reading still
                // completes.
                try { await _createReadingSession.ExecuteAsync(new CreateReadingSessionRequest(SelectedCustomer.CustomerId, SelectedRuleSetId, IntakeThemeText, "", "", "", "", "")); }
                catch { /* 履歴保存の失敗は鑑定を止めない */ }
            }
            StatusMessage = "鑑定を実行しました。";
            // Jumps to the chart workbench only after a successful reading.
            SelectedScreen = AppScreen.ChartWorkbench;
        }
        catch (Exception ex)
        {
            StatusMessage = $"鑑定実行でエラーが発生しました: {ex.Message}";
        }
    }

    /// <summary>
    /// Identifies whose reading is in the editor. Name, birth date, time, gender, rule set and
    /// theme all count, so a different rule set is treated as a new subject; birth longitude is not
    /// part of the key.
    /// </summary>
    private static string MakeReadingSubjectKey(ReadingRequest request) =>
        $"{request.DisplayName}|{request.BirthDate:yyyyMMdd}|{request.BirthTime}|{request.Gender}|{request.RuleSetId}|{request.Theme}";

    /// <summary>鑑定入力タブの現在の値から命式（方位盤）を作り直し、画面に反映する</summary>
    public void RecomputeChart()
    {
        // Same path as ExecuteReadingAsync, but synchronous and silent. An intake that does not
        // parse returns without changing anything, and no history is saved.
        var request = BuildReadingRequestFromIntake(out _);
        if (request is null)
        {
            return;
        }
        try
        {
            // Runs on the calling thread because property change handlers invoke it.
            var output = _executeReading.Execute(request);
            LastChart = output.Chart;
            PreviewText = output.ReadingText;
            var key = MakeReadingSubjectKey(request);
            // 同じ人の再計算では手書きの修正を保つ。別の人になったときだけ鑑定文を更新する。
            if (string.IsNullOrEmpty(ReadingEditorText) || key != _readingSubjectKey)
            {
                // For example, changing only the birth time changes the key and replaces the
                // editor text, while recomputing with identical fields keeps the edits.
                ReadingEditorText = output.ReadingText;
            }
            // Stored for every successful recompute, so the next call compares against this
            // subject.
            _readingSubjectKey = key;
            // The comparison table is filled lazily once. Later recomputes leave an existing table
            // alone until ExecuteReadingAsync rebuilds it.
            if (RuleSetComparisonRows.Count == 0)
            {
                RebuildRuleSetComparison(request);
            }
        }
        catch
        {
            // 入力途中の不完全な値で計算できないときは、直前の結果を表示したまま待つ
        }
    }

    private void RebuildRuleSetComparison(ReadingRequest baseRequest)
    {
        // Computes the same request under every catalogued rule set, changing only RuleSetId
        // through a record with-expression. Each row shows the Kua, the group, the best and worst
        // direction, and how the profile differs from the defaults.
        RuleSetComparisonRows.Clear();
        foreach (var descriptor in _ruleSetCatalog.GetAll())
        {
            try
            {
                // Only the chart is needed here, so ComputeChart is called instead of Execute.
                var chart = _executeReading.ComputeChart(baseRequest with { RuleSetId = descriptor.RuleSetId });
                var gua = chart.Gua;
                RuleSetComparisonRows.Add(new RuleSetComparisonRow(
                    descriptor.DisplayName,
                    $"{gua.KuaNumber} {gua.Trigram.Kanji()}（{gua.HomeDirection.Kanji()}）",
                    gua.Group.Label(),
                    chart.BaZhai.Best.Direction.Kanji(),
                    chart.BaZhai.Worst.Direction.Kanji(),
                    DiffMemo(descriptor.Profile)));
            }
            catch
            {
                // 計算できない流派は比較表から外す
            }
        }
    }

    /// <summary>既定（立春・標準性別・玄空＝運盤重視・運＝節入り）から外れている条件。</summary>
    private static string DiffMemo(CalculationProfile p)
    {
        // The year boundary is always listed, and any value other than Lichun is labelled as lunar
        // New Year. Other axes appear only when they leave the default. Lichun with all defaults
        // yields one part plus the standard-conditions label; lunar New Year with TiGua
        // yields two parts joined by a middle dot.
        var parts = new List<string>();
        parts.Add(p.YearBoundary == YearBoundaryMode.Lichun ? "立春境界" : "旧正月境界");
        if (p.GenderRule == GenderRule.MaleFormulaForBoth)
        {
            parts.Add("男公式統一（少数派）");
        }
        if (p.XuankongPlate == XuankongPlateMode.TiGua)
        {
            parts.Add("玄空＝替卦重視");
        }
        if (p.PeriodBoundary == PeriodBoundaryMode.Gregorian)
        {
            parts.Add("運境界＝暦年");
        }
        return parts.Count == 1 ? $"{parts[0]}・標準条件" : string.Join("・", parts);
    }

    [RelayCommand]
    private void ExecuteCompatibility()
    {
        // Navigates only when the calculation succeeded; on failure the status line already says
        // why.
        if (ComputeOneToOneCompatibility())
        {
            SelectedScreen = AppScreen.Compatibility;
        }
    }

    /// <summary>一対一の相性鑑定を計算する（画面遷移はしない）。相性鑑定書PDFに使うA・Bの命式もここで確定する。</summary>
    public bool ComputeOneToOneCompatibility()
    {
        // Person A always comes from the intake, not from the stored customer, so unsaved intake
        // edits are used.
        var requestA = BuildReadingRequestFromIntake(out var intakeError);
        if (requestA is null)
        {
            StatusMessage = intakeError;
            return false;
        }

        // The partner is the explicit B choice if there is one, else the first customer whose id
        // differs from the selected one, else the first customer at all, who may be the selected
        // customer. The result is null only when the list is empty.
        var partner = ResolveCompatibilityPartner();
        if (partner is null)
        {
            StatusMessage = "相性鑑定の相手が選択されていません。";
            return false;
        }

        try
        {
            // Both charts use the selected rule set. The partner's request also takes its birth
            // longitude from the intake field, because PartnerToRequest reads it from there.
            var (chartA, chartB, compatibility) = ComputePair(requestA, PartnerToRequest(partner));
            LastCompatibility = compatibility;
            // The charts are stored only after the analysis succeeded, so a failed run keeps the
            // previous pair and result intact.
            _lastCompatibilityChartA = chartA;
            _lastCompatibilityChartB = chartB;
            StatusMessage = $"{requestA.DisplayName} × {partner.DisplayName} の相性を計算しました。";
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"相性鑑定でエラーが発生しました: {ex.Message}";
            return false;
        }
    }

    /// <summary>B側の顧客：未選択なら自分以外の先頭。見つからなければ null（呼び出し側がステータスへ出す）。</summary>
    private CustomerListItem? ResolveCompatibilityPartner() =>
        SelectedCompatibilityCustomerB
        ?? Customers.FirstOrDefault(c => c.CustomerId != SelectedCustomer?.CustomerId)
        ?? Customers.FirstOrDefault();

    /// <summary>A・Bそれぞれの命式を計算して相性を返す。</summary>
    private (FengshuiChart ChartA, FengshuiChart ChartB, FengshuiCompatibilityResult Compatibility) ComputePair(
        ReadingRequest requestA,
        ReadingRequest requestB)
    {
        // The two charts are computed independently and then compared by the engine's Analyze. An
        // exception for either chart aborts the whole pair.
        var chartA = _executeReading.ComputeChart(requestA);
        var chartB = _executeReading.ComputeChart(requestB);
        return (chartA, chartB, _engine.Analyze(chartA, chartB));
    }

    /// <summary>顧客1件を、鑑定計算に渡せる要求に組み立てる。</summary>
    private ReadingRequest PartnerToRequest(CustomerListItem partner) =>
        new(
            partner.DisplayName,
            partner.BirthDate,
            partner.BirthTime ?? new TimeOnly(12, 0),
            partner.GenderLabel == "男" ? Gender.Male : partner.GenderLabel == "女" ? Gender.Female : Gender.Unknown,
            SelectedRuleSetId,
            "相性鑑定",
            ParseLongitude());

    [RelayCommand]
    private void ComputeGroupCompatibility()
    {
        // Only ticked members count, and at least two are needed to form a pair.
        var members = GroupMembers.Where(m => m.IsSelected).Select(m => m.Customer).ToList();
        if (members.Count < 2)
        {
            GroupSummary = "メンバーを2名以上選んでください。";
            return;
        }
        try
        {
            // All charts are computed before any pair is analysed, so a failure while computing
            // charts leaves the previous pair table as it was.
            var charts = members
                .Select(c => (Name: c.DisplayName, Chart: _executeReading.ComputeChart(PartnerToRequest(c))))
                .ToList();

            GroupPairs.Clear();
            var scores = new List<int>();
            // Each unordered pair is visited once because j starts after i, so 4 members give
            // 4×3/2 = 6 rows.
            for (var i = 0; i < charts.Count; i++)
            {
                for (var j = i + 1; j < charts.Count; j++)
                {
                    var result = _engine.Analyze(charts[i].Chart, charts[j].Chart);
                    // A pair's score is the rounded mean of its theme scores, or 50 when the
                    // engine returns no themes. For example, themes of 70, 75 and 80 give 75.
                    var avg = result.Themes.Count == 0 ? 50 : (int)Math.Round(result.Themes.Average(t => t.Score));
                    scores.Add(avg);
                    GroupPairs.Add(new GroupPairRow(charts[i].Name, charts[j].Name, avg, GradeOf(avg)));
                }
            }
            // The overall score is the rounded mean of the pair scores. Math.Round rounds half to
            // even by default, so 72.5 becomes 72.
            var overall = scores.Count == 0 ? 0 : (int)Math.Round(scores.Average());
            GroupSummary = $"{members.Count} 名・{GroupPairs.Count} 組の相性を計算しました（平均スコア {overall}）。";
            StatusMessage = $"{members.Count} 名のグループ相性を計算しました。";
        }
        catch (Exception ex)
        {
            GroupSummary = $"計算でエラーが発生しました: {ex.Message}";
        }
    }

    /// <summary>
    /// Bands are checked from the top, so each arm covers up to the next threshold: 80 and above,
    /// 65–79, 50–64, 35–49, and below 35. For example, 64 falls in the 50 band and 35 in the 35
    /// band.
    /// </summary>
    private static string GradeOf(int score) => score switch
    {
        >= 80 => "非常に良い",
        >= 65 => "良い",
        >= 50 => "普通",
        >= 35 => "やや注意",
        _ => "要配慮",
    };

    [RelayCommand]
    private void BuildXuankong()
    {
        // Birth data still comes from the intake, and only its parse error stops the plate; a
        // generic message is used if none is returned.
        var request = BuildReadingRequestFromIntake(out var intakeError);
        if (request is null)
        {
            XuankongStatus = intakeError ?? "入力を確認してください。";
            return;
        }
        // The facing is parsed with the invariant culture, so a comma as decimal separator fails.
        // Both 0 and 360 are accepted, and negative values are rejected.
        if (!double.TryParse(HouseFacingDegreesText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var degrees)
            || degrees < 0 || degrees > 360)
        {
            XuankongStatus = "家の向きは 0〜360 の方位角（北=0・時計回り）で入力してください。";
            return;
        }
        // An occupancy year that does not parse is passed as null instead of being rejected.
        int? occupancyYear = int.TryParse(HouseOccupancyYearText.Trim(), out var oy) ? oy : null;

        try
        {
            // The engine is called directly with the selected profile and the house input. Any
            // exception from resolving the rule set or from the calculation ends in the catch
            // below.
            var descriptor = _ruleSetCatalog.GetRequired(SelectedRuleSetId);
            var birth = new BirthProfile(request.DisplayName, request.BirthDate, request.BirthTime, request.Gender, request.BirthLongitudeDegrees);
            var chart = _engine.Calculate(birth, descriptor.Profile, null, new XuankongInput(degrees, occupancyYear));
            // The result replaces LastChart, so every chart view, the fortune rows and the premium
            // screens switch to this chart with its plate.
            LastChart = chart;
            var x = chart.Xuankong;
            // The engine can return a chart without a plate. The status reports that, but the
            // chart is still applied.
            XuankongStatus = x is not null
                ? $"玄空飛星盤を作成しました（{x.FacingLabel}）。"
                : "玄空飛星盤を作成できませんでした（入力をご確認ください）。";
            StatusMessage = XuankongStatus;
            SelectedScreen = AppScreen.ChartDetails;
        }
        catch (Exception ex)
        {
            XuankongStatus = $"玄空盤の作成でエラーが発生しました: {ex.Message}";
        }
    }

    // ------------------------------------------------------------------
    // PDF出力
    // ------------------------------------------------------------------

    /// <summary>PDF出力画面のプレビュー（出力されるPDFのページを縮小画像にしたもの）。</summary>
    public ObservableCollection<byte[]> PreviewPages { get; } = new();

    /// <summary>対象（standard/annual/summary）のプレビューを作り直す。出力と同じ描画経路を使う。</summary>
    [RelayCommand]
    private async Task RefreshPreviewAsync(string? kind = null)
    {
        // Re-entry guard: a request that arrives while rendering is dropped, not queued.
        if (IsPreviewBusy)
        {
            return;
        }
        // A blank kind reuses the previous kind, which starts as standard, so a design change
        // re-renders whatever was last previewed.
        _previewKind = string.IsNullOrWhiteSpace(kind) ? _previewKind : kind;
        // Null means there is nothing to preview yet: no chart or text, no compatibility pair, or
        // a lifetime request in the standard edition.
        var request = BuildPreviewRequest(_previewKind);
        if (request is null)
        {
            PreviewStatus = "プレビューは鑑定実行後に表示できます。";
            return;
        }
        IsPreviewBusy = true;
        PreviewStatus = "プレビューを生成中…";
        try
        {
            // Rendering runs on the thread pool. The page images are replaced only after rendering
            // succeeds, so a failure keeps the old pages.
            var pages = await Task.Run(() => _previewer.RenderPagesAsync(request));
            PreviewPages.Clear();
            foreach (var page in pages)
            {
                PreviewPages.Add(page);
            }
            // Falls back to a default label when the selected theme id is not among the options.
            var themeName = PdfDesignThemeOptions.FirstOrDefault(t => t.Id == SelectedDesignThemeId)?.DisplayName ?? "既定";
            PreviewStatus = $"全{pages.Count}ページ ／ デザイン: {themeName}（出力と同じ実ページ）";
        }
        catch (Exception ex)
        {
            PreviewStatus = $"プレビュー生成でエラー: {ex.Message}";
        }
        finally
        {
            // Cleared in finally so that a failed render does not block previews for good.
            IsPreviewBusy = false;
        }
    }

    /// <summary>
    /// デザインを変えたらプレビューも作り直す（描画中の場合は RefreshPreviewAsync 側で何もしない）。
    /// </summary>
    protected override void OnDesignThemeChanged()
    {
        // Re-renders only when a preview exists or one is in progress, so no preview is rendered
        // if the preview screen has never been used.
        if (PreviewPages.Count > 0 || IsPreviewBusy)
        {
            _ = RefreshPreviewAsync(_previewKind);
        }
    }

    /// <summary>
    /// Case-insensitive mapping for previews. Naming and detail share the detail layout with
    /// annual, lifetime uses the company layout, and null or unknown kinds fall back to standard.
    /// </summary>
    private static ReportExportKind MapPreviewKind(string? kind) => (kind ?? "").ToLowerInvariant() switch
    {
        "summary" => ReportExportKind.Summary,
        "annual" or "naming" or "detail" => ReportExportKind.Detail,
        "compatibility" => ReportExportKind.Compatibility,
        "company" or "business" => ReportExportKind.Company,
        "lifetime" => ReportExportKind.Company,
        _ => ReportExportKind.Standard,
    };

    /// <summary>
    /// The comparison trims the kind and ignores case.
    /// </summary>
    private static bool IsLifetimeKind(string? kind) =>
        string.Equals(kind?.Trim(), "lifetime", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 相性鑑定書PDFに出す本文・明細・ファイル名の材料を作る。
    /// 不足（相性未計算 or A/Bの命式なし）は null。直近の相性計算で使った命式だけを使う。
    /// </summary>
    private (string FileNameStem, string Reading, IReadOnlyList<ReadingLineDto> Lines)? BuildCompatibilityExportContent()
    {
        // All three values must be present; they are set together by the one-to-one calculation.
        var compatibility = LastCompatibility;
        var chartA = _lastCompatibilityChartA;
        var chartB = _lastCompatibilityChartB;
        if (compatibility is null || chartA is null || chartB is null)
        {
            return null;
        }

        // Names prefer the chart input and fall back to the names stored in the result when blank.
        // The stem joins both names with the honorific and an ampersand.
        var nameA = string.IsNullOrWhiteSpace(chartA.Input.DisplayName)
            ? compatibility.NameA
            : chartA.Input.DisplayName;
        var nameB = string.IsNullOrWhiteSpace(chartB.Input.DisplayName)
            ? compatibility.NameB
            : chartB.Input.DisplayName;

        var reading = _compatibilityTextGenerator.Generate(chartA, chartB, compatibility);
        var lines = BuildCompatibilityReportLines(chartA, chartB, compatibility);
        return ($"{nameA}様＆{nameB}様", reading, lines);
    }

    private ReportExportRequest? BuildPreviewRequest(string? kind)
    {
        var exportKind = MapPreviewKind(kind);
        // 相性鑑定書は命盤を載せない。二人の命式から作る。
        if (exportKind == ReportExportKind.Compatibility)
        {
            var content = BuildCompatibilityExportContent();
            if (content is null)
            {
                return null;
            }
            // Previews pass the temp folder as their destination. The user's PDF folder is used
            // only by ExportPdfReportAsync.
            return new ReportExportRequest(
                content.Value.FileNameStem,
                "相性鑑定",
                SelectedRuleSetName,
                content.Value.Reading,
                content.Value.Lines,
                Path.GetTempPath(),
                exportKind,
                CurrentProfile(),
                IsTrial: IsTrial,
                DesignThemeId: SelectedDesignThemeId);
        }

        // Single-person kinds need both a chart and generated text.
        if (LastChart is null || string.IsNullOrWhiteSpace(PreviewText))
        {
            return null;
        }
        var lifetime = IsLifetimeKind(kind);
        // プロプレミアム以外には一生鑑定書を出させない
        if (lifetime && !AppEdition.IsPremium)
        {
            return null;
        }
        // Editor text takes precedence so that previews show manual edits. The chart SVG is
        // included only while a presenter exists.
        return new ReportExportRequest(
            LastChart.Input.DisplayName,
            lifetime ? "一生鑑定" : IntakeThemeText,
            SelectedRuleSetName,
            ReadingEditorText ?? PreviewText ?? "",
            BuildExportLines(LastChart, exportKind, lifetime),
            Path.GetTempPath(),
            exportKind,
            CurrentProfile(),
            Presenter is null ? null : ChartSvgBuilder.Build(Presenter),
            IsTrial: IsTrial,
            DesignThemeId: SelectedDesignThemeId);
    }

    [RelayCommand]
    private async Task ExportPdfReportAsync(string? kind = null)
    {
        // Export kinds are matched case-insensitively, and a null or unknown kind exports the
        // standard report.
        var exportKind = kind?.ToLowerInvariant() switch
        {
            "summary" => ReportExportKind.Summary,
            "annual" => ReportExportKind.Detail,   // 年運拡張付きの鑑定書
            "compatibility" => ReportExportKind.Compatibility,   // 二人の相性鑑定書
            "lifetime" => ReportExportKind.Company,              // 一生鑑定書＝プロプレミアム限定
            _ => ReportExportKind.Standard,
        };
        var lifetime = IsLifetimeKind(kind);
        // プロプレミアム以外に一生鑑定書を出させない
        if (lifetime && !AppEdition.IsPremium)
        {
            PdfStatusMessage = "一生鑑定書はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
            return;
        }
        // 相性鑑定書は「相性鑑定」画面で二人の相性を計算してから出す。
        (string FileNameStem, string Reading, IReadOnlyList<ReadingLineDto> Lines)? compatibilityContent = null;
        // Compatibility reports need an earlier one-to-one calculation, and other kinds need a
        // chart and generated text. Checking before the folder prompt means the user is never
        // asked for a folder for a report that cannot be made.
        if (exportKind == ReportExportKind.Compatibility)
        {
            compatibilityContent = BuildCompatibilityExportContent();
            if (compatibilityContent is null)
            {
                PdfStatusMessage = "相性鑑定書は「相性鑑定」画面で相性を計算してから作成できます。";
                return;
            }
        }
        else if (LastChart is null || string.IsNullOrWhiteSpace(PreviewText))
        {
            PdfStatusMessage = "PDFは鑑定実行後に作成できます。";
            return;
        }

        // Starts from the configured folder. When asking each time, the picker opens there, and
        // cancelling stops before anything is written.
        var folder = PdfSaveFolderDisplay;
        if (AskPdfLocationEachTime)
        {
            var chosen = SaveLocationPicker.PickFolder("PDF鑑定書の保存先を選択", folder);
            if (chosen is null)
            {
                PdfStatusMessage = "PDF作成をキャンセルしました（保存先が選択されていません）。";
                return;
            }
            folder = chosen;
        }
        // The chosen folder is stored both here and in app state before the export, so it is kept
        // even if the export then fails.
        PdfSaveFolder = folder;
        AppState.SetLastPdfFolder(folder);

        try
        {
            // In the single-person branch, LastChart was checked for null above.
            var request = compatibilityContent is null
                ? new ReportExportRequest(
                    LastChart!.Input.DisplayName,
                    lifetime ? "一生鑑定" : IntakeThemeText,
                    SelectedRuleSetName,
                    ReadingEditorText ?? PreviewText ?? "",
                    BuildExportLines(LastChart!, exportKind, lifetime),
                    folder,
                    exportKind,
                    CurrentProfile(),
                    Presenter is null ? null : ChartSvgBuilder.Build(Presenter),
                    IsTrial: IsTrial,
                    DesignThemeId: SelectedDesignThemeId)
                : new ReportExportRequest(
                    compatibilityContent.Value.FileNameStem,
                    "相性鑑定",
                    SelectedRuleSetName,
                    compatibilityContent.Value.Reading,
                    compatibilityContent.Value.Lines,
                    folder,
                    exportKind,
                    CurrentProfile(),
                    IsTrial: IsTrial,
                    DesignThemeId: SelectedDesignThemeId);
            // The result message and output path go to the PDF screen, and only the message goes
            // to the status bar.
            var result = await _exportPdf.ExecuteAsync(request);
            PdfStatusMessage = $"{result.Message}\n{result.OutputPath}";
            StatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            PdfStatusMessage = $"PDF作成でエラーが発生しました: {ex.Message}";
        }
    }

    /// <summary>
    /// 編集可能な鑑定文欄の現在の内容を仕上げ、その結果を鑑定文欄（PDF 本文）に反映する。
    /// </summary>
    [RelayCommand]
    private async Task PolishReadingTextAsync()
    {
        // Editor text is preferred; the generated text is only the fallback.
        var current = ReadingEditorText ?? PreviewText;
        if (string.IsNullOrWhiteSpace(current))
        {
            StatusMessage = "仕上げ対象の鑑定文がありません。";
            return;
        }
        // The polished text replaces the editor content, and the mode reported by the use case is
        // shown as status.
        var result = await _polishText.ExecuteAsync(current);
        ReadingEditorText = result.Text;
        StatusMessage = result.Mode;
    }


    [RelayCommand]
    private void CreateCustomer()
    {
        // The customer is created from the intake, so the intake has to parse first.
        var request = BuildReadingRequestFromIntake(out var intakeError);
        if (request is null)
        {
            StatusMessage = intakeError;
            return;
        }

        // With 5 customers already in the in-memory list, a sixth is refused in the trial. Sample
        // customers count toward the limit.
        if (IsTrial && Customers.Count >= TrialCustomerLimit)
        {
            StatusMessage = $"体験版では顧客登録は{TrialCustomerLimit}件までです。ライセンス認証で無制限になります（設定→ライセンス）。";
            return;
        }

        var gender = request.Gender;
        // The id made from the clock is provisional. A successful save replaces it with the
        // store's id through a record with-expression; the save blocks until it completes.
        var item = new CustomerListItem(
            $"C-{DateTime.Now:HHmmssfff}",
            request.DisplayName,
            "",
            request.BirthDate,
            request.BirthTime,
            GenderLabel(gender),
            "未実行");

        var saveFailed = false;
        try
        {
            var saved = _createCustomer.ExecuteAsync(new CreateCustomerRequest(request.DisplayName, "", request.BirthDate, request.BirthTime, gender, "", ""))
                .GetAwaiter().GetResult();
            item = item with { CustomerId = saved.CustomerId };
        }
        catch (Exception ex)
        {
            // DBに保存できない場合は一覧だけ登録する（エラーで止めない）
            saveFailed = true;
            // On failure the customer still appears in the list with the provisional id, and this
            // message is shown instead of the success text below.
            StatusMessage = $"DB保存に失敗したため一覧のみへ追加しました: {ex.Message}";
        }

        // New customers go to the front of both lists. Selecting it loads it into the intake and
        // recomputes the chart.
        Customers.Insert(0, item);
        GroupMembers.Insert(0, new SelectableMember(item));
        SelectedCustomer = item;
        if (!saveFailed)
        {
            StatusMessage = $"顧客「{request.DisplayName}」を登録しました。";
        }
    }

    // ------------------------------------------------------------------
    // 鑑定履歴（保存済みの鑑定の一覧）
    // ------------------------------------------------------------------

    /// <summary>選択中の顧客の鑑定履歴を読み込んで表示する。</summary>
    private void RefreshReadingHistory()
    {
        // History is cleared first, so a failed load shows an empty list along with the error
        // message.
        ReadingHistory.Clear();
        if (SelectedCustomer is null)
        {
            ReadingHistoryStatus = "顧客を選ぶと、その方の鑑定履歴を表示します。";
            return;
        }
        try
        {
            // At most 50 sessions are requested. Each rule-set id is shown by its display name
            // when it is known, otherwise as the raw id.
            var sessions = _listReadingSessions.ExecuteAsync(SelectedCustomer.CustomerId, 50).GetAwaiter().GetResult();
            foreach (var s in sessions)
            {
                ReadingHistory.Add(new ReadingHistoryRow(
                    s.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm"),
                    s.Theme,
                    RuleSets.FirstOrDefault(r => r.RuleSetId == s.RuleSetId)?.DisplayName ?? s.RuleSetId));
            }
            ReadingHistoryStatus = sessions.Count == 0
                ? $"{SelectedCustomer.DisplayName} 様の鑑定履歴はまだありません。"
                : $"{SelectedCustomer.DisplayName} 様の鑑定履歴 {sessions.Count} 件";
        }
        catch
        {
            ReadingHistoryStatus = "鑑定履歴を読み込めませんでした（DB未接続）。";
        }
    }

    // ------------------------------------------------------------------
    // リマインド（顧客の誕生日）
    // ------------------------------------------------------------------

    /// <summary>今後30日に誕生日が来る顧客を洗い出す。</summary>
    [RelayCommand]
    private void RefreshCustomerAlerts()
    {
        BirthdayAlerts.Clear();
        // For each customer, the birthday in the current year is computed, moved to next year if
        // it has already passed, and kept when it is at most 30 days away. Today counts as 0 days.
        var today = DateOnly.FromDateTime(DateTime.Today);
        foreach (var c in Customers)
        {
            // The day is clamped to the month length, so a 29 February birthday falls on 28
            // February in a non-leap year.
            var next = new DateOnly(today.Year, c.BirthDate.Month, Math.Min(c.BirthDate.Day, DateTime.DaysInMonth(today.Year, c.BirthDate.Month)));
            if (next < today)
            {
                next = new DateOnly(today.Year + 1, c.BirthDate.Month, Math.Min(c.BirthDate.Day, DateTime.DaysInMonth(today.Year + 1, c.BirthDate.Month)));
            }
            // DayNumber differences ignore time of day. A birthday 30 days ahead is listed, and
            // one 31 days ahead is not.
            var days = next.DayNumber - today.DayNumber;
            if (days >= 0 && days <= 30)
            {
                // The age reached on that birthday, for example year Y+40 minus birth year Y gives
                // 40.
                var age = next.Year - c.BirthDate.Year;
                BirthdayAlerts.Add(new CustomerAlert(c.DisplayName, $"{next:M/d}（あと{days}日）", $"{age}歳の誕生日"));
            }
        }
        AlertSummary = $"今後30日の誕生日 {BirthdayAlerts.Count} 件";
    }

    // ------------------------------------------------------------------
    // 予約・売上
    // ------------------------------------------------------------------

    [RelayCommand]
    private void AddAppointment()
    {
        // DateTime.TryParse uses the current culture. The result is converted with the machine's
        // local offset when the DateTimeOffset is built below.
        if (!DateTime.TryParse(NewAppointmentDate, out var when))
        {
            StatusMessage = "予約日時は yyyy/MM/dd HH:mm 形式で入力してください。";
            return;
        }
        // A fee that is not a number leaves 0, so the appointment is recorded with fee 0 instead
        // of being rejected.
        int.TryParse(NewAppointmentFee, out var fee);
        // The subject falls back to the selected customer's name, then to a generic label.
        var subject = !string.IsNullOrWhiteSpace(NewAppointmentName)
            ? NewAppointmentName!.Trim()
            : SelectedCustomer?.DisplayName ?? "新規予約";
        try
        {
            var dto = _createAppointment.ExecuteAsync(new CreateAppointmentRequest(
                subject,
                new DateTimeOffset(when),
                fee,
                NewAppointmentTheme!.Trim(),
                "予約",
                "")).GetAwaiter().GetResult();
            // The newest appointment goes first in the list. Revenue is re-read from the store so
            // the summary includes it, and the name field is cleared only on success.
            Appointments.Insert(0, dto);
            RefreshRevenue();
            NewAppointmentName = "";
            StatusMessage = $"予約「{subject}（{when:yyyy/MM/dd HH:mm}）」を登録しました。";
        }
        catch (Exception ex)
        {
            StatusMessage = $"予約の登録に失敗しました: {ex.Message}";
        }
    }

    private void LoadPractice()
    {
        try
        {
            // The store has to be initialised before listing. Any failure here is swallowed
            // without a message.
            _initializePractice.ExecuteAsync().GetAwaiter().GetResult();
            Appointments.Clear();
            // At most 50 appointments are loaded.
            foreach (var a in _listAppointments.ExecuteAsync(50).GetAwaiter().GetResult())
            {
                Appointments.Add(a);
            }
            RefreshRevenue();
        }
        catch
        {
            // DB未接続でも画面を壊さない
        }
    }

    private void RefreshRevenue()
    {
        try
        {
            // The summary and the 12 monthly rows are read separately, and a failure in either
            // shows the unavailable text. Amounts use N0, so 1234567 is shown as 1,234,567 under
            // an English or Japanese culture.
            var summary = _getRevenue.ExecuteAsync().GetAwaiter().GetResult();
            RevenueSummaryText = $"今月 {summary.MonthCount} 件 / 今月売上 {summary.MonthRevenue:N0} 円　｜　通算 {summary.TotalCount} 件 / {summary.TotalRevenue:N0} 円　｜　今後の予約 {summary.UpcomingCount} 件";
            MonthlyRevenue.Clear();
            foreach (var row in _getMonthlyRevenue.ExecuteAsync(12).GetAwaiter().GetResult())
            {
                MonthlyRevenue.Add(row);
            }
        }
        catch
        {
            RevenueSummaryText = "売上集計は利用できません（DB未接続）。";
        }
    }

    // ------------------------------------------------------------------
    // 吉日カレンダー（本命卦に基づく月間の吉日候補）
    // ------------------------------------------------------------------

    [RelayCommand]
    private void RefreshAuspiciousDays()
    {
        AuspiciousDays.Clear();
        if (LastChart is null)
        {
            AuspiciousStatus = "鑑定実行後に表示できます。";
            return;
        }
        // A hyphen works the same as a slash, and the month may have a leading zero or not. A
        // missing part or a month outside 1–12 silently falls back to the current month.
        var parts = (AuspiciousMonthText ?? "").Split('/', '-');
        if (parts.Length < 2 || !int.TryParse(parts[0], out var year) || !int.TryParse(parts[1], out var month) || month < 1 || month > 12)
        {
            year = DateTime.Now.Year;
            month = DateTime.Now.Month;
        }
        var days = DateTime.DaysInMonth(year, month);
        for (var d = 1; d <= days; d++)
        {
            var date = new DateOnly(year, month, d);
            // 判定ロジックは FengshuiDayMarks に集約している。
            var m = FengshuiDayMarks.Evaluate(LastChart, date);
            // Days marked with the neutral dot are left out, so only marked days are listed.
            if (m.Mark == "・")
            {
                continue;
            }
            AuspiciousDays.Add(new AuspiciousDayRow(date, m.Branch, m.Mark, m.Note));
        }
        AuspiciousStatus = $"{year}年{month}月の吉日候補 {AuspiciousDays.Count} 日（本命卦に基づく目安・暦注/方位の選日法ではありません）。";
    }

    // ------------------------------------------------------------------
    // メール下書き（鑑定結果の要約テンプレート）
    // ------------------------------------------------------------------

    [RelayCommand]
    private void GenerateMailDraft()
    {
        if (LastChart is null)
        {
            MailDraftText = "鑑定実行後に下書きを生成できます。";
            return;
        }
        // Built from the current chart, the intake theme and the first four non-blank lines of the
        // generated text, not from the edited editor text.
        var name = LastChart.Input.DisplayName;
        // A blank brand name falls back to a generic label. Signature lines are appended only when
        // the practitioner's name or contact is set.
        var brand = string.IsNullOrWhiteSpace(BrandName) ? "風水 鑑定" : BrandName;
        var gua = LastChart.Gua;
        var bz = LastChart.BaZhai;
        var summary = FirstLines(PreviewText, 4);
        MailDraftText =
            $"{name} 様\n\n" +
            $"この度は{brand}をご利用いただきありがとうございます。\n" +
            $"ご依頼の鑑定（テーマ: {IntakeThemeText}）の結果をお送りします。\n\n" +
            $"■ 本命卦\n" +
            $"本命卦 {gua.KuaNumber} {gua.Trigram.Kanji()}（{gua.HomeDirection.Kanji()}）・{gua.Group.Label()}\n" +
            $"吉方位（生気）{bz.Best.Direction.Kanji()}／凶方位（絶命）{bz.Worst.Direction.Kanji()}\n\n" +
            $"■ 所見の要約\n{summary}\n\n" +
            $"詳しい鑑定書（PDF）を添付しております。ご不明点はお気軽にご返信ください。\n\n" +
            (string.IsNullOrWhiteSpace(PractitionerName) ? "" : $"{PractitionerName}\n") +
            (string.IsNullOrWhiteSpace(PractitionerContact) ? "" : $"{PractitionerContact}\n");
        StatusMessage = "鑑定書メールの下書きを生成しました（本文をコピーしてご利用ください）。";
    }

    // ------------------------------------------------------------------
    // データのエクスポート（鑑定結果JSON）
    // ------------------------------------------------------------------

    [RelayCommand]
    private void ExportChartJson()
    {
        if (LastChart is null)
        {
            JsonExportStatus = "鑑定実行後にエクスポートできます。";
            return;
        }
        try
        {
            // Always writes to a fixed export folder under Documents, creating it if needed,
            // without asking the user.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "FengshuiPro",
                "Exports");
            Directory.CreateDirectory(folder);
            // Invalid file-name characters split the name and the pieces are joined with
            // underscores, so 'A/B' becomes 'A_B'. A timestamp suffix keeps repeated exports
            // apart.
            var safeName = string.Join("_", LastChart.Input.DisplayName.Split(Path.GetInvalidFileNameChars()));
            var filePath = Path.Combine(folder, $"{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.json");

            var gua = LastChart.Gua;
            // An anonymous object keeps the JSON shape local to this method. Directions, trigram,
            // group and element are written as their kanji or labels, gender as the enum name, and
            // Xuankong as null when the chart has no plate.
            var export = new
            {
                DisplayName = LastChart.Input.DisplayName,
                BirthDate = LastChart.Input.BirthDate.ToString("yyyy-MM-dd"),
                Gender = LastChart.Input.Gender.ToString(),
                RuleSet = SelectedRuleSetName,
                Kua = new
                {
                    gua.KuaNumber,
                    Trigram = gua.Trigram.Kanji(),
                    Home = gua.HomeDirection.Kanji(),
                    Group = gua.Group.Label(),
                    Element = gua.Element.Kanji(),
                },
                // 八方位の游星
                Directions = LastChart.BaZhai.Directions.Select(d => new
                {
                    Direction = d.Direction.Kanji(),
                    Star = d.Star.Kanji(),
                    Rank = d.Star.RankLabel(),
                    d.IsAuspicious,
                }),
                Best = LastChart.BaZhai.Best.Direction.Kanji(),
                Worst = LastChart.BaZhai.Worst.Direction.Kanji(),
                Xuankong = LastChart.Xuankong is { } xk ? new
                {
                    xk.Period,
                    Facing = xk.FacingMountain.Name,
                    Sitting = xk.SittingMountain.Name,
                } : null,
            };
            File.WriteAllText(filePath, System.Text.Json.JsonSerializer.Serialize(export,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            JsonExportStatus = $"JSONを書き出しました:\n{filePath}";
            StatusMessage = "鑑定結果JSONをエクスポートしました。";
        }
        catch (Exception ex)
        {
            JsonExportStatus = $"エクスポートに失敗しました: {ex.Message}";
        }
    }

    // ------------------------------------------------------------------
    // CSV一括鑑定
    // ------------------------------------------------------------------

    [RelayCommand]
    private void RunBatchReading()
    {
        BatchResults.Clear();
        // Quotes around a pasted path are removed.
        var path = (BatchCsvPath ?? "").Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            BatchStatus = "CSVファイルのパスが正しくありません。氏名,生年月日,性別 のCSVを指定してください。";
            return;
        }
        try
        {
            var lines = File.ReadAllLines(path);
            var ok = 0;
            var total = 0;
            foreach (var line in lines)
            {
                // Columns are split on plain commas with no quote handling. Lines with fewer than
                // two columns, and header lines, are skipped and not counted.
                var cols = line.Split(',');
                if (cols.Length < 2 || cols[0].Trim() == "氏名" || cols[0].Trim() == "name")
                {
                    continue; // ヘッダ行または空行
                }
                total++;
                var name = cols[0].Trim();
                // The date is parsed with the current culture. A bad date adds an error row and
                // counts as a failure.
                if (!DateOnly.TryParse(cols[1].Trim(), out var date))
                {
                    BatchResults.Add(new BatchReadingRow(name, "", "", "", "生年月日の形式エラー"));
                    continue;
                }
                // With four or more columns, the third is the time and the fourth the gender. With
                // three, the third is a time if it parses and otherwise the gender. So
                // 'name,date,女' gives noon and female, and 'name,date,06:45' gives 06:45 and an
                // unknown gender.
                var time = cols.Length > 2 && TimeOnly.TryParse(cols[2].Trim(), out var t) ? t : new TimeOnly(12, 0);
                var gender = cols.Length > 3 ? cols[3].Trim()
                    : (cols.Length > 2 && !TimeOnly.TryParse(cols[2].Trim(), out _)) ? cols[2].Trim() : "不明";
                var g = gender is "男" or "男性" ? Gender.Male : gender is "女" or "女性" ? Gender.Female : Gender.Unknown;
                try
                {
                    // Each row uses the selected rule set and the intake longitude. A failing row
                    // records its exception message and does not stop the batch.
                    var chart = _executeReading.ComputeChart(new ReadingRequest(name, date, time, g, SelectedRuleSetId, "総合鑑定", ParseLongitude()));
                    var gua = chart.Gua;
                    BatchResults.Add(new BatchReadingRow(
                        name,
                        $"{gua.KuaNumber} {gua.Trigram.Kanji()}（{gua.HomeDirection.Kanji()}）",
                        gua.Group.Label(),
                        chart.BaZhai.Best.Direction.Kanji(),
                        ""));
                    ok++;
                }
                catch (Exception ex)
                {
                    BatchResults.Add(new BatchReadingRow(name, "", "", "", ex.Message));
                }
            }
            // The total counts data rows only, so failures are total minus successes; 10 rows with
            // 8 charts reports 2 failures.
            BatchStatus = $"{total} 件中 {ok} 件を計算しました（失敗 {total - ok} 件）。";
            StatusMessage = "CSV一括鑑定を実行しました。";
        }
        catch (Exception ex)
        {
            BatchStatus = $"一括鑑定でエラーが発生しました: {ex.Message}";
        }
    }

    // ------------------------------------------------------------------
    // ユーザー定義流派（年の境界・性別ルール・玄空盤・運の境界）
    // ------------------------------------------------------------------

    private void LoadUserRuleSet()
    {
        // Prefers the saved user profile, then the first catalogued profile, then a built-in
        // standard profile, and shows each axis as its label.
        var profile = _userRuleSetStore.Load()
            ?? _ruleSetCatalog.GetAll().FirstOrDefault()?.Profile
            ?? new CalculationProfile("FENGSHUI_STANDARD", "標準", YearBoundaryMode.Lichun, GenderRule.ByGender, XuankongPlateMode.XiaGua, PeriodBoundaryMode.Lichun);
        UserYearBoundary = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.YearBoundary, profile.YearBoundary);
        UserGenderRule = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.GenderRule, profile.GenderRule);
        UserXuankongPlate = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.XuankongPlate, profile.XuankongPlate);
        UserPeriodBoundary = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.PeriodBoundary, profile.PeriodBoundary);
    }

    [RelayCommand]
    private void SaveUserRuleSet()
    {
        // The four labels are parsed back into enums under a fixed id. The chart is recomputed
        // only when that id is the active rule set, so the change shows at once.
        var profile = new CalculationProfile(
            "FENGSHUI_USER_DEFINED",
            "ユーザー定義",
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.YearBoundary, UserYearBoundary),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.GenderRule, UserGenderRule),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.XuankongPlate, UserXuankongPlate),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.PeriodBoundary, UserPeriodBoundary));
        _userRuleSetStore.Save(profile);
        UserRuleSetStatus = $"ユーザー定義流派を保存しました（{DateTime.Now:HH:mm}）。鑑定で『ユーザー定義』を選ぶと反映されます。";
        StatusMessage = "ユーザー定義流派を保存しました。";
        if (SelectedRuleSetId == "FENGSHUI_USER_DEFINED")
        {
            RecomputeChart();
        }
    }
    /// <summary>
    /// Builds the system prompt for the local assistant: fixed instructions, up to two relevant FAQ
    /// answers, matching glossary entries, and a summary of the displayed chart. The FAQ and
    /// glossary sections are omitted when empty; the chart section is always present.
    /// </summary>
    protected override string BuildAssistantSystemPrompt(string question)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("あなたは風水鑑定ソフト『風水プロ鑑定ソフト』に組み込まれた、親切な日本語アシスタントです。");
        sb.AppendLine("下の【ガイド】【用語辞典】【今の鑑定】に書かれた範囲だけを根拠に、質問に直接関係することだけを簡潔に（目安2〜4文）答えてください。");
        sb.AppendLine("質問と関係のない機能の説明を混ぜないこと。根拠に無いことは推測せず、『鑑定結果の画面をご確認ください』『販売者へお問い合わせください』と案内すること。");
        sb.AppendLine("風水・八宅の「本命卦」は日本の九星気学の「本命星」とは別系統です。混同しないこと。新しい運勢の予言や断定はしないこと。占いの最終的な判断はアプリの計算結果が正です。敬体で答えること。");
        sb.AppendLine();

        var faq = SelectRelevantFaq(question);
        if (faq.Count > 0)
        {
            sb.AppendLine("【ガイド（アプリの使い方）】");
            foreach (var f in faq)
            {
                sb.AppendLine("・" + f);
            }
            sb.AppendLine();
        }

        var entries = SelectRelevantGlossary(question);
        if (entries.Count > 0)
        {
            sb.AppendLine("【用語辞典】");
            foreach (var (label, value) in entries)
            {
                sb.AppendLine($"・{label}：{value}");
            }
            sb.AppendLine();
        }

        sb.AppendLine("【今の鑑定(表示中の方位盤)】");
        sb.AppendLine(CurrentChartSummaryForAi());
        return sb.ToString();
    }

    /// <summary>
    /// Fallback terms used when the question names no glossary label. Matching is by substring, so
    /// any label that contains one of these terms qualifies.
    /// </summary>
    private static readonly string[] CoreGlossaryTerms =
        { "本命卦", "八宅", "Kua数", "東四命・西四命", "八游星", "生気", "天医", "延年", "絶命", "玄空飛星派", "三元九運" };

    /// <summary>AIアシスタント：質問に関係する FAQ を最大2件選ぶ（該当なしなら基本の2件を添える）。</summary>
    private static List<string> SelectRelevantFaq(string question)
    {
        // Scores each FAQ entry by how many of its keys occur in the question, using ordinal
        // case-sensitive matching. It keeps positive scores and takes the top two, so an entry
        // with two matching keys ranks above an entry with one.
        var scored = MasterCatalog.Faq
            .Select(e => (Answer: e.Answer, Score: e.Keywords.Count(k => question.Contains(k, StringComparison.Ordinal))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Take(2)
            .Select(x => x.Answer)
            .ToList();
        // With no match, entries 0 and 4 are used, so the FAQ list must have at least five
        // entries.
        if (scored.Count == 0)
        {
            // 該当なしでも基本の案内だけは常に添える（判断材料が空にならないように）
            scored = new List<string>
            {
                MasterCatalog.Faq[0].Answer,
                MasterCatalog.Faq[4].Answer,
            };
        }
        return scored;
    }

    /// <summary>
    /// AIアシスタント：質問文（日本語）に一致する用語だけを辞典から返す（全件は返さず、
    /// 一致が無いときだけ主要用語に限って返す＝的外れな辞典の丸写しを防ぐ）。
    /// </summary>
    private static List<(string Label, string Value)> SelectRelevantGlossary(string question)
    {
        // Returns every glossary entry whose label occurs verbatim in the question.
        var matched = MasterCatalog.Glossary
            .Where(g => question.Contains(g.Label, StringComparison.Ordinal))
            .Select(g => (g.Label, g.Value))
            .ToList();
        if (matched.Count == 0)
        {
            // Fallback: entries whose label contains a core term, capped at 8.
            matched = MasterCatalog.Glossary
                .Where(g => CoreGlossaryTerms.Any(t => g.Label.Contains(t, StringComparison.Ordinal)))
                .Select(g => (g.Label, g.Value))
                .Take(8)
                .ToList();
        }
        return matched;
    }

    private string CurrentChartSummaryForAi()
    {
        // Without a chart, a fixed hint is returned so the prompt still has this section.
        var chart = LastChart;
        if (chart is null)
        {
            return "まだ鑑定が実行されていません。『鑑定実行』画面で生年月日・性別などを入力して鑑定すると、ここに本命卦・吉方位が入ります。";
        }
        var gua = chart.Gua;
        var bz = chart.BaZhai;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"対象: {chart.Input.DisplayName} 様／本命卦: {gua.KuaNumber} {gua.Trigram.Kanji()}（{gua.HomeDirection.Kanji()}）／{gua.Group.Label()}");
        sb.AppendLine($"吉方位（四吉）: {string.Join("・", bz.FourAuspicious.Select(d => d.Direction.Kanji() + "=" + d.Star.Kanji()))}");
        sb.AppendLine($"凶方位（四凶）: {string.Join("・", bz.FourInauspicious.Select(d => d.Direction.Kanji() + "=" + d.Star.Kanji()))}");
        if (chart.Xuankong is { } xk)
        {
            sb.AppendLine($"玄空飛星: {xk.FacingLabel}");
        }
        var thisYear = DateTime.Now.Year;
        // Includes only the annual entry for the current calendar year, and only if the chart has
        // one.
        if (chart.Annuals.FirstOrDefault(a => a.Year == thisYear) is { } ann)
        {
            sb.AppendLine($"今年({thisYear})の年運: 太歳={ann.GrandDukeDirection.Kanji()}／歳破={ann.YearBreakerDirection.Kanji()}／活きる吉方={ann.HighlightDirection.Kanji()}");
        }
        return sb.ToString();
    }

    /// <summary>紹介文機能：現在の風水鑑定結果の要点（紹介文AIへ渡す topic 文字列）。</summary>
    protected override string? BuildSocialPostTopicSummary()
    {
        // Summarises the chart as one line of slash-separated fields: method and theme, Kua, best
        // and worst direction, and the Xuankong facing when there is one. It returns null without
        // a chart.
        var chart = LastChart;
        if (chart is null)
        {
            return null;
        }
        var gua = chart.Gua;
        var bz = chart.BaZhai;
        var sb = new System.Text.StringBuilder();
        sb.Append($"占術: 風水（八宅本命卦）／鑑定テーマ: {IntakeThemeText}");
        sb.Append($"／本命卦: {gua.KuaNumber} {gua.Trigram.Kanji()}（{gua.HomeDirection.Kanji()}）・{gua.Group.Label()}");
        sb.Append($"／生気（最良）方位: {bz.Best.Direction.Kanji()}");
        sb.Append($"／絶命（要注意）方位: {bz.Worst.Direction.Kanji()}");
        if (chart.Xuankong is { } xk)
        {
            sb.Append($"／玄空飛星: {xk.FacingLabel}");
        }
        return sb.ToString();
    }

    /// <summary>紹介文で名指しを避ける語（鑑定対象の本人の氏名）。</summary>
    protected override IReadOnlyList<string>? SocialPostForbiddenTerms
    {
        get
        {
            // Collects up to three distinct names (the chart subject, the intake name and the
            // selected customer) so a draft mentions none of them. It returns null when all are
            // blank.
            var names = new List<string>();
            var chartName = LastChart?.Input.DisplayName;
            if (!string.IsNullOrWhiteSpace(chartName))
            {
                names.Add(chartName);
            }
            // 鑑定入力中の名前（未実行/未保存でも下書きに混ざらないようにする）
            if (!string.IsNullOrWhiteSpace(IntakeDisplayName)
                && !names.Contains(IntakeDisplayName))
            {
                names.Add(IntakeDisplayName);
            }
            var customerName = SelectedCustomer?.DisplayName;
            if (!string.IsNullOrWhiteSpace(customerName) && !names.Contains(customerName))
            {
                names.Add(customerName);
            }
            return names.Count > 0 ? names : null;
        }
    }

    /// <summary>
    /// 1人鑑定書に出す一式の行（本命卦・八宅・玄空飛星・年運）。
    /// </summary>
    public static IReadOnlyList<ReadingLineDto> BuildReportLines(FengshuiChart chart)
    {
        // Each row is category, label, value and note. The order is Kua and element, then best and
        // worst direction, then the eight directions, then the Xuankong period and palaces when
        // present, then one row per annual entry.
        var gua = chart.Gua;
        var lines = new List<ReadingLineDto>
        {
            new("本命卦", "卦", $"{gua.KuaNumber} {gua.Trigram.Kanji()}（{gua.HomeDirection.Kanji()}）", gua.Group.Label()),
            new("本命卦", "五行", gua.Element.Kanji(), gua.BoundaryNote),
            new("八宅", "生気（最良）", chart.BaZhai.Best.Direction.Kanji(), chart.BaZhai.Best.Star.DomainText()),
            new("八宅", "絶命（最凶）", chart.BaZhai.Worst.Direction.Kanji(), chart.BaZhai.Worst.Star.DomainText()),
        };
        // Sorted by the enum's numeric value, so the order does not depend on how BaZhai stores
        // the directions.
        foreach (var d in chart.BaZhai.Directions.OrderBy(x => (int)x.Direction))
        {
            lines.Add(new("八宅方位", d.Direction.Kanji(), $"{d.Star.Kanji()}（{d.Star.RankLabel()}）", d.Star.DomainText()));
        }

        if (chart.Xuankong is { } xuankong)
        {
            lines.Add(new("玄空飛星", "運・向・座", $"{xuankong.Period}運", xuankong.FacingLabel));
            foreach (var p in xuankong.Palaces)
            {
                lines.Add(new("玄空九宮", p.PositionLabel, $"運{p.BaseStar}・山{p.MountainStar}・向{p.FacingStar}", ""));
            }
        }
        foreach (var annual in chart.Annuals)
        {
            lines.Add(new("年運", $"{annual.Year}年", $"中宮{annual.CenterStar}・太歳{annual.GrandDukeDirection.Kanji()}", annual.Note));
        }

        return lines;
    }
    public static IReadOnlyList<ReadingLineDto> BuildCompatibilityReportLines(
        FengshuiChart chartA,
        FengshuiChart chartB,
        FengshuiCompatibilityResult result)
    {
        // Names fall back to the result's names when the chart input is blank, the same rule as
        // the file stem in BuildCompatibilityExportContent.
        var nameA = string.IsNullOrWhiteSpace(chartA.Input.DisplayName) ? result.NameA : chartA.Input.DisplayName;
        var nameB = string.IsNullOrWhiteSpace(chartB.Input.DisplayName) ? result.NameB : chartB.Input.DisplayName;
        var lines = new List<ReadingLineDto>();

        // Adds four rows per person, with the person's name in each label: A first, then B.
        void AddPerson(string label, FengshuiChart chart)
        {
            var gua = chart.Gua;
            lines.Add(new("本命卦", $"{label}の本命卦", $"{gua.KuaNumber} {gua.Trigram.Kanji()}（{gua.HomeDirection.Kanji()}）", gua.Group.Label()));
            lines.Add(new("本命卦", $"{label}の五行", gua.Element.Kanji(), gua.BoundaryNote));
            lines.Add(new("八宅", $"{label}の生気（最良）", chart.BaZhai.Best.Direction.Kanji(), chart.BaZhai.Best.Star.DomainText()));
            lines.Add(new("八宅", $"{label}の絶命（最凶）", chart.BaZhai.Worst.Direction.Kanji(), chart.BaZhai.Worst.Star.DomainText()));
        }

        AddPerson(nameA, chartA);
        AddPerson(nameB, chartB);

        foreach (var rel in result.Relations)
        {
            lines.Add(new("相性", rel.Category, rel.Relation, $"{rel.Target}／{rel.Note}"));
        }
        foreach (var theme in result.Themes)
        {
            lines.Add(new("相性", theme.Theme, $"{theme.Score}点（{theme.Grade}）", theme.Point));
        }
        // Shared directions are joined with middle dots, or shown as a no-overlap text when the
        // list is empty.
        lines.Add(new("方位", "共通の吉方位",
            result.SharedDirections.Auspicious.Count == 0 ? "重なりなし" : string.Join("・", result.SharedDirections.Auspicious.Select(d => d.Kanji())),
            "二人の八宅吉方位（游星マップ）が重なる方角"));
        lines.Add(new("方位", "共通の凶方位",
            result.SharedDirections.Inauspicious.Count == 0 ? "重なりなし" : string.Join("・", result.SharedDirections.Inauspicious.Select(d => d.Kanji())),
            "二人の八宅凶方位（游星マップ）が重なる方角"));
        // One row per Direction8 value puts both people's star and its good or bad mark side by
        // side.
        foreach (var dir in Enum.GetValues<Direction8>())
        {
            var sa = chartA.BaZhai.Of(dir).Star;
            var sb = chartB.BaZhai.Of(dir).Star;
            lines.Add(new("游星", dir.Kanji(), $"{nameA}: {sa.Kanji()}（{(sa.IsAuspicious() ? "吉" : "凶")}）／{nameB}: {sb.Kanji()}（{(sb.IsAuspicious() ? "吉" : "凶")}）", ""));
        }

        return lines;
    }

    /// <summary>鑑定入力タブの入力から、鑑定用のリクエストを作る</summary>
    public ReadingRequest? BuildReadingRequestFromIntake(out string? error)
    {
        // Only the birth date is required. Time falls back to noon, unrecognised gender to
        // Unknown, and a blank name or theme to a default label.
        error = null;
        // Accepts a four-digit year with slash or hyphen separators, with or without leading zeros
        // on month and day. Day-first orders fail.
        if (!TryParseDate(IntakeBirthDateText, out var date))
        {
            error = "生年月日は yyyy/MM/dd 形式で入力してください。";
            return null;
        }
        // The time is parsed from the trimmed text with the current culture. A time that does not
        // parse becomes 12:00 without an error.
        var time = TimeOnly.TryParse(IntakeBirthTimeText.Trim(), out var parsedTime) ? parsedTime : new TimeOnly(12, 0);
        var gender = IntakeGenderText.Trim() switch
        {
            "男" or "男性" => Gender.Male,
            "女" or "女性" => Gender.Female,
            _ => Gender.Unknown,
        };
        var name = string.IsNullOrWhiteSpace(IntakeDisplayName) ? "ご相談者" : IntakeDisplayName.Trim();
        var theme = string.IsNullOrWhiteSpace(IntakeThemeText) ? "総合鑑定" : IntakeThemeText.Trim();
        return new ReadingRequest(name, date, time, gender, SelectedRuleSetId, theme, ParseLongitude());
    }

    /// <summary>入力欄の経度をここで一箇所で解釈する（空欄・不正値のときは null＝既定値を使う）。</summary>
    private double? ParseLongitude()
    {
        // Uses the invariant culture, so '135.5' parses on any machine. A blank or invalid value
        // gives null.
        return double.TryParse(BirthLongitudeText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude)
            ? longitude
            : null;
    }

    private void LoadCustomers()
    {
        // Cleared first. If the store cannot be initialised or searched, the list stays empty and
        // start-up continues.
        Customers.Clear();
        try
        {
            _initializeCustomerStore.ExecuteAsync().GetAwaiter().GetResult();
            // Empty query, first page of 100; customers beyond that are not loaded.
            var list = _searchCustomers.ExecuteAsync(new CustomerSearchQuery("", 100, 0)).GetAwaiter().GetResult();
            foreach (var item in list)
            {
                // A blank last theme is shown as not yet run.
                Customers.Add(new CustomerListItem(item.CustomerId, item.DisplayName, item.Kana, item.BirthDate, item.BirthTime, GenderLabel(item.Gender), string.IsNullOrWhiteSpace(item.LastReadingTheme) ? "未実行" : item.LastReadingTheme));
            }
        }
        catch
        {
            // DB未接続でも起動できるよう、顧客一覧は空のままにする
        }

        // Samples are added only when the store returned nothing and the process was started with
        // at least one command-line argument.
        if (Customers.Count == 0 && IsDiagnosticLaunch())
        {
            // 診断起動（起動コマンドラインに引数が付く）のときだけサンプル顧客で補う。通常起動では入れない
            foreach (var sample in SampleCustomers())
            {
                Customers.Add(sample);
            }
        }

        // Group members are rebuilt from the final list, samples included.
        GroupMembers.Clear();
        foreach (var c in Customers)
        {
            GroupMembers.Add(new SelectableMember(c));
        }
    }

    /// <summary>起動コマンドラインに引数が付いているか（診断起動）を返す。</summary>
    private static bool IsDiagnosticLaunch() => Environment.GetCommandLineArgs().Length > 1;

    /// <summary>動作検証用のサンプル顧客（診断起動でDBが空のときだけ使用）</summary>
    private static IEnumerable<CustomerListItem> SampleCustomers() =>
    [
        new("C-001", "佐藤 太郎", "サトウ タロウ", new DateOnly(1985, 6, 15), new TimeOnly(10, 30), "男", "総合鑑定"),
        new("C-002", "鈴木 花子", "スズキ ハナコ", new DateOnly(1987, 9, 22), new TimeOnly(14, 0), "女", "結婚鑑定"),
        new("C-003", "田中 美咲", "タナカ ミサキ", new DateOnly(1990, 2, 3), new TimeOnly(6, 45), "女", "仕事鑑定"),
        new("C-004", "山本 健", "ヤマモト ケン", new DateOnly(1978, 11, 22), new TimeOnly(23, 10), "男", "総合鑑定"),
        new("C-005", "高橋 優子", "タカハシ ユウコ", new DateOnly(1992, 4, 10), new TimeOnly(8, 20), "女", "年運鑑定"),
        new("C-006", "伊藤 隆", "イトウ タカシ", new DateOnly(1972, 8, 30), new TimeOnly(18, 0), "男", "仕事鑑定"),
        new("C-007", "小林 美智子", "コバヤシ ミチコ", new DateOnly(1965, 3, 25), new TimeOnly(2, 15), "女", "家族鑑定"),
        new("C-008", "中村 駿", "ナカムラ シュン", new DateOnly(2000, 7, 7), new TimeOnly(12, 0), "男", "未実行"),
    ];

    private void ApplyCustomerToIntake(CustomerListItem? customer)
    {
        if (customer is null)
        {
            return;
        }

        // Each assignment fires that field's change handler and recomputes the chart. A customer
        // without a birth time gets 12:00, the same noon fallback used elsewhere. The theme field
        // is not changed.
        IntakeDisplayName = customer.DisplayName;
        IntakeBirthDateText = customer.BirthDate.ToString("yyyy/MM/dd");
        IntakeBirthTimeText = customer.BirthTime?.ToString("HH:mm") ?? "12:00";
        IntakeGenderText = customer.GenderLabel;
    }

    private static string FirstLines(string? text, int lines)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "（鑑定文は未生成です）";
        }
        // Normalises CRLF, drops blank lines and takes the first few. With 4, the text
        // 'a\n\nb\nc\nd\ne' yields a, b, c and d.
        var rows = text.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).Take(lines);
        return string.Join("\n", rows);
    }

    private static string GenderLabel(Gender gender) => gender switch
    {
        Gender.Male => "男",
        Gender.Female => "女",
        _ => "不明",
    };

    private static bool TryParseDate(string text, out DateOnly date) =>
        DateOnly.TryParseExact(text.Trim(), ["yyyy/MM/dd", "yyyy/M/d", "yyyy-MM-dd", "yyyy-M-d"], CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    // ==================================================================
    // プレミアム機能（鑑定書スタジオ・解説文庫・ライブ鑑定・一生鑑定）
    // ==================================================================

    /// <summary>鑑定書スタジオ（プロプレミアム専用）。</summary>
    public ReportStudioViewModel ReportStudio { get; }

    /// <summary>解説文庫（プロプレミアム専用）。</summary>
    public LibraryViewerViewModel Library { get; }

    /// <summary>プレミアム版かどうか（XAMLの表示切替用）。</summary>
    public bool IsPremiumEdition => AppEdition.IsPremium;

    /// <summary>サイドバー下部のエディション表示。</summary>
    public string SidebarEditionLabel =>
        AppEdition.IsPremium ? "Professional Premium Edition" : "Professional Edition";

    /// <summary>NavItems に差し込むプロプレミアム専用項目（プロ版では空）。</summary>
    private static IEnumerable<NavItem> PremiumNavItems()
    {
        // Evaluated once, when the constructor builds the sidebar.
        if (!AppEdition.IsPremium)
        {
            return [];
        }
        return
        [
            new NavItem(AppScreen.ReportStudio, "鑑定書スタジオ"),
            new NavItem(AppScreen.LibraryViewer, "解説文庫"),
            new NavItem(AppScreen.LiveCockpit, "ライブ鑑定"),
            new NavItem(AppScreen.MailReadingPack, "メール鑑定パック"),
            new NavItem(AppScreen.PresentationMode, "プレゼンモード"),
        ];
    }

    /// <summary>
    /// 一生鑑定書に出す行。プロプレミアム以外は空を返す。
    /// </summary>
    public static IReadOnlyList<ReadingLineDto> BuildLifetimeReportLines(FengshuiChart chart, IFengshuiCalculationEngine engine)
    {
        // Returns no lines outside the premium edition, whoever calls it.
        if (!AppEdition.IsPremium)
        {
            return [];
        }
        return FengshuiLifetimeReportLines.Build(chart, engine);
    }

    /// <summary>インスタンス版（エンジン付き）。</summary>
    private IReadOnlyList<ReadingLineDto> BuildLifetimeReportLines(FengshuiChart chart) => BuildLifetimeReportLines(chart, _engine);

    /// <summary>
    /// 鑑定書の基本行に続く「拡張章」の行。プロプレミアム以外は空を返す。
    /// </summary>
    public static IReadOnlyList<ReadingLineDto> BuildPremiumChapterLines(FengshuiChart chart, IFengshuiCalculationEngine engine)
    {
        if (!AppEdition.IsPremium)
        {
            return [];
        }
        return FengshuiPremiumChapterLines.Build(chart, engine);
    }

    /// <summary>PDF出力時の帳票行：基本鑑定＋（一生鑑定書ならさらに一生運）＋（プロプレミアムなら拡張章）。</summary>
    private IReadOnlyList<ReadingLineDto> BuildExportLines(FengshuiChart chart, ReportExportKind kind, bool lifetime)
    {
        // In the standard edition every kind gets the base rows. In premium, lifetime adds
        // lifetime and chapter rows, standard adds chapter rows, and summary or detail get the
        // base rows only.
        var lines = BuildReportLines(chart);
        if (!AppEdition.IsPremium)
        {
            // プロ版：基本行のみ
            return lines;
        }
        if (lifetime)
        {
            // プロプレミアム版：一生鑑定書は一生運＋拡張章まで含める
            return lines.Concat(BuildLifetimeReportLines(chart)).Concat(BuildPremiumChapterLines(chart, _engine)).ToList();
        }
        return kind == ReportExportKind.Standard
            ? lines.Concat(BuildPremiumChapterLines(chart, _engine)).ToList()
            : lines;
    }

    // ---- ライブ鑑定コックピット ------------------------------------

    public LiveCockpitViewModel LiveCockpit { get; }

    private void RefreshLiveCockpit()
    {
        if (LiveCockpit is null)
        {
            return;
        }
        // Office screens are refreshed first, with the same chart.
        RefreshOfficeScreens();   // 業務画面も同じ命式に追従させる
        var chart = _lastChart;
        var customerId = "";
        // A customer id is passed only in premium, and only when the selected customer's name and
        // birth date match the chart input; otherwise an empty id is passed.
        if (AppEdition.IsPremium && chart is not null)
        {
            var customer = SelectedCustomer;
            if (customer is not null && customer.DisplayName == chart.Input.DisplayName
                && customer.BirthDate == chart.Input.BirthDate)
            {
                customerId = customer.CustomerId;
            }
        }
        // Editor text is preferred over generated text.
        LiveCockpit.SetChart(chart, customerId, ReadingEditorText ?? PreviewText);
    }

    // ---- 一生運気カーブ --------------------

    /// <summary>プロプレミアム：一生運気カーブの点（命式変更時に1回だけ作り、以後はキャッシュを返す）。</summary>
    public IReadOnlyList<LifetimeCurvePoint> LifetimeCurvePoints
    {
        get
        {
            // Empty outside the premium edition or without a chart.
            if (!AppEdition.IsPremium || _lastChart is null)
            {
                return [];
            }
            // Rebuilt only when the chart instance has changed since the last computation, so the
            // first read after each change pays the cost.
            if (!ReferenceEquals(_curveChart, _lastChart))
            {
                _curvePoints = FengshuiLifetimeCurve.Compute(_lastChart, _engine);
                _curveChart = _lastChart;
            }
            return _curvePoints;
        }
    }

    /// <summary>曲線の読み取りヒント（吉凶の判断は行わない）。</summary>
    public string LifetimeCurveSummary
    {
        get
        {
            var points = LifetimeCurvePoints;
            if (points.Count == 0)
            {
                return "鑑定を実行すると、一生運気カーブが表示されます。";
            }
            // Counted over the 101 points: levels 4 and 5 are high and 1 and 2 are low, so level 3
            // counts in neither.
            var high = points.Count(p => p.Level >= 4);
            var low = points.Count(p => p.Level <= 2);
            return $"0〜100歳の101年のうち、一致度4以上の年が{high}年、2以下の年が{low}年です。" +
                   "独自指標：その年の流年中宮の九星の定位方位・太歳・歳破の3つが、本命卦の吉方（生気・天医・延年・伏位）に当たる度合いを、独自に5段階へ数えたものです。吉凶の宣告ではなく、方位を整える時期を見渡すための目安としてお使いください。";
        }
    }

    /// <summary>鑑定確定時にプレミアム表示を同期する。</summary>
    private void RefreshPremiumViews()
    {
        // Raising these notifications makes bound views re-read the curve, which is then
        // recomputed lazily for the new chart.
        OnPropertyChanged(nameof(LifetimeCurvePoints));
        OnPropertyChanged(nameof(LifetimeCurveSummary));
        RefreshLiveCockpit();
    }

    // ==================================================================
    // 業務画面（メール鑑定パック・プレゼンモード）
    // ==================================================================

    public MailReadingPackViewModel MailReadingPack { get; }
    public PresentationModeViewModel Presentation { get; }

    /// <summary>PDF意匠の選択肢。プレミアムは限定テーマを2つ追加する。</summary>
    public IReadOnlyList<ReportDesignThemeInfo> PdfDesignThemeOptions
    {
        get
        {
            // The standard edition gets the base list as it is. Premium gets a copy with two extra
            // theme ids appended, and the base list is left unchanged.
            if (!AppEdition.IsPremium)
            {
                return DesignThemeOptions;
            }
            var list = DesignThemeOptions.ToList();
            // プレミアム限定テーマ
            list.Add(new ReportDesignThemeInfo("hisui-midori", "翡翠緑（プレミアム限定）"));
            list.Add(new ReportDesignThemeInfo("shu-urushi", "朱漆（プレミアム限定）"));
            return list;
        }
    }

    private string ResolveCurrentCustomerId()
    {
        // Same matching rule as RefreshLiveCockpit: premium, a chart, and a selected customer
        // whose name and birth date match; otherwise empty.
        if (!AppEdition.IsPremium)
        {
            return "";
        }
        var chart = _lastChart;
        if (chart is null)
        {
            return "";
        }
        var c = SelectedCustomer;
        if (c is not null && c.DisplayName == chart.Input.DisplayName
            && c.BirthDate == chart.Input.BirthDate)
        {
            return c.CustomerId;
        }
        return "";
    }

    /// <summary>業務画面へ現在の命式と対象者情報を渡す。</summary>
    private void RefreshOfficeScreens()
    {
        // Returns until both child view models exist.
        if (MailReadingPack is null || Presentation is null)
        {
            return;
        }
        // The mail pack also receives the rule-set id, and the customer id only when it matches
        // the chart.
        MailReadingPack.SetChart(_lastChart, SelectedRuleSetId, ResolveCurrentCustomerId());
        Presentation.SetChart(_lastChart);
    }

    [RelayCommand]
    private void OpenPresentationMode()
    {
        // The standard edition ignores this command.
        if (!AppEdition.IsPremium)
        {
            return;   // プロ版では画面へ遷移しない
        }
        SelectedScreen = AppScreen.PresentationMode;
    }

    [RelayCommand]
    private void ExitPresentationMode()
    {
        // Leaving presentation mode always returns to the live cockpit.
        SelectedScreen = AppScreen.LiveCockpit;
    }

    /// <summary>メール鑑定パック：テンプレートの保存先が登録されていないときの空実装（既定テンプレートを返す）。</summary>
    private sealed class NullMailTemplateStore : IMailTemplateStore
    {
        /// <summary>
        /// Always serves the default templates, and saves are discarded.
        /// </summary>
        public MailTemplateSet Load() => MailTemplateSet.Default;

        public void Save(MailTemplateSet templates)
        {
        }
    }

    /// <summary>メール鑑定パック：PDFエクスポータが登録されていないときの空実装。</summary>
    private sealed class NullMailReadingPdfExporter : IMailReadingPdfExporter
    {
        /// <summary>
        /// Reports the missing exporter through the message, with an empty path and zero counts,
        /// instead of throwing.
        /// </summary>
        public MailReadingPdfResult Export(MailReadingPdfRequest request) => new(
            "", 0L, 0, 0, DateTimeOffset.Now, "メール鑑定PDFのエクスポータが登録されていません。");
    }

    /// <summary>鑑定書スタジオ：レイアウトの保存先が登録されていないときの空実装（保存済みレイアウトなし）。</summary>
    private sealed class NullReportLayoutStore : IReportLayoutStore
    {
        /// <summary>
        /// There is never a saved layout, and saves are discarded.
        /// </summary>
        public ReportLayoutSettings? Load() => null;

        public void Save(ReportLayoutSettings settings)
        {
        }
    }

    /// <summary>ライブ鑑定コックピット：メモの保存先が登録されていないときの空実装。</summary>
    private sealed class NullCockpitNoteStore : ICockpitNoteStore
    {
        /// <summary>
        /// Keeps no notes: loading returns an empty list and every write is ignored.
        /// </summary>
        public IReadOnlyList<CockpitNoteEntry> Load(string customerId) => [];

        public void Append(string customerId, CockpitNoteEntry entry)
        {
        }

        public void Update(string customerId, CockpitNoteEntry entry)
        {
        }

        public void Delete(string customerId, string entryId)
        {
        }

        public void DeleteAll(string customerId)
        {
        }
    }
}
