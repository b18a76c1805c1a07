/*
 * Runs a reading for the charted client under the chosen category's theme. It shapes the result
 * into a mail draft near the target length, then exports that draft with filled greeting, closing
 * and disclaimer templates as a PDF. SetChart must come before GenerateDraft: it caches the birth
 * profile and a subject key, and clears the draft whenever the customer or key changes, as changing
 * the category or target length does. ExportPdf
 * refuses a blank draft, so a draft from an earlier client cannot be exported. Every command first
 * checks the premium edition; otherwise it only sets a status message.
 */
using System.Collections.Generic;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FengshuiPro.Application.Operations;
using FengshuiPro.Application.Readings;
using FengshuiPro.Core.Domain;
using FengshuiPro.Presentation.Navigation;
using FortuneKit.Application.Operations;

namespace FengshuiPro.Presentation.ViewModels;

/// <summary>
/// メール鑑定パック: 対象者の鑑定を用途別テーマで実行し、目標文字数（800〜3000字）に合わせた
/// ドラフトを生成し、定型文と結合してPDF化する画面。
/// </summary>
public sealed partial class MailReadingPackViewModel : ObservableObject
{
    /// <summary>
    /// プロプレミアム版限定であることを伝える案内。<see cref="AppEdition.IsPremium"/>が偽のとき、
    /// 各コマンドは処理を行わずにこの文を表示する。
    /// </summary>
    public const string PremiumOnlyMessage = "メール鑑定パックはプロプレミアム版限定の機能です。";

    private readonly ExecuteReadingUseCase _executeReading;
    private readonly IMailTemplateStore _templateStore;
    private readonly IMailReadingPdfExporter _pdfExporter;
    private readonly IPractitionerProfileStore _profileStore;

    private BirthProfile? _profile;

    public MailReadingPackViewModel(
        ExecuteReadingUseCase executeReading,
        IMailTemplateStore templateStore,
        IMailReadingPdfExporter pdfExporter,
        IPractitionerProfileStore profileStore)
    {
        _executeReading = executeReading;
        _templateStore = templateStore;
        _pdfExporter = pdfExporter;
        _profileStore = profileStore;

        // Outside the premium edition the store is never read and the defaults are used. The
        // backing fields are assigned directly, so no change notifications fire during
        // construction.
        var templates = AppEdition.IsPremium ? _templateStore.Load() : MailTemplateSet.Default;
        _greetingTemplate = templates.Greeting;
        _closingTemplate = templates.Closing;
        _disclaimerTemplate = templates.Disclaimer;
    }

    public IReadOnlyList<MailDraftBuilder.CategoryOption> Categories => MailDraftBuilder.Categories;

    /// <summary>
    /// The default TargetChars of 1600 is one of these options, so a bound picker starts on a valid
    /// entry.
    /// </summary>
    public IReadOnlyList<int> TargetCharOptions { get; } = new[] { 800, 1200, 1600, 2000, 2500, 3000 };

    [ObservableProperty]
    private string _selectedCategoryId = MailDraftBuilder.Categories[0].Id;

    [ObservableProperty]
    private int _targetChars = 1600;

    [ObservableProperty]
    private string _addressee = "";

    [ObservableProperty]
    private string _draftText = "";

    [ObservableProperty]
    private int _charCount;

    [ObservableProperty]
    private string _greetingTemplate;

    [ObservableProperty]
    private string _closingTemplate;

    [ObservableProperty]
    private string _disclaimerTemplate;

    [ObservableProperty]
    private string _status = "対象者を選び、鑑定を実行してから「ドラフトを生成」を押してください。";

    [ObservableProperty]
    private string _templateStatus;

    /// <summary>
    /// This is computed from _profile and has no notifying setter, so every SetChart path raises
    /// its change notice by hand.
    /// </summary>
    public bool HasChart => _profile is not null;

    // 鑑定結果の本文そのものはキーに含めない（生成するたびに結果テキストが変わるため）。
    // キーは対象者の署名（氏名・生年月日・性別・流派ID）で行う設計。
    private string _ruleSetId = "FENGSHUI_STANDARD";
    private string _customerId = "";
    private string _subjectKey = "";

    public void SetChart(FengshuiChart? chart, string ruleSetId, string customerId)
    {
        // Clearing the profile and both keys here makes a later premium call treat any chart as a
        // new subject.
        if (!AppEdition.IsPremium)
        {
            // スタンダード版ではドラフト生成の入口（ビューに依存せず）をViewModel側でも閉じておく。
            _profile = null;
            _customerId = "";
            _subjectKey = "";
            OnPropertyChanged(nameof(HasChart));
            return;
        }

        _profile = chart?.Input;
        if (!string.IsNullOrWhiteSpace(ruleSetId))
        {
            _ruleSetId = ruleSetId;
        }

        // The key joins name, yyyyMMdd birth date, gender and rule set with pipes, for example
        // "A|19900401|…|FENGSHUI_STANDARD". A null chart yields an empty key.
        var subjectKey = chart is null ? "" : $"{chart.Input.DisplayName}|{chart.Input.BirthDate:yyyyMMdd}|{chart.Input.Gender}|{_ruleSetId}";

        // 対象者／条件が切り替わったらパックは空きに戻して再生成を促す（古い鑑定のパックの使い回しを防ぐ）
        if (!string.Equals(_customerId, customerId, System.StringComparison.Ordinal)
            || !string.Equals(_subjectKey, subjectKey, System.StringComparison.Ordinal))
        {
            // The notice is shown only when a draft existed. Switching between charts while the
            // draft is empty changes the status silently.
            if (!string.IsNullOrEmpty(DraftText))
            {
                Status = "対象者が切り替わりました。「ドラフトを生成」を押してから出力してください。";
            }

            DraftText = "";
            CharCount = 0;
        }

        // Both keys are stored after the comparison, so the next call is compared against this
        // chart.
        _customerId = customerId;
        _subjectKey = subjectKey;
        OnPropertyChanged(nameof(HasChart));

        if (chart is null)
        {
            return;
        }

        // The addressee is overwritten only when it is blank or still holds the last auto-filled
        // name. Example: auto-filled "A", then chart B gives "B"; if the user had typed "A-sama",
        // it survives the switch.
        if (string.IsNullOrWhiteSpace(Addressee) || Addressee == _autoFilledAddressee)
        {
            Addressee = chart.Input.DisplayName;
            _autoFilledAddressee = chart.Input.DisplayName;
        }
    }

