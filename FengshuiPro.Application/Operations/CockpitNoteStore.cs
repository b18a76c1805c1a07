/*
 * Keeps every customer's consultation notes in one JSON file, as an object that maps each customer
 * id to a list of entries. Each public operation reads the whole file through ReadAll, changes
 * that dictionary in memory, and writes it back whole through WriteAll. Only the path is kept
 * between calls. EnsureId runs on every read, so entries saved without an id get a repeatable one
 * and can still be matched by Update and Delete.
 */
using System.Text.Json;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;

namespace FengshuiPro.Application.Operations;

/// <summary>顧客・知識に紐づく鑑定メモ。顧客ごとのノート（履歴）の保存契約。</summary>
/// <remarks>Every call takes the customer id, and deletion of a single entry is addressed by entry id.</remarks>
public interface ICockpitNoteStore
{
    /// <summary>顧客ごとの鑑定メモを読みます。</summary>
    IReadOnlyList<CockpitNoteEntry> Load(string customerId);

    /// <summary>鑑定メモを追加します。</summary>
    void Append(string customerId, CockpitNoteEntry entry);

    /// <summary>鑑定メモを一件差し替えます。</summary>
    void Update(string customerId, CockpitNoteEntry entry);

    /// <summary>鑑定メモを一件削除します。</summary>
    void Delete(string customerId, string entryId);

    /// <summary>顧客の鑑定メモをすべて削除します。</summary>
    void DeleteAll(string customerId);
}

/// <summary>鑑定メモをユーザー領域のJSONファイルに保存します。</summary>
public sealed class JsonCockpitNoteStore : ICockpitNoteStore
{
    private readonly string path;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>保存先JSONを指定して初期化します。</summary>
    public JsonCockpitNoteStore(string path)
    {
        this.path = path;
    }

    /// <inheritdoc />
    public IReadOnlyList<CockpitNoteEntry> Load(string customerId) =>
        ReadAll().GetValueOrDefault(customerId, []);

    /// <inheritdoc />
    public void Append(string customerId, CockpitNoteEntry entry)
    {
        var all = ReadAll();
        // Copies into a new list so the stored list is rebuilt, not changed in place.
        var list = all.TryGetValue(customerId, out var existing) ? [..existing] : new List<CockpitNoteEntry>();
        list.Add(EnsureId(entry));
        all[customerId] = list;
        WriteAll(all);
    }

    /// <inheritdoc />
    public void Update(string customerId, CockpitNoteEntry entry)
    {
        var all = ReadAll();
        if (!all.TryGetValue(customerId, out var existing))
            throw new InvalidOperationException("更新対象の鑑定メモが見つかりません。");
        var list = existing.Select(EnsureId).ToList();
        // Only the first entry with the same EntryId is replaced, and a missing match throws
        // instead of appending.
        var index = list.FindIndex(x => x.EntryId == entry.EntryId);
        if (index < 0) throw new InvalidOperationException("更新対象の鑑定メモが見つかりません。");
        list[index] = EnsureId(entry);
        all[customerId] = list;
        WriteAll(all);
    }

    /// <inheritdoc />
    public void Delete(string customerId, string entryId)
    {
        var all = ReadAll();
        if (!all.TryGetValue(customerId, out var existing)) return;
        all[customerId] = existing.Select(EnsureId).Where(x => x.EntryId != entryId).ToList();
        // A customer left with no notes is removed, so the file holds no empty lists and Load
        // still returns an empty list.
        if (all[customerId].Count == 0) all.Remove(customerId);
        WriteAll(all);
    }

    /// <inheritdoc />
    public void DeleteAll(string customerId)
    {
        var all = ReadAll();
        // The file is not rewritten when the customer had no notes.
        if (!all.Remove(customerId)) return;
        WriteAll(all);
    }

    /// <summary>保存済みメモファイルを読みます。</summary>
    private Dictionary<string, List<CockpitNoteEntry>> ReadAll()
    {
        // A missing file counts as no notes, while unreadable or malformed content raises
        // InvalidDataException naming the path and leaves the file as it is.
        if (!File.Exists(path))
            return [];
        try
        {
            var loaded = JsonSerializer.Deserialize<Dictionary<string, List<CockpitNoteEntry>>>(File.ReadAllText(path), Options) ?? [];
            return loaded.ToDictionary(pair => pair.Key, pair => pair.Value.Select(EnsureId).ToList());
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException("鑑定メモファイルを読み込めません。ファイルを保護したまま復旧してください: " + this.path, ex);
        }
    }

    /// <summary>現在の正規形式で書く。</summary>
    private void WriteAll(Dictionary<string, List<CockpitNoteEntry>> map)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this.path) ?? throw new InvalidOperationException("鑑定メモの保存先が不正です。"));
        // Writing to a sibling .tmp file and then moving it over the target means the target is
        // replaced only after the full text has been written.
        var tempPath = this.path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(map, Options));
        File.Move(tempPath, this.path, overwrite: true);
    }

    /// <summary>
    /// Hashes SavedAt in round-trip format, Theme, ElapsedSeconds and Text, joined by '|', then
    /// keeps the first 20 hex characters in lowercase. The same content always gives the same id,
    /// so two id-less notes that match in these fields share one id, and Delete removes both.
    /// </summary>
    private static CockpitNoteEntry EnsureId(CockpitNoteEntry entry) =>
        string.IsNullOrWhiteSpace(entry.EntryId)
            ? entry with { EntryId = "N-legacy-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes($"{entry.SavedAt:O}|{entry.Theme}|{entry.ElapsedSeconds}|{entry.Text}")))[..20].ToLowerInvariant() }
            : entry;
}

/// <summary>鑑定メモ 1 件。EntryId が空の旧形式は読み込み時に決定的な id を付けます。</summary>
public sealed record CockpitNoteEntry(DateTimeOffset SavedAt, string Theme, int ElapsedSeconds, string Text, string EntryId = "");
