/*
 * The optional local model at start-up: nothing is downloaded. When no model file (.gguf) is in
 * the settings' model folder, a message says where to put it (and the server program); the AI
 * features then use their offline paths.
 */
using System.IO;
using System.Windows;
using FortuneKit.LocalAi;

namespace FortuneKit.Wpf;

public static class ModelDownloadDialog
{
    /// <summary>モデルがあれば true。無ければ置き場所を案内して false。</summary>
    public static bool EnsureModel(LocalAiSettings settings, Window? owner)
    {
        if (Directory.Exists(settings.ModelDirectory) && Directory.EnumerateFiles(settings.ModelDirectory, "*.gguf").Any())
        {
            return true;
        }

        var text = "軽量AIのモデル（.gguf）が見つかりません。AI機能はオフラインの文面で動きます。\n\n"
            + $"使う場合は、モデルを次のフォルダーに置いてください：\n{settings.ModelDirectory}\n\n"
            + $"llama-server の置き場所：\n{settings.ServerPath}";
        if (owner is null)
        {
            MessageBox.Show(text, "軽量AI", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            MessageBox.Show(owner, text, "軽量AI", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        return false;
    }
}
