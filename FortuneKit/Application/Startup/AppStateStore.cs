/*
 * Keeps two app settings in one JSON file. The constructor reads the file once into a private
 * State record, and the getters answer from that record. Each setter stores a changed copy in
 * memory and on disk together. A missing file, JSON that fails to parse, or a file holding null
 * all give the defaults: first run not completed and no PDF folder.
 */
using System.Text.Json;

namespace FortuneKit.Application.Startup;

/// <summary>アプリの状態（初回起動が済んだか、最後のPDF保存先）。</summary>
public interface IAppStateStore
{
    bool IsFirstRun { get; }

    void MarkFirstRunCompleted();

    string? LastPdfFolder { get; }

    void SetLastPdfFolder(string folder);
}

public sealed class JsonAppStateStore : IAppStateStore
{
    private readonly string _path;
    private State _state;

    public JsonAppStateStore(string path)
    {
        _path = path;
        _state = Load(path);
    }

    public bool IsFirstRun => !_state.FirstRunCompleted;

    public string? LastPdfFolder => _state.LastPdfFolder;

    public void MarkFirstRunCompleted() => Save(_state with { FirstRunCompleted = true });

    public void SetLastPdfFolder(string folder) => Save(_state with { LastPdfFolder = folder });

    /// <summary>
    /// Memory is updated before the directory is created and the file written, so if writing
    /// throws, the new value still applies for this run but not on the next start.
    /// </summary>
    private void Save(State state)
    {
        _state = state;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static State Load(string path)
    {
        try
        {
            // Only JsonException is caught; other read errors, such as denied access, throw out of
            // the constructor.
            return File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new State() : new State();
        }
        catch (JsonException)
        {
            return new State();
        }
    }

    private sealed record State(bool FirstRunCompleted = false, string? LastPdfFolder = null);
}
