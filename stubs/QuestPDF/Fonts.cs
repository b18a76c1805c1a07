// Stands in for QuestPDF (not served here): FontManager and a PDFsharp font resolver. Registered fonts (.ttf/.otf with
// TrueType outlines) are served by family name and weight; any other family falls back to a Japanese system font
// (IPAex Gothic for gothic/sans names, IPAex Mincho otherwise; Debian packages fonts-ipaexfont-gothic/-mincho), so
// Japanese text never comes out as empty boxes. .ttc collections (Windows) are cut down to their first face.
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing
{
    public static class FontManager
    {
        public static void RegisterFont(Stream stream) => Fonts.Register(stream, null);
        public static void RegisterFontWithCustomName(string fontName, Stream stream) => Fonts.Register(stream, fontName);
    }
}

namespace QuestPDF.Elements
{
    internal static class Fonts
    {
        sealed record Face(string Key, int Weight, bool Italic, byte[] Data, HashSet<int>? Cover);
        static readonly Dictionary<string, List<Face>> Registered = new(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Face> ByKey = new();
        static readonly Dictionary<(string, int, bool, float), XFont> FontCache = new();
        static readonly Dictionary<(XFont, string), float> WidthCache = new();
        static readonly object Gate = new();
        static readonly XGraphics Measure;

        static readonly string Win = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
        static readonly string[] Gothic = ["/usr/share/fonts/opentype/ipaexfont-gothic/ipaexg.ttf", "/usr/share/fonts/truetype/fonts-japanese-gothic.ttf",
            Path.Combine(Win, "ipaexg.ttf"), Path.Combine(Win, "YuGothM.ttc"), Path.Combine(Win, "msgothic.ttc")];
        static readonly string[] Mincho = ["/usr/share/fonts/opentype/ipaexfont-mincho/ipaexm.ttf", "/usr/share/fonts/truetype/fonts-japanese-mincho.ttf",
            Path.Combine(Win, "ipaexm.ttf"), Path.Combine(Win, "yumin.ttf"), Path.Combine(Win, "msmincho.ttc")];

        static Fonts()
        {
            GlobalFontSettings.FontResolver = new Resolver();
            Measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        }

        public static void Register(Stream stream, string? name)
        {
            using var ms = new MemoryStream(); stream.CopyTo(ms);
            var data = FirstFace(ms.ToArray());
            var (family, weight, italic) = ReadNames(data);
            lock (Gate) Add(name ?? family, weight, italic, data);
        }

        static Face Add(string family, int weight, bool italic, byte[] data)
        {
            if (!Registered.TryGetValue(family, out var list)) Registered[family] = list = new();
            var face = new Face($"{family}#{list.Count}", weight, italic, data, Coverage(data));
            list.Add(face); ByKey[face.Key] = face;
            return face;
        }

        /// <summary>Fallback faces for a family that was never registered.</summary>
        static List<Face> Fallback(string family)
        {
            var gothic = new[] { "gothic", "sans", "ゴシック", "arial", "helvetica", "meiryo" }.Any(k => family.Contains(k, StringComparison.OrdinalIgnoreCase));
            var key = gothic ? "@fallback-gothic" : "@fallback-mincho";
            if (Registered.TryGetValue(key, out var found)) return found;
            var path = (gothic ? Gothic.Concat(Mincho) : Mincho.Concat(Gothic)).FirstOrDefault(File.Exists);
            if (path != null) { Add(key, 400, false, FirstFace(File.ReadAllBytes(path))); return Registered[key]; }
            return Registered.Values.FirstOrDefault() ?? throw new InvalidOperationException(
                "No Japanese font found for PDF output: register one with FontManager or install fonts-ipaexfont-mincho / fonts-ipaexfont-gothic.");
        }

        /// <summary>False when the registered family lacks the character, so the caller can switch to the fallback face.</summary>
        public static bool Covers(TextStyle st, string ch)
        {
            if (string.IsNullOrWhiteSpace(ch) || string.IsNullOrEmpty(st.Family)) return true;
            lock (Gate) return !Registered.TryGetValue(st.Family, out var l) || (l[0].Cover?.Contains(char.ConvertToUtf32(ch, 0)) ?? true);
        }

        public static XFont Get(TextStyle st)
        {
            var family = st.Family ?? ""; var weight = st.Weight ?? 400; var italic = st.IsItalic ?? false; var size = st.Size ?? 12;
            lock (Gate)
            {
                if (!FontCache.TryGetValue((family, weight, italic, size), out var f))
                    FontCache[(family, weight, italic, size)] = f = new XFont($"{family}|{weight}|{(italic ? 1 : 0)}", size, XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
                return f;
            }
        }

        public static float Width(XFont font, string s)
        {
            lock (Gate)
            {
                if (!WidthCache.TryGetValue((font, s), out var w)) WidthCache[(font, s)] = w = (float)Measure.MeasureString(s, font).Width;
                return w;
            }
        }

        sealed class Resolver : IFontResolver
        {
            public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
            {
                var parts = familyName.Split('|');
                var family = parts[0]; var weight = parts.Length > 1 ? int.Parse(parts[1]) : bold ? 700 : 400; italic |= parts.Length > 2 && parts[2] == "1";
                lock (Gate)
                {
                    var faces = Registered.TryGetValue(family, out var l) && family.Length > 0 ? l : Fallback(family);
                    var face = faces.OrderBy(f => f.Italic != italic).ThenBy(f => Math.Abs(f.Weight - weight)).First();
                    return new FontResolverInfo(face.Key, weight >= 600 && face.Weight < 600, italic && !face.Italic);
                }
            }

            public byte[]? GetFont(string faceName) { lock (Gate) return ByKey.TryGetValue(faceName, out var f) ? f.Data : null; }
        }

        static int U16(byte[] d, int o) => d[o] << 8 | d[o + 1];
        static int U32(byte[] d, int o) => (int)((uint)d[o] << 24 | (uint)d[o + 1] << 16 | (uint)d[o + 2] << 8 | d[o + 3]);

        /// <summary>A .ttc collection is rewritten as a standalone font holding its first face.</summary>
        static byte[] FirstFace(byte[] d)
        {
            if (Encoding.ASCII.GetString(d, 0, 4) != "ttcf") return d;
            int off = U32(d, 12), n = U16(d, off + 4), head = 12 + 16 * n, pos = head;
            var tables = Enumerable.Range(0, n).Select(i => (e: off + 12 + 16 * i, at: U32(d, off + 20 + 16 * i), len: U32(d, off + 24 + 16 * i))).ToList();
            var outp = new byte[head + tables.Sum(t => (t.len + 3) & ~3)];
            Array.Copy(d, off, outp, 0, head);
            for (int i = 0; i < n; i++)
            {
                var (_, at, len) = tables[i];
                Array.Copy(d, at, outp, pos, len);
                var o = 12 + 16 * i + 8; outp[o] = (byte)(pos >> 24); outp[o + 1] = (byte)(pos >> 16); outp[o + 2] = (byte)(pos >> 8); outp[o + 3] = (byte)pos;
                pos += (len + 3) & ~3;
            }
            return outp;
        }

        /// <summary>Code points mapped to a glyph by the cmap table (format 4 or 12); null if neither is present.</summary>
        static HashSet<int>? Coverage(byte[] d)
        {
            int Table(string tag) { for (int i = 0, n = U16(d, 4); i < n; i++) if (Encoding.ASCII.GetString(d, 12 + 16 * i, 4) == tag) return U32(d, 20 + 16 * i); return -1; }
            var cmap = Table("cmap"); if (cmap < 0) return null;
            var subs = Enumerable.Range(0, U16(d, cmap + 2)).Select(i => cmap + U32(d, cmap + 8 + 8 * i)).ToList();
            var set = new HashSet<int>();
            if (subs.FirstOrDefault(o => U16(d, o) == 12) is var t12 and > 0)
            {
                for (int g = 0, n = U32(d, t12 + 12); g < n; g++)
                    for (int c = U32(d, t12 + 16 + 12 * g), end = U32(d, t12 + 20 + 12 * g); c <= end; c++) set.Add(c);
                return set;
            }
            if (subs.FirstOrDefault(o => U16(d, o) == 4) is not (var t4 and > 0)) return null;
            int seg = U16(d, t4 + 6) / 2, ends = t4 + 14, starts = ends + 2 * seg + 2, deltas = starts + 2 * seg, ranges = deltas + 2 * seg;
            for (int i = 0; i < seg; i++)
                for (int c = U16(d, starts + 2 * i), end = U16(d, ends + 2 * i); c <= end && c != 0xFFFF; c++)
                {
                    int ro = U16(d, ranges + 2 * i), glyph = ro == 0 ? c : U16(d, ranges + 2 * i + ro + 2 * (c - U16(d, starts + 2 * i)));
                    if (ro == 0 || glyph != 0) set.Add(c);
                }
            return set;
        }

        /// <summary>Family (typographic name if present), weight class and italic flag from the name and OS/2 tables.</summary>
        static (string Family, int Weight, bool Italic) ReadNames(byte[] d)
        {
            int Table(string tag) { for (int i = 0, n = U16(d, 4); i < n; i++) if (Encoding.ASCII.GetString(d, 12 + 16 * i, 4) == tag) return U32(d, 20 + 16 * i); return -1; }
            string? family = null; int weight = 400; bool italic = false;
            var name = Table("name");
            if (name >= 0)
            {
                int count = U16(d, name + 2), strings = name + U16(d, name + 4), best = int.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    var r = name + 6 + 12 * i; int platform = U16(d, r), lang = U16(d, r + 4), id = U16(d, r + 6), len = U16(d, r + 8), at = strings + U16(d, r + 10);
                    if ((id != 1 && id != 16) || (platform != 3 && platform != 1)) continue;
                    var rank = (id == 16 ? 0 : 4) + (platform == 3 ? 0 : 2) + (lang is 0x409 or 0 ? 0 : 1);
                    if (rank >= best) continue;
                    best = rank; family = platform == 3 ? Encoding.BigEndianUnicode.GetString(d, at, len) : Encoding.Latin1.GetString(d, at, len);
                }
            }
            var os2 = Table("OS/2");
            if (os2 >= 0) { weight = U16(d, os2 + 4); italic = (U16(d, os2 + 62) & 1) != 0; }
            return (family ?? "Unnamed", weight, italic);
        }
    }
}
