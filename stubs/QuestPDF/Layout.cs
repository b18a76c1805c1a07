// Stands in for QuestPDF (not served here): the layout element tree, measured, split across pages and drawn through PDFsharp.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal sealed class R { public XGraphics G = null!; public int Page, Total; }

internal sealed class Scope
{
    public Scope? P; public Func<TextStyle, TextStyle>? F;
    public TextStyle Resolve() { var b = P?.Resolve() ?? TextStyle.Default; return F == null ? b : F(b); }
}

internal class Slot : IContainer
{
    public El? Child; public Scope S = new(); public Deco? Owner;
    public El E => Child ?? El.Empty;
    public T Put<T>(T e) where T : El
    {
        if (Child != null) throw new InvalidOperationException("This container already has content.");
        Child = e;
        if (e is Deco d) d.In = new Slot { S = e is StyleEl st ? st.Sc : S, Owner = d };
        return e;
    }
}

internal sealed class CellSlot : Slot, ITableCellContainer { public int Span = 1, Col; }

internal abstract class El
{
    public const float Eps = 0.01f;
    public static readonly El Empty = new EmptyEl();
    public abstract float H(float w);
    public virtual float NatW(float max) => max;
    public abstract void Draw(R r, float x, float y, float w, float h);
    public virtual (El? fit, El? rest) Split(float w, float avail, bool top) => top || H(w) <= avail + Eps ? (this, null) : (null, this);
    public static XColor Col(string? c)
    {
        if (string.IsNullOrEmpty(c) || c == "none") return XColor.Empty;
        if (c[0] != '#') return c.ToLowerInvariant() switch { "white" => XColors.White, "black" => XColors.Black, "red" => XColors.Red, "gray" or "grey" => XColors.Gray, "transparent" => XColor.Empty, _ => XColors.Black };
        var h = c[1..];
        if (h.Length is 3 or 4) h = string.Concat(h.Select(ch => $"{ch}{ch}"));
        var v = Convert.ToUInt32(h, 16);
        return h.Length == 8 ? XColor.FromArgb((int)(v >> 24), (int)((v >> 16) & 255), (int)((v >> 8) & 255), (int)(v & 255))
            : XColor.FromArgb(255, (int)((v >> 16) & 255), (int)((v >> 8) & 255), (int)(v & 255));
    }
}

internal class EmptyEl : El
{
    public override float H(float w) => 0;
    public override float NatW(float m) => 0;
    public override void Draw(R r, float x, float y, float w, float h) { }
}
internal sealed class BreakEl : EmptyEl { }

internal abstract class Deco : El
{
    public Slot In = null!;
    protected El C => In.E;
    protected virtual float DW => 0;
    protected virtual float DH => 0;
    public Deco With(El child) { var d = (Deco)MemberwiseClone(); d.In = new Slot { Child = child, S = In.S, Owner = d }; return d; }
    public override float H(float w) => C.H(Math.Max(0, w - DW)) + DH;
    public override float NatW(float m) => C.NatW(Math.Max(0, m - DW)) + DW;
    public override void Draw(R r, float x, float y, float w, float h) => C.Draw(r, x, y, w, h);
    public override (El?, El?) Split(float w, float a, bool top)
    {
        if (H(w) <= a + Eps) return (this, null);
        var (f, rest) = C.Split(Math.Max(0, w - DW), a - DH, top);
        return (f == null ? null : With(f), rest == null ? null : With(rest));
    }
}

internal sealed class StyleEl : Deco { public Scope Sc = null!; }
internal sealed class ExtendEl : Deco { public override float NatW(float m) => m; }

internal sealed class PadEl : Deco
{
    public float L, T, Ri, B;
    protected override float DW => L + Ri;
    protected override float DH => T + B;
    public override void Draw(R r, float x, float y, float w, float h) => C.Draw(r, x + L, y + T, Math.Max(0, w - L - Ri), Math.Max(0, h - T - B));
}

internal sealed class BgEl : Deco
{
    public string Color = "#FFFFFF";
    public override void Draw(R r, float x, float y, float w, float h)
    {
        var c = Col(Color);
        if (!c.IsEmpty && w > 0 && h > 0) r.G.DrawRectangle(new XSolidBrush(c), x, y, w, h);
        C.Draw(r, x, y, w, h);
    }
}

internal sealed class BorderEl : Deco
{
    public float L, T, Ri, B; public string Color = "#000000";
    public override void Draw(R r, float x, float y, float w, float h)
    {
        C.Draw(r, x, y, w, h);
        var c = Col(Color); if (c.IsEmpty) return;
        void Ln(float wd, float x1, float y1, float x2, float y2) { if (wd > 0) r.G.DrawLine(new XPen(c, wd), x1, y1, x2, y2); }
        Ln(T, x - L / 2, y, x + w + Ri / 2, y); Ln(B, x - L / 2, y + h, x + w + Ri / 2, y + h);
        Ln(L, x, y, x, y + h); Ln(Ri, x + w, y, x + w, y + h);
    }
}

