/*
 * The desktop's dialogs behind the shell's service interfaces: a yes/no message box for
 * confirmations and the folder dialog for choosing where exports are saved.
 */
using System.Windows;
using FortuneKit.Presentation.Services;
using Microsoft.Win32;

namespace FortuneKit.Wpf.Services;

public sealed class WpfConfirmationDialog : IConfirmationDialog
{
    public bool Confirm(string title, string message) =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
}

public sealed class WpfSaveLocationPicker : ISaveLocationPicker
{
    public string? PickFolder(string title, string? initialFolder)
    {
        var dialog = new OpenFolderDialog { Title = title, InitialDirectory = initialFolder ?? "" };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
