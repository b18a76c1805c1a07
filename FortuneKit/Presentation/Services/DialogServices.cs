/*
 * Two UI dialog contracts: a yes/no confirmation returning a bool and a folder picker with an
 * optional start folder.
 */
namespace FortuneKit.Presentation.Services;

/// <summary>はい／いいえの確認。</summary>
public interface IConfirmationDialog
{
    bool Confirm(string title, string message);
}

/// <summary>保存先フォルダの選択。キャンセルは null。</summary>
public interface ISaveLocationPicker
{
    string? PickFolder(string title, string? initialFolder);
}
