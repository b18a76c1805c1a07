/*
 * Loads and saves the practitioner profile as one JSON file whose path and fallback profile are
 * fixed at construction; Save rewrites the whole file each time.
 */
using System.Text.Json;

namespace FortuneKit.Application.Operations;

/// <summary>鑑定士プロフィールの保存先。</summary>
public interface IPractitionerProfileStore
{
    PractitionerProfile Load();

    void Save(PractitionerProfile profile);
}

/// <summary>JSON ファイルに保存する。無い・壊れているときは既定値。</summary>
public sealed class JsonPractitionerProfileStore(string path, PractitionerProfile defaults) : IPractitionerProfileStore
{
    public PractitionerProfile Load()
    {
        try
        {
            // Only JSON and I/O errors are caught, so an UnauthorizedAccessException still
            // propagates; a file holding JSON null also gives the defaults.
            return File.Exists(path) ? JsonSerializer.Deserialize<PractitionerProfile>(File.ReadAllText(path)) ?? defaults : defaults;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return defaults;
        }
    }

    public void Save(PractitionerProfile profile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(profile));
    }
}
