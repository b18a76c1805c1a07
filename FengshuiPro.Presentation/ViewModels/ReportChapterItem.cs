/*
 * Holds one chapter row for the report editor. A fixed row cannot be edited and is drawn at 0.6
 * opacity, while IsEnabled stays bindable for the other rows.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FengshuiPro.Presentation.ViewModels;

/// <summary>返却物エディタの章1行ぶん（渡す章をひと目で選び外し可視化）。</summary>
public sealed partial class ReportChapterItem : ObservableObject
{
    public ReportChapterItem(string key, string displayName, string description, bool isEnabled, bool isFixed = false)
    {
        Key = key;
        DisplayName = displayName;
        Description = description;
        // This writes the backing field directly, so no change notification fires during
        // construction.
        _isEnabled = isEnabled;
        IsFixed = isFixed;
    }

    public string Key { get; }

    public string DisplayName { get; }

    public string Description { get; }

    /// <summary>固定章は常に含める（編集不可・カバーと核心提示は降らない設計）。</summary>
    public bool IsFixed { get; }

    public bool CanEdit => !IsFixed;

    public double RowOpacity => IsFixed ? 0.6 : 1.0;

    [ObservableProperty]
    private bool _isEnabled;
}