internal sealed class SizeEl : Deco
{
    public float? W, Hh, MinH, MaxH, MaxW;
    float Cw(float w) => Math.Min(w, W ?? MaxW ?? w);
    public override float H(float w) => Hh ?? Math.Min(MaxH ?? float.MaxValue, Math.Max(MinH ?? 0, C.H(Cw(w))));
    public override float NatW(float m) => W ?? Math.Min(MaxW ?? m, C.NatW(m));
    public override void Draw(R r, float x, float y, float w, float h) => C.Draw(r, x, y, Cw(w), h);
    public override (El?, El?) Split(float w, float a, bool top) => Hh != null || MaxH != null || H(w) <= a + Eps ? (top || H(w) <= a + Eps ? (this, null) : (null, this)) : base.Split(Cw(w), a, top);
}

internal sealed class AlignEl : Deco
{
    public float Hz = -1, V = -1;
    float Cw(float w) => Hz < 0 ? w : Math.Min(w, C.NatW(w));
    public override float H(float w) => C.H(Cw(w));
    public override float NatW(float m) => Hz < 0 ? C.NatW(m) : Cw(m);
    public override void Draw(R r, float x, float y, float w, float h)
    {
        var cw = Cw(w); var ch = V < 0 ? h : Math.Min(h, C.H(cw));
        C.Draw(r, x + (Hz < 0 ? 0 : (w - cw) * Hz), y + (V < 0 ? 0 : (h - ch) * V), cw, ch);
    }
    public override (El?, El?) Split(float w, float a, bool top)
    {
        if (H(w) <= a + Eps) return (this, null);
        var (f, rest) = C.Split(Cw(w), a, top);
        return (f == null ? null : With(f), rest == null ? null : With(rest));
    }
}

internal sealed class EntireEl : Deco
{
    public float? Min;
    public override (El?, El?) Split(float w, float a, bool top)
    {
        if (H(w) <= a + Eps) return (this, null);
        if (!top && (Min == null || a < Min)) return (null, this);
        return base.Split(w, a, top);
    }
}

internal sealed class ColEl : El
{
    public List<Slot> Items = new(); public List<El>? Fixed; public float Sp;
    List<El> Els => Fixed ?? Items.Select(s => s.E).ToList();
    public override float H(float w) { var l = Els; return l.Sum(e => e.H(w)) + Sp * Math.Max(0, l.Count - 1); }
    public override float NatW(float m) { var l = Els; return l.Count == 0 ? 0 : l.Max(e => e.NatW(m)); }
    public override void Draw(R r, float x, float y, float w, float h)
    {
        foreach (var e in Els) { var eh = e.H(w); e.Draw(r, x, y, w, eh); y += eh + Sp; }
    }
    ColEl Make(IEnumerable<El> l) => new() { Fixed = l.ToList(), Sp = Sp };
    public override (El?, El?) Split(float w, float a, bool top)
    {
        var list = Els; var fit = new List<El>(); float used = 0;
        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            if (e is BreakEl)
            {
                if (fit.Count == 0) continue;
                return (Make(fit), i + 1 < list.Count ? Make(list.Skip(i + 1)) : null);
            }
            var gap = fit.Count > 0 ? Sp : 0; var eh = e.H(w);
            if (used + gap + eh <= a + Eps) { fit.Add(e); used += gap + eh; continue; }
            var (f, r) = e.Split(w, a - used - gap, top && fit.Count == 0);
            if (f != null) fit.Add(f);
            if (fit.Count == 0) return (null, this);
            var rest = new List<El>(); if (r != null) rest.Add(r); rest.AddRange(list.Skip(i + 1));
            return (Make(fit), rest.Count > 0 ? Make(rest) : null);
        }
        return (Make(fit), null);
    }
}

internal sealed class RowEl : El
{
    public List<(char K, float V, Slot S)> Items = new(); public float Sp;
    float[] Ws(float w)
    {
        var ws = new float[Items.Count]; var free = w - Sp * Math.Max(0, Items.Count - 1);
        for (int i = 0; i < ws.Length; i++) if (Items[i].K == 'c') free -= ws[i] = Items[i].V;
        for (int i = 0; i < ws.Length; i++) if (Items[i].K == 'a') free -= ws[i] = Math.Min(Math.Max(0, free), Items[i].S.E.NatW(Math.Max(0, free)));
        var rel = Items.Where(t => t.K == 'r').Sum(t => t.V);
        for (int i = 0; i < ws.Length; i++) if (Items[i].K == 'r') ws[i] = Math.Max(0, free) * Items[i].V / rel;
        return ws;
    }
    public override float H(float w) { var ws = Ws(w); return Items.Count == 0 ? 0 : Items.Select((t, i) => t.S.E.H(ws[i])).Max(); }
    public override float NatW(float m) => Math.Min(m, Items.Sum(t => t.K == 'c' ? t.V : t.S.E.NatW(m)) + Sp * Math.Max(0, Items.Count - 1) + Eps);
    public override void Draw(R r, float x, float y, float w, float h)
    {
        var ws = Ws(w);
        for (int i = 0; i < ws.Length; i++) { Items[i].S.E.Draw(r, x, y, ws[i], h); x += ws[i] + Sp; }
    }
}

