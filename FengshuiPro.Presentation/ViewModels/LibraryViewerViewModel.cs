/*
 * Library viewer (premium): browses the prepared reading entries by category and keyword. With a
 * chart set, "this person only" keeps the entries whose title names the chart's trigram.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using FengshuiPro.Core.Domain;
using FengshuiPro.Presentation.Navigation;
using FengshuiPro.Text.Library;

namespace FengshuiPro.Presentation.ViewModels;

/// <summary>解説文庫（プロプレミアム版限定）。</summary>
public sealed partial class LibraryViewerViewModel : ObservableObject
{
    /// <summary>
    /// This text is shown as Status whenever the build is not premium.
    /// </summary>
    public const string PremiumOnlyMessage = "解説文庫はプロプレミアム版限定の機能です。";
    private const string AllCategories = "すべて";

    /// <summary>
    /// The chart is only used to filter entries while OnlyThisChart is set.
    /// </summary>
    private FengshuiChart? _chart;

    [ObservableProperty] private string _selectedCategory = AllCategories;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _onlyThisChart;
    [ObservableProperty] private PremiumReadingEntry? _selectedEntry;
    [ObservableProperty] private string _subjectLine = "鑑定を実行すると、その方の本命卦に関係する項目だけに絞り込めます。";
    [ObservableProperty] private string _status = "";

    public LibraryViewerViewModel()
    {
        // A non-premium build gets an empty list, so CategoryNames then holds only the
        // all-categories option.
        var all = AppEdition.IsPremium ? PremiumReadingLibrary.AllEntries().ToList() : [];
        // The category key is used as both Name and DisplayName.
        Categories = all.GroupBy(e => e.Category).Select(g => new LibraryCategoryItem(g.Key, g.Key, g.Count())).ToList();
        CategoryNames = new[] { AllCategories }.Concat(Categories.Select(c => c.Name)).ToList();
        // Refresh is called here because the initial field values do not raise the generated
        // change handlers.
        Refresh();
    }

    public IReadOnlyList<LibraryCategoryItem> Categories { get; }

    public IReadOnlyList<string> CategoryNames { get; }

    public ObservableCollection<PremiumReadingEntry> Entries { get; } = new();

    public void SetChart(FengshuiChart? chart)
    {
        _chart = chart;
        SubjectLine = chart is null
            ? "鑑定を実行すると、その方の本命卦に関係する項目だけに絞り込めます。"
            : $"{chart.Input.DisplayName} 様（本命卦「{chart.Gua.Trigram.Kanji()}」）";
        // Refresh is needed only when the chart filter is active, because the other filters do not
        // depend on the chart.
        if (OnlyThisChart)
        {
            Refresh();
        }
    }

    partial void OnSelectedCategoryChanged(string value) => Refresh();

    partial void OnSearchTextChanged(string value) => Refresh();

    partial void OnOnlyThisChartChanged(bool value) => Refresh();

    /// <summary>
    /// Refresh rebuilds Entries from the full library each time. The category, keyword and trigram
    /// filters must all pass.
    /// </summary>
    private void Refresh()
    {
        Entries.Clear();
        if (!AppEdition.IsPremium)
        {
            Status = PremiumOnlyMessage;
            return;
        }
        // Keyword matching is ordinal and case-sensitive against either the title or the body, and
        // an empty keyword matches every entry.
        var keyword = (SearchText ?? "").Trim();
        // The trigram is wrapped in 「」 to match how titles name it. With no chart set, the filter
        // stays off even when OnlyThisChart is on.
        var trigram = OnlyThisChart && _chart is not null ? $"「{_chart.Gua.Trigram.Kanji()}」" : null;
        foreach (var e in PremiumReadingLibrary.AllEntries())
        {
            if ((SelectedCategory == AllCategories || e.Category == SelectedCategory)
                && (keyword.Length == 0 || e.Title.Contains(keyword, StringComparison.Ordinal) || e.Body.Contains(keyword, StringComparison.Ordinal))
                && (trigram is null || e.Title.Contains(trigram, StringComparison.Ordinal)))
            {
                Entries.Add(e);
            }
        }
        // Selects the first match, or null when nothing matches.
        SelectedEntry = Entries.FirstOrDefault();
        Status = $"{Entries.Count} 件";
    }
}
