/*
 * Holds the three editable texts placed around an emailed reading and persists them as one JSON
 * file. Load returns the built-in default when the file is missing, unreadable or deserializes to
 * null. Save writes to a temporary file and then moves it over the target.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>
/// メール鑑定ドキュメントの前後に挟む挨拶・結び・注意書きの定型文。
/// 鑑定本文（<see cref="MailReadingDocument.Body"/>）はエンジン出力なので触らない。
/// 鑑定士ごとの文体で差し替えたいのはこの部分だけ。
/// </summary>
public sealed record MailTemplateSet(string Greeting, string Closing, string Disclaimer)
{
    /// <summary>保存先が無い／読めないときの標準文面。</summary>
    public static MailTemplateSet Default { get; } = new(
        "{customerName} 様\n\nこの度はメール鑑定にお申し込みいただき、誠にありがとうございます。\nご依頼いただきましたテーマ「{category}」について、風水（八宅）の本命卦をもとに鑑定いたしましたので、下記のとおりお届けいたします。",
        "以上、{customerName} 様の鑑定内容をお届けいたします。\nご不明な点や、お住まいの間取りなど、さらに深掘りしたい点がございましたら、お気軽にご返信ください。",
        "※ 本鑑定は風水（八宅・玄空飛星）に基づく傾向の整理であり、将来の結果を保証するものではありません。医療・法律・税務・投資など専門領域の判断は、必ず各分野の専門家へご相談ください。");
}

/// <summary>定型文の永続化（1枚のJSON）。</summary>
public sealed class JsonMailTemplateStore : IMailTemplateStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read, and the
    /// output is indented.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _path;

    public JsonMailTemplateStore(string path)
    {
        _path = path;
    }

    public MailTemplateSet Load()
    {
        try
        {
            return !File.Exists(_path)
                ? MailTemplateSet.Default
                : System.Text.Json.JsonSerializer.Deserialize<MailTemplateSet>(File.ReadAllText(_path), Options) ?? MailTemplateSet.Default;
        }
        catch
        {
            // Read or parse errors never propagate; the caller always gets a usable set.
            return MailTemplateSet.Default;
        }
    }

    public void Save(MailTemplateSet templates)
    {
        // The null-forgiving operator relies on the path having a directory part; CreateDirectory
        // does nothing if the directory already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(templates, Options));
        // The target is replaced only after the full text has been written, and a leftover .tmp
        // file is overwritten by the next save.
        File.Move(temp, _path, overwrite: true);
    }
}