internal sealed class TableEl : El
{
    public List<(bool Rel, float V)> Cols = new(); public List<CellSlot> Head = new(), Cells = new();
    public List<List<CellSlot>>? Body;
    /// <summary>
    /// Cells are placed only in the order given, moving to a new row when a cell's column span
    /// would pass the last column; unlike QuestPDF tables, this stub has no row span and no
    /// explicit row or column position, so each cell takes exactly one row.
    /// </summary>
    List<List<CellSlot>> Place(List<CellSlot> cells)
    {
        var rows = new List<List<CellSlot>>(); List<CellSlot>? cur = null; int c = 0, n = Math.Max(1, Cols.Count);
        foreach (var cell in cells)
        {
            var sp = Math.Min(n, Math.Max(1, cell.Span));
            if (cur == null || c + sp > n) { rows.Add(cur = new()); c = 0; }
            cell.Col = c; cur.Add(cell); c += sp;
        }
        return rows;
    }
    List<List<CellSlot>> Rows => Body ??= Place(Cells);
    float[] Xs(float w)
    {
        var fixd = Cols.Where(c => !c.Rel).Sum(c => c.V); var rel = Cols.Where(c => c.Rel).Sum(c => c.V);
        var xs = new float[Cols.Count + 1];
        for (int i = 0; i < Cols.Count; i++) xs[i + 1] = xs[i] + (Cols[i].Rel ? Math.Max(0, w - fixd) * Cols[i].V / rel : Cols[i].V);
        return xs;
    }
    float CW(float[] xs, CellSlot c) => xs[Math.Min(xs.Length - 1, c.Col + c.Span)] - xs[c.Col];
    float RowH(List<CellSlot> row, float[] xs) => row.Count == 0 ? 0 : row.Max(c => c.E.H(CW(xs, c)));
    float HeadH(float[] xs) => Place(Head).Sum(r => RowH(r, xs));
    public override float H(float w) { var xs = Xs(w); return HeadH(xs) + Rows.Sum(r => RowH(r, xs)); }
    public override float NatW(float m) => Cols.All(c => !c.Rel) ? Math.Min(m, Cols.Sum(c => c.V)) : m;
    public override void Draw(R r, float x, float y, float w, float h)
    {
        var xs = Xs(w);
        foreach (var row in Place(Head).Concat(Rows))
        {
            var rh = RowH(row, xs);
            foreach (var c in row) c.E.Draw(r, x + xs[c.Col], y, CW(xs, c), rh);
            y += rh;
        }
    }
    public override (El?, El?) Split(float w, float a, bool top)
    {
        var xs = Xs(w); float used = HeadH(xs); int k = 0;
        while (k < Rows.Count && used + RowH(Rows[k], xs) <= a + Eps) used += RowH(Rows[k++], xs);
        if (k == Rows.Count) return (this, null);
        if (k == 0) { if (!top) return (null, this); k = 1; }
        TableEl Part(List<List<CellSlot>> rows) => new() { Cols = Cols, Head = Head, Body = rows };
        return (Part(Rows.Take(k).ToList()), Part(Rows.Skip(k).ToList()));
    }
}

internal sealed class LineEl : El
{
    public bool Vert; public float T; public string Color = "#000000";
    public override float H(float w) => Vert ? 0 : T;
    public override float NatW(float m) => Vert ? T : m;
    public override void Draw(R r, float x, float y, float w, float h)
    {
        var c = Col(Color); if (c.IsEmpty) return;
        r.G.DrawRectangle(new XSolidBrush(c), x, y, Vert ? T : w, Vert ? h : T);
    }
}

internal sealed class ImageEl : El
{
    public byte[] Data = []; public float? MaxH; XImage? img;
    XImage Img => img ??= XImage.FromStream(new MemoryStream(Data));
    public override float H(float w) => Math.Min(MaxH ?? float.MaxValue, (float)(w * Img.PixelHeight / Math.Max(1, Img.PixelWidth)));
    public override (El?, El?) Split(float w, float a, bool top) => H(w) <= a + Eps ? (this, null) : top ? (new ImageEl { Data = Data, MaxH = a }, null) : (null, this);
    public override void Draw(R r, float x, float y, float w, float h)
    {
        var ih = (float)(w * Img.PixelHeight / Math.Max(1, Img.PixelWidth)); var s = Math.Min(1, Math.Min(h, H(w)) / ih);
        r.G.DrawImage(Img, x + (w - w * s) / 2, y, w * s, ih * s);
    }
}
