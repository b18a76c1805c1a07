/*
 * Drives the paid-edition live consultation screen: SetChart takes a chart, a customer id and the
 * full reading text, fills the summary lines from the chart and from one snapshot built for
 * NowProvider's date, then rebuilds the themed sections and the customer's note history. The
 * selected theme filters the reading text's sections by heading keywords, and changing the theme
 * re-runs that filter. A single Stopwatch times the session, and its elapsed seconds go into each
 * newly saved note. Notes pass through the note store keyed by the current customer id, and each
 * successful save, edit or delete reloads the history from the store.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using FengshuiPro.Application.Operations;
using FengshuiPro.Application.Readings;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FengshuiPro.Presentation.Navigation;

using FortuneKit.Domain;
using FortuneKit.Presentation.Services;

namespace FengshuiPro.Presentation.ViewModels;

/// <summary>ライブ鑑定コックピット（プロプレミアム版限定の機能）。</summary>
public sealed partial class LiveCockpitViewModel : ObservableObject
{
    /// <summary>
    /// Shown in NoteStatus whenever a note action or the history load runs outside the premium
    /// edition.
    /// </summary>
    public const string PremiumOnlyMessage = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";

    private readonly IFengshuiCalculationEngine _engine;
    private readonly ICockpitNoteStore _noteStore;
    /// <summary>
    /// Optional; when it is null, DeleteSelectedNote deletes without asking.
    /// </summary>
    private readonly IConfirmationDialog? _confirmationDialog;
    /// <summary>
    /// Shared by the timer commands, Tick and SaveNoteToHistory; it keeps accumulating across Stop
    /// and Start until ResetTimer.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Null until SetChart receives a chart in the premium edition; the summary lines and sections
    /// are filled only while it is set.
    /// </summary>
    private FengshuiChart? _chart;

    /// <summary>
    /// Replaceable so that the date used for the snapshot and for today's line can be fixed; the
    /// default reads the local date each time it is called.
    /// </summary>
    public Func<DateOnly> NowProvider { get; set; } = () => DateOnly.FromDateTime(DateTime.Now);

    public LiveCockpitViewModel(IFengshuiCalculationEngine engine, ICockpitNoteStore noteStore,
        IConfirmationDialog? confirmationDialog = null)
    {
        _engine = engine;
        _noteStore = noteStore;
        _confirmationDialog = confirmationDialog;
        ThemeLabels = ThemeFilters.Select(t => t.Label).ToList();
        Sections = new ObservableCollection<CockpitReadingSection>();
        NoteHistory = new ObservableCollection<CockpitNoteListItem>();
        // The backing field is set directly, so OnSelectedThemeChanged does not run here and
        // Sections stays empty until SetChart supplies reading text.
        _selectedTheme = ThemeLabels[0];
    }

    public IReadOnlyList<string> ThemeLabels { get; }
    public ObservableCollection<CockpitReadingSection> Sections { get; }
    public ObservableCollection<CockpitNoteListItem> NoteHistory { get; }

    [ObservableProperty] private bool _hasChart;
    [ObservableProperty] private string _customerName = "";
    [ObservableProperty] private string _summaryLine = "顧客を選び、鑑定を実行すると要約が表示されます。";
    [ObservableProperty] private string _birthLine = "";
    [ObservableProperty] private string _guaLine = "";
    [ObservableProperty] private string _directionsLine = "";
    [ObservableProperty] private string _thisYearLine = "";
    [ObservableProperty] private string _thisMonthLine = "";
    [ObservableProperty] private string _periodLine = "";
    [ObservableProperty] private string _todayLine = "";
    [ObservableProperty] private bool _isFiveYellowCenterYear;
    [ObservableProperty] private string _selectedTheme;
    [ObservableProperty] private string _noteText = "";
    [ObservableProperty] private string _noteStatus = "鑑定メモを入力し、「メモを履歴に保存」で保存できます。";
    [ObservableProperty] private CockpitNoteListItem? _selectedNote;
    [ObservableProperty] private string _editingEntryId = "";
    [ObservableProperty] private string _elapsedLabel = "00:00";
    [ObservableProperty] private bool _isTimerRunning;

    /// <summary>
    /// Key for the note store and for detecting a customer switch in SetChart; an empty value
    /// blocks saving and history loading.
    /// </summary>
    private string _customerId = "";
    /// <summary>
    /// Split into headed sections by RefreshSections; when it is empty, Sections stays empty.
    /// </summary>
    private string _readingText = "";

    public void SetChart(FengshuiChart chart, string customerId, string readingText)
    {
        // 顧客切り替え時はメモ帳・選択状態・タイマーを白紙にする（プレゼン進行メモが別の方の履歴へ誤保存されるのを防ぐ）
        if (!string.Equals(_customerId, customerId, StringComparison.Ordinal))
        {
            // The comparison is against the previous id, so calling SetChart again for the same
            // customer keeps the draft, the selection and a running timer.
            ResetTimer();
            NoteText = "";
            EditingEntryId = "";
            SelectedNote = null;
        }

        // Outside the premium edition the chart, id and text are all dropped, so the branch below
        // clears every line and RefreshNoteHistory reports the premium-only message.
        _chart = AppEdition.IsPremium ? chart : null!;
        _customerId = AppEdition.IsPremium ? customerId : "";
        _readingText = AppEdition.IsPremium ? (readingText ?? "") : "";
        HasChart = _chart is not null;
        if (_chart is null)
        {
            SummaryLine = "顧客を選び、鑑定を実行すると要約が表示されます。";
            CustomerName = "";
            BirthLine = "";
            GuaLine = "";
            DirectionsLine = "";
            ThisYearLine = "";
            ThisMonthLine = "";
            PeriodLine = "";
            TodayLine = "";
            IsFiveYellowCenterYear = false;
            Sections.Clear();
        }
        else
        {
            var gua = _chart.Gua;
            var ba = _chart.BaZhai;
            CustomerName = _chart.Input.DisplayName;
            // Gender values other than Female and Male fall through to 性別未指定.
            BirthLine = $"{_chart.Input.BirthDate:yyyy年M月d日}生まれ・"
                        + (_chart.Input.Gender == Gender.Female ? "女性" : _chart.Input.Gender == Gender.Male ? "男性" : "性別未指定");
            GuaLine = $"本命卦 {gua.KuaNumber}・{gua.Trigram.Kanji()}（{gua.HomeDirection.Kanji()}）／{gua.Group.Label()}・五行 {gua.Element.Kanji()}";
            DirectionsLine = "吉方："
                + string.Join("　", ba.FourAuspicious.Select(d => $"{d.Star.Kanji()}＝{d.Direction.Kanji()}"))
                + "／凶方："
                + string.Join("　", ba.FourInauspicious.Select(d => $"{d.Star.Kanji()}＝{d.Direction.Kanji()}"));

            var today = NowProvider();
            // The year, month, period and today lines all come from this one snapshot for the same
            // date.
            var snapshot = FengshuiCockpitSnapshotBuilder.Build(_chart, _engine, today);
            var annual = snapshot.Annual;
            // True only when the annual centre star is exactly 5.
            IsFiveYellowCenterYear = annual.CenterStar == 5;
            ThisYearLine = $"{snapshot.FengshuiYear}年（立春から）　流年中宮{annual.CenterStar}・{NineStarBoards.ShortName(annual.CenterStar)}。"
                           + $"太歳{annual.GrandDuke.Kanji()}（{annual.GrandDukeStar.Kanji()}）・歳破{annual.YearBreaker.Kanji()}（{annual.YearBreakerStar.Kanji()}）・五黄{annual.FiveYellowLabel}。"
                           + $"活かす方位は{annual.HighlightDirection.Kanji()}（{annual.HighlightStar.Kanji()}）。";
            var month = snapshot.Month;
            // When no auspicious direction is left for the month, a fixed sentence replaces the
            // list instead of printing an empty one.
            ThisMonthLine = $"{month.Title}　月中宮{month.CenterStar}・{NineStarBoards.ShortName(month.CenterStar)}、五黄{month.FiveYellowLabel}。"
                            + (month.UsableAuspicious.Count == 0
                                ? "この月は吉方がすべて太歳・歳破・五黄に重なります。"
                                : "使える吉方：" + string.Join("　", month.UsableAuspicious.Select(d => $"{d.Star.Kanji()}＝{d.Direction.Kanji()}")));
            PeriodLine = $"三元九運は{snapshot.Period}運（中宮{snapshot.Period}・{NineStarBoards.ShortName(snapshot.Period)}）。";
            // A mark of ・ means there is nothing to report, so the line leaves out the mark and
            // the note and shows 特記なし.
            TodayLine = snapshot.Today.Mark != "・"
                ? $"{snapshot.Today.Mark}　{today:M月d日}（{snapshot.Today.Branch}の日）　{snapshot.Today.Note}"
                : $"{today:M月d日}（{snapshot.Today.Branch}の日）　特記なし";
            // Built after CustomerName and GuaLine are assigned, because it reads both of them.
            SummaryLine = $"{CustomerName} 様　{GuaLine}";
            RefreshSections();
        }

        // Runs in both branches, so clearing the chart also clears or reloads the note list.
        RefreshNoteHistory();
    }

    [RelayCommand]
    private void SelectTheme(string theme) => SelectedTheme = theme;

    /// <summary>
    /// The generated hook fires only when the value actually changes, so choosing the current theme
    /// again does nothing.
    /// </summary>
    partial void OnSelectedThemeChanged(string value) => RefreshSections();

    private void RefreshSections()
    {
        Sections.Clear();
        if (!AppEdition.IsPremium || string.IsNullOrWhiteSpace(_readingText))
        {
            return;
        }

        // For a label not in ThemeFilters, FirstOrDefault returns the default tuple, whose
        // Headings is null, so the ?? falls back to the 総合 keywords.
        var filter = ThemeFilters.FirstOrDefault(t => t.Label == SelectedTheme).Headings
                     ?? ThemeFilters[0].Headings;
        foreach (var (heading, text) in ReadingTextSections.Split(_readingText))
        {
            // A section is kept when its heading contains any keyword as an ordinal substring, and
            // sections keep their order from the reading text; for example, under 吉方位 a heading
            // that contains 方位別 matches.
            if (!string.IsNullOrWhiteSpace(text) && filter.Any(k => heading.Contains(k, StringComparison.Ordinal)))
            {
                Sections.Add(new CockpitReadingSection(heading, text));
            }
        }
    }

    private void RefreshNoteHistory()
    {
        NoteHistory.Clear();
        if (!AppEdition.IsPremium)
        {
            NoteStatus = PremiumOnlyMessage;
            return;
        }

        if (string.IsNullOrWhiteSpace(_customerId))
        {
            NoteStatus = "顧客を選ぶと、その方の鑑定メモ履歴を表示します。";
            return;
        }

        try
        {
            // Entries are shown newest first, whatever order the store returns them in.
            foreach (var entry in _noteStore.Load(_customerId).OrderByDescending(e => e.SavedAt))
            {
                // The last argument is the display text: local save time, theme and formatted
                // elapsed time on the first line, then the note body.
                NoteHistory.Add(new CockpitNoteListItem(
                    entry.EntryId, entry.SavedAt, entry.Theme, entry.ElapsedSeconds, entry.Text,
                    $"{entry.SavedAt.ToLocalTime():yyyy/MM/dd HH:mm}（{entry.Theme}・{FormatElapsed(entry.ElapsedSeconds)}）\n{entry.Text}"));
            }

            NoteStatus = NoteHistory.Count == 0 ? "この方の鑑定メモ履歴はまだありません。" : $"この方の鑑定メモ履歴 {NoteHistory.Count} 件。";
        }
        catch
        {
            // Any exception from the store ends up here; items added before the failure stay in
            // the list.
            NoteStatus = "鑑定メモ履歴を読み込めませんでした。";
        }
    }

    [RelayCommand]
    private void StartTimer()
    {
        // A second Start while running is ignored; starting after StopTimer continues from the
        // stopped total.
        if (!AppEdition.IsPremium || _stopwatch.IsRunning)
        {
            return;
        }

        _stopwatch.Start();
        IsTimerRunning = true;
        Tick();
    }

    [RelayCommand]
    private void StopTimer()
    {
        _stopwatch.Stop();
        IsTimerRunning = false;
        // Refreshes the label to the exact stopped total.
        Tick();
    }

    [RelayCommand]
    private void ResetTimer()
    {
        // Zeroing Elapsed also turns Tick into a no-op until the next StartTimer.
        _stopwatch.Reset();
        IsTimerRunning = false;
        ElapsedLabel = FormatElapsed(0);
    }

    /// <summary>表示中のタイマーから呼びつづける（一度も計測していなければ何もしない）。</summary>
    public void Tick()
    {
        // After StopTimer the elapsed time is still above zero, so the frozen value is redrawn;
        // after ResetTimer nothing changes.
        if (_stopwatch.IsRunning || _stopwatch.Elapsed > TimeSpan.Zero)
        {
            // Seconds are truncated, so 125.9 s shows as 02:05.
            ElapsedLabel = FormatElapsed((int)_stopwatch.Elapsed.TotalSeconds);
        }
    }

    [RelayCommand]
    private void SaveNoteToHistory()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = PremiumOnlyMessage;
            return;
        }

        if (string.IsNullOrWhiteSpace(_customerId))
        {
            NoteStatus = "メモを保存する顧客が選択されていません。";
            return;
        }

        if (string.IsNullOrWhiteSpace(NoteText))
        {
            NoteStatus = "保存するメモを入力してください。";
            return;
        }

        try
        {
            // Elapsed is read before ResetTimer clears it below. The id is N- followed by 32 hex
            // digits from the Guid "N" format, so a note saved during an edit becomes a new entry.
            var entry = new CockpitNoteEntry(
                DateTimeOffset.Now, SelectedTheme, (int)_stopwatch.Elapsed.TotalSeconds,
                NoteText.Trim(), $"N-{Guid.NewGuid():N}");
            _noteStore.Append(_customerId, entry);
            NoteText = "";
            EditingEntryId = "";
            ResetTimer();
            RefreshNoteHistory();
            // Set after RefreshNoteHistory so that it replaces the count message written there.
            NoteStatus = $"{CustomerName} 様の鑑定メモを履歴に保存しました（{DateTime.Now:HH:mm}）。";
        }
        catch (Exception ex)
        {
            NoteStatus = $"メモの保存に失敗しました: {ex.Message}";
        }
    }

    [RelayCommand]
    private void BeginEditSelectedNote()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = PremiumOnlyMessage;
            return;
        }

        if (SelectedNote is null)
        {
            NoteStatus = "編集するメモを履歴から選択してください。";
            return;
        }

        EditingEntryId = SelectedNote.EntryId;
        // Changing the theme here also re-filters Sections to the note's theme.
        SelectedTheme = SelectedNote.Theme;
        NoteText = SelectedNote.Text;
        NoteStatus = "選択したメモを編集中です。修正後に「変更を保存」を押してください。";
    }

    [RelayCommand]
    private void UpdateSelectedNote()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = PremiumOnlyMessage;
            return;
        }

        if (string.IsNullOrWhiteSpace(_customerId) || string.IsNullOrWhiteSpace(EditingEntryId))
        {
            NoteStatus = "先に履歴から編集するメモを選択してください。";
            return;
        }

        if (string.IsNullOrWhiteSpace(NoteText))
        {
            NoteStatus = "メモ本文を空にはできません。";
            return;
        }

        // Looked up in the loaded history rather than in the store, so the original save time and
        // elapsed seconds can be carried over.
        var existing = NoteHistory.FirstOrDefault(x => x.EntryId == EditingEntryId);
        if (existing is null)
        {
            NoteStatus = "更新対象のメモが見つかりません。履歴を再読み込みしてください。";
            return;
        }

        try
        {
            // Only the theme and the text change; SavedAt, ElapsedSeconds and EntryId are kept, so
            // the entry's place in the history order stays the same.
            _noteStore.Update(_customerId, new CockpitNoteEntry(
                existing.SavedAt, SelectedTheme, existing.ElapsedSeconds, NoteText.Trim(), existing.EntryId));
            NoteText = "";
            EditingEntryId = "";
            RefreshNoteHistory();
            NoteStatus = "鑑定メモの変更を保存しました。";
        }
        catch (Exception ex)
        {
            NoteStatus = $"メモの更新に失敗しました: {ex.Message}";
        }
    }

    [RelayCommand]
    private void DeleteSelectedNote()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = PremiumOnlyMessage;
            return;
        }

        if (SelectedNote is null)
        {
            NoteStatus = "削除するメモを履歴から選択してください。";
            return;
        }

        if (_confirmationDialog is not null
            && !_confirmationDialog.Confirm("鑑定メモの削除", "選択した鑑定メモを削除します。元に戻せません。"))
        {
            // A declined dialog leaves the status and the editing fields untouched.
            return;
        }

        try
        {
            // Deletes by the selected item's id, which can differ from EditingEntryId; the editor
            // is cleared in both cases.
            _noteStore.Delete(_customerId, SelectedNote.EntryId);
            NoteText = "";
            EditingEntryId = "";
            RefreshNoteHistory();
            NoteStatus = "選択した鑑定メモを削除しました。";
        }
        catch (Exception ex)
        {
            NoteStatus = $"メモの削除に失敗しました: {ex.Message}";
        }
    }

    private static string FormatElapsed(int totalSeconds)
    {
        // Negative input clamps to zero, and hours appear only from one hour up: 125 gives 02:05,
        // 3725 gives 1:02:05.
        var t = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return t.Hours > 0 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
    }

    // テーマごとに、鑑定文（全文）の見出しから該当する節を振り分けるキーワード
    private static readonly (string Label, string[] Headings)[] ThemeFilters =
    [
        ("総合", ["本命卦の総論", "東西四命", "鑑定にあたって"]),
        ("吉方位", ["四吉方", "方位別"]),
        ("凶方位", ["四凶方"]),
        ("住まい・玄空", ["住まいと方位", "玄空飛星", "部屋別", "住まいの整え方"]),
        ("年運・三元九運", ["年運", "中宮星の巡り", "三元九運"]),
        ("テーマ別", ["テーマ別の深掘り", "分野別"]),
    ];
}
