/*
 * Report studio (premium): lists the chapters of the standard and lifetime reports from
 * ReportLayoutCatalog with the saved on/off state, plus one custom chapter, and saves them through
 * the layout store that the PDF exporter reads on every export.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FengshuiPro.Application.Operations;
using FengshuiPro.Presentation.Navigation;

namespace FengshuiPro.Presentation.ViewModels;

/// <summary>鑑定書スタジオ（プロプレミアム版限定）。</summary>
public sealed partial class ReportStudioViewModel : ObservableObject
{
    public const string PremiumOnlyMessage = "鑑定書スタジオはプロプレミアム版限定の機能です。";

    /// <summary>常に含める章（外せない）。</summary>
    private static readonly string[] FixedKeys = ["basic-info"];

    /// <summary>
    /// This is the same store the PDF exporter loads its layout from.
    /// </summary>
    private readonly IReportLayoutStore _store;

    [ObservableProperty] private string _customChapterTitle = "";
    [ObservableProperty] private string _customChapterBody = "";
    [ObservableProperty] private string _status = "出力する章を選び「レイアウトを保存」を押してください。";

    public ReportStudioViewModel(IReportLayoutStore store)
    {
        _store = store;
        // A non-premium build ignores any saved layout. A premium build falls back to the default
        // layout when Load returns null.
        Apply(AppEdition.IsPremium ? _store.Load() ?? ReportLayoutCatalog.CreateDefault() : ReportLayoutCatalog.CreateDefault());
    }

    public ObservableCollection<ReportChapterItem> StandardChapters { get; } = new();

    public ObservableCollection<ReportChapterItem> LifetimeChapters { get; } = new();

    [RelayCommand]
    private void Save()
    {
        if (!AppEdition.IsPremium)
        {
            Status = PremiumOnlyMessage;
            return;
        }
        try
        {
            // Fixed chapters are always saved as enabled whatever their checkbox shows, and the
            // custom chapter texts are trimmed.
            _store.Save(new ReportLayoutSettings(
                StandardChapters.Select(c => new ReportChapterSetting(c.Key, c.IsFixed || c.IsEnabled)).ToList(),
                LifetimeChapters.Select(c => new ReportChapterSetting(c.Key, c.IsFixed || c.IsEnabled)).ToList(),
                CustomChapterTitle.Trim(),
                CustomChapterBody.Trim()));
            Status = $"レイアウトを保存しました（{DateTime.Now:HH:mm}）。次のPDF出力から反映されます。";
        }
        catch (Exception ex)
        {
            // A failure is reported in Status and not rethrown, so the edited state stays on
            // screen.
            Status = $"レイアウトの保存に失敗しました: {ex.Message}";
        }
    }

    [RelayCommand]
    private void ResetToDefault()
    {
        // Reset only changes the screen, and nothing is stored until Save runs.
        Apply(ReportLayoutCatalog.CreateDefault());
        Status = "既定のレイアウトに戻しました（保存すると反映されます）。";
    }

    private void Apply(ReportLayoutSettings settings)
    {
        // Both chapter lists are rebuilt in catalog order, which drops any saved chapter whose key
        // is no longer in the catalog.
        Fill(StandardChapters, ReportLayoutCatalog.StandardChapters, settings.StandardChapters);
        Fill(LifetimeChapters, ReportLayoutCatalog.LifetimeChapters, settings.LifetimeChapters);
        CustomChapterTitle = settings.CustomChapterTitle ?? "";
        CustomChapterBody = settings.CustomChapterBody ?? "";
    }

    /// <summary>カタログ順に並べ、保存に無い章は有効として扱う。</summary>
    private static void Fill(ObservableCollection<ReportChapterItem> target, IReadOnlyList<ReportChapterInfo> catalog, IReadOnlyList<ReportChapterSetting>? saved)
    {
        // Clearing and refilling keeps the same collection instance that the view is bound to.
        target.Clear();
        foreach (var c in catalog)
        {
            var isFixed = FixedKeys.Contains(c.Key);
            // A chapter missing from the saved layout, or a layout with no list at all, counts as
            // enabled. For example, a chapter newly added to the catalog appears enabled. With
            // duplicate saved keys, the first one wins.
            var enabled = isFixed || (saved?.FirstOrDefault(s => s.Key == c.Key)?.Enabled ?? true);
            target.Add(new ReportChapterItem(c.Key, c.DisplayName, c.Description, enabled, isFixed));
        }
    }
}
