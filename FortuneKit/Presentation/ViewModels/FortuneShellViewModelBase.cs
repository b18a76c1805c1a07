using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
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

    protected virtual string? BuildSocialPostTopicSummary() => null;

    protected virtual IReadOnlyList<string>? SocialPostHashtagSeeds => null;

    protected virtual IReadOnlyList<string>? SocialPostForbiddenTerms => null;

    // ---- licence ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActivated), nameof(IsTrial), nameof(IsLocked), nameof(IsNavigationEnabled))]
    private LicenseStatus _licenseState = new(FortuneKit.Licensing.LicenseState.Trial, "");

    public bool IsActivated => LicenseState.IsActivated;

    public bool IsTrial => LicenseState.IsTrial;

    public bool IsLocked => LicenseState.IsLocked;

    public bool IsNavigationEnabled => !LicenseState.IsLocked;

    public void RefreshLicense() => LicenseState = _getLicenseStatus.Execute();

    // ---- diagnostics and start ----
    public ObservableCollection<string> DiagnosticsLines { get; } = new();

    public void RunDiagnostics()
    {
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
        AppState.MarkFirstRunCompleted();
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
        if (question.Length == 0) return;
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
        SocialPostStatus = result.UsedLocalModel ? "ローカルAIで作成しました。" : "オフライン文面で作成しました。";
    }
}