    private string? _autoFilledAddressee;

    // 用途・目標文字数が変わったらパックを空きに戻す（別の用途で生成した本文の出力を防ぐ）
    partial void OnSelectedCategoryIdChanged(string value) => ClearDraftForNewSettings();

    partial void OnTargetCharsChanged(int value) => ClearDraftForNewSettings();

    private void ClearDraftForNewSettings()
    {
        if (!string.IsNullOrEmpty(DraftText))
        {
            Status = "用途または目標文字数が変わりました。「ドラフトを生成」を押してから出力してください。";
        }

        DraftText = "";
        CharCount = 0;
    }

    [RelayCommand]
    private void GenerateDraft()
    {
        if (!AppEdition.IsPremium)
        {
            Status = PremiumOnlyMessage;
            return;
        }

        if (_profile is null)
        {
            Status = "鑑定実行後にドラフトを生成できます。";
            return;
        }

        var category = MailDraftBuilder.ResolveCategory(SelectedCategoryId);
        try
        {
            var request = new ReadingRequest(
                _profile.DisplayName,
                _profile.BirthDate,
                _profile.BirthTime,
                _profile.Gender,
                _ruleSetId,
                category.ReadingTheme);

            // The reading runs again on every press, so repeated generation can produce different
            // text.
            var result = _executeReading.Execute(request);
            var build = MailDraftBuilder.Build(result.ReadingText, category.Id, TargetChars);
            // DraftText and CharCount change only after both calls succeed; on failure the
            // previous draft stays.
            DraftText = build.Text;
            CharCount = build.CharCount;
            // The range check is inclusive at both bounds reported by the builder.
            var inRange = build.CharCount >= build.LowerBound && build.CharCount <= build.UpperBound;
            Status = $"「{category.Label}」のドラフトを生成しました（本文 {build.CharCount}字・目標 {TargetChars}字の{(inRange ? "範囲内" : "範囲外")}・節 {build.UsedHeadings.Count}件）。";
        }
        catch (System.Exception ex)
        {
            Status = "ドラフトの生成に失敗しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void SaveTemplates()
    {
        if (!AppEdition.IsPremium)
        {
            TemplateStatus = PremiumOnlyMessage;
            return;
        }

        // The store is read only in the constructor, while ExportPdf uses the
        // edited fields directly.
        _templateStore.Save(new MailTemplateSet(GreetingTemplate, ClosingTemplate, DisclaimerTemplate));
        TemplateStatus = "定型文テンプレートを保存しました。次回以降のドラフト生成から使えます。";
    }

    [RelayCommand]
    private void ExportPdf()
    {
        if (!AppEdition.IsPremium)
        {
            Status = PremiumOnlyMessage;
            return;
        }

        // This guard, together with clearing the draft on a subject, category or length change, is
        // what blocks exporting a stale pack.
        if (string.IsNullOrWhiteSpace(DraftText))
        {
            Status = "先に「ドラフトを生成」してください。";
            return;
        }

        var category = MailDraftBuilder.ResolveCategory(SelectedCategoryId);
        // The name comes first from the trimmed addressee, then from the profile's name, then from
        // the fixed fallback.
        var name = !string.IsNullOrWhiteSpace(Addressee) ? Addressee.Trim() : _profile?.DisplayName ?? "お客様";

        // This replaces every placeholder occurrence, and a null template becomes empty. Example:
        // "{customerName}様 {category}" with name "A" gives "A様" followed by the category label.
        string Fill(string template) => (template ?? "")
            .Replace("{customerName}", name)
            .Replace("{category}", category.Label);

        try
        {
            var outputDirectory = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                "FengshuiPro",
                "Exports",
                "メール鑑定パック");

            // The practitioner profile is loaded at each export, so recent profile edits are
            // included.
            var profile = _profileStore.Load();

            var request = new MailReadingPdfRequest(
                name,
                category.Label,
                TargetChars,
                DraftText,
                Fill(GreetingTemplate),
                Fill(ClosingTemplate),
                Fill(DisclaimerTemplate),
                outputDirectory,
                profile);

            var result = _pdfExporter.Export(request);
            // The exporter's message and the output path are joined on separate lines.
            Status = result.Message + "\n" + result.OutputPath;
        }
        catch (System.Exception ex)
        {
            // Any exception from the profile load or the export ends up in the status text instead
            // of propagating to the view.
            Status = "PDF作成でエラーが発生しました: " + ex.Message;
        }
    }
}
