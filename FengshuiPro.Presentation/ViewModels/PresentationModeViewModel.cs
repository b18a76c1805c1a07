/*
 * Builds the client-facing summary of one feng shui chart as display strings and two direction
 * lists. SetChart keeps the chart only when AppEdition.IsPremium is true, then calls
 * RefreshSummary, which either blanks everything or fills the life-trigram text, the direction
 * rows and the year and month text. The year and month figures come from
 * FengshuiCockpitSnapshotBuilder.Build, using the date from NowProvider. Theme switching runs
 * through the SelectTheme command, and the four IsTheme flags are re-announced whenever
 * SelectedTheme changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FengshuiPro.Presentation.Navigation;

namespace FengshuiPro.Presentation.ViewModels;

public sealed partial class PresentationModeViewModel : ObservableObject
{
    private readonly IFengshuiCalculationEngine _engine;
    /// <summary>
    /// Null before the first SetChart call and whenever the edition is not premium; RefreshSummary
    /// treats null as the blank state.
    /// </summary>
    private FengshuiChart? _chart;

    [ObservableProperty]
    private bool _hasChart;

    [ObservableProperty]
    private bool _isFiveYellowCenterYear;

    [ObservableProperty]
    private PresentationTheme _selectedTheme;

    /// <summary>
    /// Each option pairs a theme value with its label, so a view can pass the value as the
    /// SelectTheme command parameter.
    /// </summary>
    public IReadOnlyList<PresentationThemeOption> ThemeOptions { get; } = new[]
    {
        new PresentationThemeOption(PresentationTheme.ChartMap, "本命卦"),
        new PresentationThemeOption(PresentationTheme.DirectionGuide, "吉方位ガイド"),
        new PresentationThemeOption(PresentationTheme.ThisYear, "今年の風水"),
        new PresentationThemeOption(PresentationTheme.ThisMonth, "今月の流月盤"),
    };

    /// <summary>「いま」の取得（時計境界の差し込み口・テストで固定）。</summary>
    public Func<DateOnly> NowProvider { get; set; } = () => DateOnly.FromDateTime(DateTime.Now);

    [ObservableProperty]
    private string _customerName = "";

    [ObservableProperty]
    private string _guaHeadline = "";

    [ObservableProperty]
    private string _guaDetail = "";

    [ObservableProperty]
    private string _yearHeadline = "";

    [ObservableProperty]
    private string _yearDetail = "";

    [ObservableProperty]
    private string _monthHeadline = "";

    [ObservableProperty]
    private string _monthDetail = "";

    [ObservableProperty]
    private string _monthUsable = "";

    /// <summary>
    /// Both lists are get-only and cleared and refilled in place on every refresh, so existing
    /// bindings stay attached.
    /// </summary>
    public ObservableCollection<PresentationDirectionRow> AuspiciousRows { get; } = new();
    public ObservableCollection<PresentationDirectionRow> InauspiciousRows { get; } = new();

    public PresentationModeViewModel(IFengshuiCalculationEngine engine)
    {
        _engine = engine;
    }

    /// <summary>
    /// These flags are computed and not stored, so at most one of them is true at a time.
    /// </summary>
    public bool IsThemeChartMap => SelectedTheme == PresentationTheme.ChartMap;
    public bool IsThemeDirectionGuide => SelectedTheme == PresentationTheme.DirectionGuide;
    public bool IsThemeThisYear => SelectedTheme == PresentationTheme.ThisYear;
    public bool IsThemeThisMonth => SelectedTheme == PresentationTheme.ThisMonth;

    [RelayCommand]
    private void SelectTheme(PresentationTheme theme)
    {
        SelectedTheme = theme;
    }

    /// <summary>
    /// Without these notifications, views bound to the computed IsTheme flags would keep showing
    /// the old theme.
    /// </summary>
    partial void OnSelectedThemeChanged(PresentationTheme value)
    {
        OnPropertyChanged(nameof(IsThemeChartMap));
        OnPropertyChanged(nameof(IsThemeDirectionGuide));
        OnPropertyChanged(nameof(IsThemeThisYear));
        OnPropertyChanged(nameof(IsThemeThisMonth));
    }

    /// <summary>作戦室から「お客様向け」に入る。</summary>
    public void SetChart(FengshuiChart chart)
    {
        // In a non-premium edition the chart is dropped, so HasChart becomes false and every text
        // is emptied.
        _chart = AppEdition.IsPremium ? chart : null;
        HasChart = _chart is not null;
        CustomerName = _chart?.Input.DisplayName ?? "";
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        // The rows are cleared before the early return, so rows from a previous chart never
        // survive into the blank state.
        AuspiciousRows.Clear();
        InauspiciousRows.Clear();

        // Either condition leads to the same state: every text is empty and the five-yellow flag
        // is false.
        if (!AppEdition.IsPremium || _chart is null)
        {
            GuaHeadline = "";
            GuaDetail = "";
            YearHeadline = "";
            YearDetail = "";
            IsFiveYellowCenterYear = false;
            MonthHeadline = "";
            MonthDetail = "";
            MonthUsable = "";
            return;
        }

        var chart = _chart;
        var gua = chart.Gua;
        GuaHeadline = $"本命卦　{gua.KuaNumber}・{gua.Trigram.Kanji()}（{gua.HomeDirection.Kanji()}）";
        GuaDetail = $"{gua.Group.Label()}・五行 {gua.Element.Kanji()}　最良の方位（生気）{chart.BaZhai.Best.Direction.Kanji()}／最も慎重な方位（絶命）{chart.BaZhai.Worst.Direction.Kanji()}";

        foreach (var d in chart.BaZhai.FourAuspicious)
        {
            AuspiciousRows.Add(new PresentationDirectionRow(
                d.Direction.Kanji(), d.Star.Kanji(), d.Star.RankLabel(), d.Star.DomainText()));
        }

        foreach (var d in chart.BaZhai.FourInauspicious)
        {
            InauspiciousRows.Add(new PresentationDirectionRow(
                d.Direction.Kanji(), d.Star.Kanji(), d.Star.RankLabel(), d.Star.DomainText()));
        }

        // The date is read once per refresh, so the year and month boards stay fixed until
        // SetChart runs again.
        var now = NowProvider();
        var snapshot = FengshuiCockpitSnapshotBuilder.Build(chart, _engine, now);
        var annual = snapshot.Annual;
        // This is true only when the annual center star is exactly 5.
        IsFiveYellowCenterYear = annual.CenterStar == 5;
        YearHeadline = $"{snapshot.FengshuiYear}年（立春から）　流年中宮 {annual.CenterStar}・{NineStarBoards.ShortName(annual.CenterStar)}";
        YearDetail = $"太歳 {annual.GrandDuke.Kanji()}（{annual.GrandDukeStar.Kanji()}）　歳破 {annual.YearBreaker.Kanji()}（{annual.YearBreakerStar.Kanji()}）　五黄 {annual.FiveYellowLabel}　活かす方位 {annual.HighlightDirection.Kanji()}（{annual.HighlightStar.Kanji()}）";

        var month = snapshot.Month;
        MonthHeadline = $"{month.Title}　月中宮 {month.CenterStar}・{NineStarBoards.ShortName(month.CenterStar)}";
        MonthDetail = $"五黄の方位 {month.FiveYellowLabel}　三元九運は{snapshot.Period}運";
        // An empty list shows a fixed sentence in its place; otherwise each entry becomes
        // star＝direction, with entries joined by a full-width space, so two entries give a prefix,
        // then A＝B, then C＝D.
        MonthUsable = month.UsableAuspicious.Count == 0
            ? "今月は吉方がすべて太歳・歳破・五黄に重なります。"
            : "今月使える吉方　" + string.Join("　", month.UsableAuspicious.Select(d => $"{d.Star.Kanji()}＝{d.Direction.Kanji()}"));
    }
}
