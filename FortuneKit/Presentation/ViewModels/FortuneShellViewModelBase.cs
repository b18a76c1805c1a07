/*
 * Shell view model for product apps: derived classes supply names, the default profile, navigation
 * targets and assistant prompts, and this class wires them to injected use cases for licensing,
 * diagnostics, start routing, assistant chat, social-post drafts, manual activation, profile
 * editing and backup. Licence state starts as Trial with an empty detail; each change raises
 * IsActivated, IsTrial, IsLocked and IsNavigationEnabled, and StartWork and Activate read it right
 * after renewing it to pick a screen. CommunityToolkit.Mvvm generates the public properties and
 * commands from the attributed fields and methods, so _chatInput binds as ChatInput. LoadBranding,
 * LoadPdfSettings and RouteToStartScreen are not called here; derived classes decide when they
 * run.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
using FortuneKit.Pdf;
using FortuneKit.Presentation.Models;
using FortuneKit.Presentation.Services;

namespace FortuneKit.Presentation.ViewModels;

/// <summary>占術アプリ共通のシェル: ライセンス・診断・起動画面・AIアシスタント・紹介文・バックアップ・鑑定士プロフィール。</summary>
public abstract partial class FortuneShellViewModelBase : ObservableObject
{
    private readonly RunFirstDiagnosticsUseCase _runDiagnostics;
    private readonly GetStartupRouteUseCase _getStartupRoute;
    protected readonly IAppStateStore AppState;
    private readonly CreateManualActivationRequestUseCase _createManualActivation;
    private readonly GetLicenseStatusUseCase _getLicenseStatus;
    private readonly ActivateLicenseUseCase _activateLicense;
    protected readonly ISaveLocationPicker SaveLocationPicker;
    private readonly AskAiAssistantUseCase _askAiAssistant;
    private readonly CreateBackupUseCase _createBackup;
    protected readonly IPractitionerProfileStore ProfileStore;
    /// <summary>
    /// The only optional dependency: when it is null, GenerateSocialPostAsync only sets a status
    /// message saying the feature is unavailable.
    /// </summary>
    private readonly GenerateSocialPostUseCase? _generateSocialPost;

    protected FortuneShellViewModelBase(
        RunFirstDiagnosticsUseCase runDiagnostics, GetStartupRouteUseCase getStartupRoute, IAppStateStore appState,
        CreateManualActivationRequestUseCase createManualActivation, GetLicenseStatusUseCase getLicenseStatus,
        ActivateLicenseUseCase activateLicense, ISaveLocationPicker saveLocationPicker, AskAiAssistantUseCase askAiAssistant,
        CreateBackupUseCase createBackup, IPractitionerProfileStore profileStore, GenerateSocialPostUseCase? generateSocialPost)
    {
        _runDiagnostics = runDiagnostics;
        _getStartupRoute = getStartupRoute;
        AppState = appState;
        _createManualActivation = createManualActivation;
        _getLicenseStatus = getLicenseStatus;
        _activateLicense = activateLicense;
        SaveLocationPicker = saveLocationPicker;
        _askAiAssistant = askAiAssistant;
        _createBackup = createBackup;
        ProfileStore = profileStore;
        _generateSocialPost = generateSocialPost;
    }

    public abstract string ProductName { get; }

    protected abstract string DocumentsFolderName { get; }

    protected abstract PractitionerProfile DefaultProfile { get; }

    public abstract string AssistantIntroText { get; }

    public abstract string AssistantInputPlaceholder { get; }

    protected abstract void NavigateToActivation();

    protected abstract void NavigateToDashboard();

    protected abstract void NavigateToDiagnostics();

    protected virtual void OnDesignThemeChanged() { }

    protected abstract string BuildAssistantSystemPrompt(string question);

    /// <summary>
    /// These three hooks default to null and reach the social-post use case unchanged, so a derived
    /// class that overrides none of them sends three nulls.
    /// </summary>
    protected virtual string? BuildSocialPostTopicSummary() => null;

    protected virtual IReadOnlyList<string>? SocialPostHashtagSeeds => null;

    protected virtual IReadOnlyList<string>? SocialPostForbiddenTerms => null;

    // ---- licence ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActivated), nameof(IsTrial), nameof(IsLocked), nameof(IsNavigationEnabled))]
    private LicenseStatus _licenseState = new(FortuneKit.Licensing.LicenseState.Trial, "");

    /// <summary>
    /// Setting it never grants activation: any assignment asks the licence service again, so the
    /// value always follows the verified licence.
    /// </summary>
    public bool IsActivated
    {
        get => LicenseState.IsActivated;
        set => RefreshLicense();
    }

    public bool IsTrial => LicenseState.IsTrial;

    public bool IsLocked => LicenseState.IsLocked;

    public bool IsNavigationEnabled => !LicenseState.IsLocked;

    /// <summary>
    /// The generated LicenseState setter raises the four dependent properties only when the new
    /// status differs from the current one.
    /// </summary>
    public void RefreshLicense() => LicenseState = _getLicenseStatus.Execute();

    // ---- diagnostics and start ----
    public ObservableCollection<string> DiagnosticsLines { get; } = new();

    public void RunDiagnostics()
    {
        // Cleared first so a repeated run shows only the latest lines instead of appending them to
        // the previous ones.
        DiagnosticsLines.Clear();
        foreach (var line in _runDiagnostics.Execute().Lines)
        {
            DiagnosticsLines.Add(line);
        }
    }

    protected void RouteToStartScreen()
    {
        switch (_getStartupRoute.Execute())
        {
            case StartupRoute.FirstRunDiagnostics: NavigateToDiagnostics(); break;
            case StartupRoute.Activation: NavigateToActivation(); break;
            default: NavigateToDashboard(); break;
        }
    }

    [RelayCommand]
    private void StartWork()
    {
        // The first run is marked done before the licence check, so it is recorded whichever
        // screen follows.
        AppState.MarkFirstRunCompleted();
        // Re-read just before the check so the choice uses the service's current answer rather
        // than the Trial status the class starts with.
        RefreshLicense();
        if (IsActivated) NavigateToDashboard(); else NavigateToActivation();
    }

    // ---- assistant chat ----
    [ObservableProperty]
    private string _chatInput = "";

    [ObservableProperty]
    private string _recommendedAiMode = "";

    public ObservableCollection<ChatBubble> ChatMessages { get; } = new();

    [RelayCommand]
    private async Task SendChatAsync()
    {
        var question = ChatInput?.Trim() ?? "";
        // A null, empty or whitespace-only input is ignored and left in the box unchanged.
        if (question.Length == 0) return;
        // The box is cleared and the question bubble added before awaiting, so both show while the
        // answer is pending.
        ChatInput = "";
        ChatMessages.Add(new ChatBubble { IsUser = true, Text = question });
        var answer = await _askAiAssistant.ExecuteAsync(BuildAssistantSystemPrompt(question), question);
        RecommendedAiMode = answer.UsedLocalModel ? "ローカルAI" : "オフライン";
        ChatMessages.Add(new ChatBubble { Text = answer.Text });
    }

    // ---- social post ----
    [ObservableProperty]
    private string _socialPostDraftText = "";

    [ObservableProperty]
    private string _socialPostStatus = "";

    [RelayCommand]
    private async Task GenerateSocialPostAsync()
    {
        if (_generateSocialPost is null) { SocialPostStatus = "紹介文機能は利用できません。"; return; }
        var result = await _generateSocialPost.ExecuteAsync(BuildSocialPostTopicSummary(), SocialPostHashtagSeeds, SocialPostForbiddenTerms);
        SocialPostDraftText = result.Text;
        // The status names the source of the text, local model or offline wording, according to
        // UsedLocalModel.
        SocialPostStatus = result.UsedLocalModel ? "ローカルAIで作成しました。" : "オフライン文面で作成しました。";
    }

    // ---- status ----
    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private string _pdfStatusMessage = "";

    // ---- manual activation ----
    [ObservableProperty]
    private string _activationCodeInput = "";

    /// <summary>この端末の申請コード（製品名と、認証の照合に使う端末情報から作る）。</summary>
    public string ActivationRequestCode =>
        _activationRequestCode ??= _createManualActivation.Execute(ProductName, _createManualActivation.CurrentDeviceInfo).RequestCode;
    /// <summary>
    /// Cache behind ActivationRequestCode: filled on first read and never reset, so the code shown
    /// stays the same for this instance's lifetime.
    /// </summary>
    private string? _activationRequestCode;

    [RelayCommand]
    private void Activate()
    {
        // Null input becomes empty and outer spaces are trimmed; the returned status replaces
        // LicenseState whether or not the code was accepted, and its Detail becomes the status
        // message in both cases.
        LicenseState = _activateLicense.Execute(ActivationCodeInput?.Trim() ?? "");
        StatusMessage = LicenseState.Detail;
        if (IsActivated) NavigateToDashboard();
    }

    // ---- practitioner profile ----
    [ObservableProperty]
    private string _brandName = "";

    [ObservableProperty]
    private string _practitionerName = "";

    [ObservableProperty]
    private string _practitionerContact = "";

    /// <summary>保存済みのプロフィールを入力欄へ読み込む。</summary>
    protected void LoadBranding()
    {
        // Only brand, name and contact reach the input fields; the other properties of the loaded
        // profile are not kept.
        var profile = ProfileStore.Load();
        BrandName = profile.Brand;
        PractitionerName = profile.PractitionerName;
        PractitionerContact = profile.Contact;
    }

    /// <summary>入力欄の屋号・氏名・連絡先を既定プロフィールに重ねたもの（屋号が空なら既定の屋号）。</summary>
    protected PractitionerProfile CurrentProfile() => DefaultProfile with
    {
        Brand = string.IsNullOrWhiteSpace(BrandName) ? DefaultProfile.Brand : BrandName.Trim(),
        PractitionerName = PractitionerName?.Trim() ?? "",
        Contact = PractitionerContact?.Trim() ?? "",
    };

    [RelayCommand]
    private void SaveProfile()
    {
        // Properties other than brand, name and contact are written from DefaultProfile, not from
        // the profile that was loaded.
        ProfileStore.Save(CurrentProfile());
        StatusMessage = "鑑定士プロフィールを保存しました。";
    }

    // ---- PDF settings and design theme ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PdfSaveFolderDisplay))]
    private string? _pdfSaveFolder;

    [ObservableProperty]
    private bool _askPdfLocationEachTime;

    /// <summary>保存先（未設定ならドキュメント配下の製品フォルダ）。</summary>
    public string PdfSaveFolderDisplay => string.IsNullOrWhiteSpace(PdfSaveFolder)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), DocumentsFolderName)
        : PdfSaveFolder;

    protected void LoadPdfSettings() => PdfSaveFolder = AppState.LastPdfFolder;

    public IReadOnlyList<ReportDesignThemeInfo> DesignThemeOptions { get; } =
        ReportDesignThemes.All.Select(t => new ReportDesignThemeInfo(t.Id, t.DisplayName)).ToList();

    /// <summary>
    /// Defaults to the first theme, so ReportDesignThemes.All must be non-empty or construction
    /// throws.
    /// </summary>
    [ObservableProperty]
    private string _selectedDesignThemeId = ReportDesignThemes.All[0].Id;

    /// <summary>
    /// Generated hook, called only after the id actually changes; it forwards to the overridable
    /// OnDesignThemeChanged.
    /// </summary>
    partial void OnSelectedDesignThemeIdChanged(string value) => OnDesignThemeChanged();

    // ---- backup ----
    [ObservableProperty]
    private string _backupStatus = "";

    [RelayCommand]
    private async Task CreateBackupAsync()
    {
        // The picker opens at the displayed PDF folder; cancelling ends the command without
        // touching BackupStatus.
        var folder = SaveLocationPicker.PickFolder("バックアップの保存先を選択", PdfSaveFolderDisplay);
        if (folder is null) return;
        try
        {
            // The file is named from DocumentsFolderName and the local time to the second, so a
            // folder name of Foo gives Foo_yyyyMMdd_HHmmss.backup with the digits filled in.
            var result = await _createBackup.ExecuteAsync(Path.Combine(folder, $"{DocumentsFolderName}_{DateTime.Now:yyyyMMdd_HHmmss}.backup"));
            BackupStatus = $"バックアップを作成しました：{result.OutputPath}";
        }
        catch (Exception ex)
        {
            BackupStatus = "バックアップに失敗しました：" + ex.Message;
        }
    }
}
