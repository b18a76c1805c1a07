// Stands in for QuestPDF (not served here): text spans, character-wrapped text layout (Japanese has no spaces) and fonts.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Kind 0 = literal text, 1 = current page number, 2 = total pages.</summary>
internal sealed class Span { public string Text = ""; public int Kind; public Func<TextStyle, TextStyle> F = s => s; }

internal sealed class TextEl : El
{
    internal sealed record Piece(string S, TextStyle St, XFont F, float W);
    internal sealed class Line { public List<Piece> P = new(); public float W, H, Asc, Desc; }

    public Scope Sc = null!; public List<Span> Spans = new(); public Func<TextStyle, TextStyle>? Style; public float Align;
    public List<Line>? Fixed;
    float lastW = -1; List<Line>? last;

    // Closing marks may hang past the right edge rather than start a line; opening marks never end one.
    const string Closing = "、。，．,.)）」』】〕〉》!！?？ー・：；:;ゃゅょっぁぃぅぇぉャュョッァィゥェォ…";
    const string Opening = "(（「『【〔〈《";
    static bool IsWord(string s) => s.Length == 1 && char.IsAsciiLetterOrDigit(s[0]);

    List<Line> Lines(float w, R? r)
    {
        if (Fixed != null) return Fixed;
        var dynamic = r != null && Spans.Any(s => s.Kind > 0);
        if (!dynamic && w == lastW && last != null) return last;
        var baseSt = Sc.Resolve(); if (Style != null) baseSt = Style(baseSt);
        var lines = new List<Line>(); var cur = new Line();
        void Finish(Line l)
        {
            var font = Fonts.Get(baseSt);
            foreach (var (st, f) in l.P.Count == 0 ? [(baseSt, font)] : l.P.Select(p => (p.St, p.F)))
            {
                var size = (float)f.Size; var m = f.Metrics;
                l.H = Math.Max(l.H, st.LineH is float lh ? lh * size : (float)f.GetHeight());
                l.Asc = Math.Max(l.Asc, size * m.Ascent / m.UnitsPerEm); l.Desc = Math.Max(l.Desc, size * Math.Abs(m.Descent) / m.UnitsPerEm);
            }
            l.W = l.P.Sum(p => p.W); lines.Add(l);
        }
        foreach (var span in Spans)
        {
            var st = span.F(baseSt); var font = Fonts.Get(st);
            // Without a page context, as in H, NatW and Split, page numbers are measured as the
            // text 99. The measured lines can therefore differ from the lines Draw lays out with
            // the real numbers.
            var text = span.Kind switch { 1 => (r?.Page ?? 99).ToString(), 2 => (r?.Total ?? 99).ToString(), _ => span.Text.Replace("\r\n", "\n") };
            for (int i = 0; i < text.Length; i++)
            {
                var ch = char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? text.Substring(i++, 2) : text[i].ToString();
                if (ch == "\n") { Finish(cur); cur = new Line(); continue; }
                var f = Fonts.Covers(st, ch) ? font : Fonts.Get(st.FontFamily("@fallback"));
                var cw = Fonts.Width(f, ch);
                if (cur.W + cw > w + Eps && cur.P.Count > 0 && !Closing.Contains(ch))
                {
                    int k = cur.P.Count;
                    if (IsWord(ch)) while (k > 0 && IsWord(cur.P[k - 1].S)) k--;
                    else if (Opening.Contains(cur.P[k - 1].S)) k--;
                    if (k == 0) k = cur.P.Count;
                    var moved = cur.P.GetRange(k, cur.P.Count - k); cur.P.RemoveRange(k, moved.Count);
                    Finish(cur); cur = new Line(); cur.P.AddRange(moved); cur.W = moved.Sum(p => p.W);
                    if (ch == " " && moved.Count == 0) continue;
                }
                cur.P.Add(new Piece(ch, st, f, cw)); cur.W += cw;
            }
        }
        Finish(cur);
        if (!dynamic) { lastW = w; last = lines; }
        return lines;
    }

    public override float H(float w) => Lines(w, null).Sum(l => l.H);
    public override float NatW(float max) => Math.Min(max, Lines(max, null).Max(l => l.W) + Eps);

    public override void Draw(R r, float x, float y, float w, float h)
    {
        foreach (var l in Lines(w, r))
        {
            var px = x + (w - l.W) * Align; var baseY = y + (l.H - l.Asc - l.Desc) / 2 + l.Asc;
            for (int i = 0; i < l.P.Count;)
            {
                var p = l.P[i]; var s = p.S; var pw = p.W;
                while (++i < l.P.Count && l.P[i].F == p.F && l.P[i].St.Color == p.St.Color) { s += l.P[i].S; pw += l.P[i].W; }
                var c = Col(p.St.Color ?? "#000000");
                if (!c.IsEmpty && !string.IsNullOrWhiteSpace(s)) r.G.DrawString(s, p.F, new XSolidBrush(c), px, baseY, XStringFormats.BaseLineLeft);
                px += pw;
            }
            y += l.H;
        }
    }

    public override (El?, El?) Split(float w, float avail, bool top)
    {
        var lines = Lines(w, null); int k = 0; float used = 0;
        while (k < lines.Count && used + lines[k].H <= avail + Eps) used += lines[k++].H;
        if (k == lines.Count) return (this, null);
        if (k == 0) { if (!top) return (null, this); k = 1; }
        return (new TextEl { Fixed = lines.Take(k).ToList(), Align = Align }, new TextEl { Fixed = lines.Skip(k).ToList(), Align = Align });
    }
}
