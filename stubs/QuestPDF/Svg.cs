// Stands in for QuestPDF (not served here): a small SVG reader drawn as vectors (viewBox; rect, line, circle, ellipse,
// polyline, polygon, path with M/L/H/V/Z, text with text-anchor; g with translate; fill/stroke/opacity attributes).
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal sealed class SvgEl : El
{
    readonly XElement root; readonly float vx, vy, vw, vh; public float? MaxH;
    static readonly string[] Inherited = ["fill", "stroke", "stroke-width", "font-size", "font-family", "font-weight", "text-anchor", "stroke-linejoin", "fill-opacity", "stroke-opacity", "opacity"];

    public SvgEl(string svg)
    {
        root = XElement.Parse(svg);
        var vb = Nums(root.Attribute("viewBox")?.Value);
        if (vb.Length == 4) (vx, vy, vw, vh) = (vb[0], vb[1], vb[2], vb[3]);
        else (vw, vh) = (Num(root.Attribute("width")?.Value, 100), Num(root.Attribute("height")?.Value, 100));
    }
    SvgEl(SvgEl o, float maxH) { root = o.root; (vx, vy, vw, vh) = (o.vx, o.vy, o.vw, o.vh); MaxH = maxH; }

    static float Num(string? s, float d = 0) => float.TryParse(Regex.Match(s ?? "", @"-?[\d.]+(e-?\d+)?").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : d;
    static float[] Nums(string? s) => Regex.Matches(s ?? "", @"-?(\d+\.?\d*|\.\d+)(e-?\d+)?").Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
    static string? A(XElement e, string n)
    {
        for (var x = e; x != null; x = Inherited.Contains(n) ? x.Parent : null)
            if (x.Attribute(n)?.Value is { } v) return v;
        return null;
    }

    public override float H(float w) => Math.Min(MaxH ?? float.MaxValue, w * vh / Math.Max(1, vw));
    public override (El?, El?) Split(float w, float avail, bool top) => H(w) <= avail + Eps ? (this, null) : top ? (new SvgEl(this, avail), null) : (null, this);

    public override void Draw(R r, float x, float y, float w, float h)
    {
        var s = Math.Min(w / Math.Max(1, vw), Math.Min(h, H(w)) / Math.Max(1, vh));
        var g = r.G; var st = g.Save();
        g.TranslateTransform(x + (w - vw * s) / 2 - vx * s, y - vy * s); g.ScaleTransform(s);
        Walk(g, root);
        g.Restore(st);
    }

    static XColor Paint(XElement e, string kind, string def)
    {
        var c = Col(A(e, kind) ?? def); if (c.IsEmpty) return c;
        var o = Num(A(e, kind + "-opacity"), 1) * Num(A(e, "opacity"), 1);
        return o < 1 ? XColor.FromArgb((int)(c.A * 255 * o), c.R, c.G, c.B) : c;
    }
    static XPen? Pen(XElement e)
    {
        var c = Paint(e, "stroke", "none"); if (c.IsEmpty) return null;
        var p = new XPen(c, Num(A(e, "stroke-width"), 1));
        if (A(e, "stroke-linejoin") == "round") { p.LineJoin = XLineJoin.Round; p.LineCap = XLineCap.Round; }
        return p;
    }
    static XBrush? Brush(XElement e) { var c = Paint(e, "fill", "#000000"); return c.IsEmpty ? null : new XSolidBrush(c); }

    static void Walk(XGraphics g, XElement e)
    {
        foreach (var c in e.Elements())
        {
            float F(string n) => Num(c.Attribute(n)?.Value);
            switch (c.Name.LocalName)
            {
                case "g":
                    var st = g.Save();
                    if (c.Attribute("transform")?.Value is { } t && t.StartsWith("translate")) { var v = Nums(t); g.TranslateTransform(v[0], v.Length > 1 ? v[1] : 0); }
                    Walk(g, c); g.Restore(st); break;
                case "rect":
                    var (rb, rp) = (Brush(c), Pen(c));
                    if (rb != null || rp != null) g.DrawRectangle(rp, rb, F("x"), F("y"), F("width"), F("height"));
                    break;
                case "line":
                    if (Pen(c) is { } lp) g.DrawLine(lp, F("x1"), F("y1"), F("x2"), F("y2"));
                    break;
                case "circle" or "ellipse":
                    float rx = c.Attribute("r") != null ? F("r") : F("rx"), ry = c.Attribute("r") != null ? F("r") : F("ry");
                    g.DrawEllipse(Pen(c), Brush(c), F("cx") - rx, F("cy") - ry, 2 * rx, 2 * ry);
                    break;
                case "polyline" or "polygon":
                    var n = Nums(c.Attribute("points")?.Value);
                    var pts = Enumerable.Range(0, n.Length / 2).Select(i => new XPoint(n[2 * i], n[2 * i + 1])).ToArray();
                    if (pts.Length < 2) break;
                    if (c.Name.LocalName == "polygon") g.DrawPolygon(Pen(c), Brush(c), pts, XFillMode.Winding);
                    else { if (Brush(c) is { } pb) g.DrawPolygon(pb, pts, XFillMode.Winding); if (Pen(c) is { } pp) g.DrawLines(pp, pts); }
                    break;
                case "path":
                    g.DrawPath(Pen(c), Brush(c), PathOf(c.Attribute("d")?.Value ?? ""));
                    break;
                case "text":
                    var style = TextStyle.Default.FontSize(Num(A(c, "font-size"), 16)).FontFamily(A(c, "font-family") ?? "sans-serif");
                    if (A(c, "font-weight") is "bold" or "600" or "700") style = style.Bold();
                    var font = Fonts.Get(style); var text = c.Value;
                    var tw = (float)g.MeasureString(text, font).Width;
                    var dx = A(c, "text-anchor") switch { "middle" => tw / 2, "end" => tw, _ => 0 };
                    if (Brush(c) is { } tb) g.DrawString(text, font, tb, F("x") - dx, F("y"), XStringFormats.BaseLineLeft);
                    break;
            }
        }
    }

    static XGraphicsPath PathOf(string d)
    {
        var path = new XGraphicsPath(); var pending = new List<float>(); XPoint cur = default, start = default; char cmd = 'M'; bool open = false;
        // Only the letters M, L, H, V and Z are matched, so the numbers after a curve or arc
        // command are read as more points of the command before it and drawn as straight segments,
        // whereas QuestPDF draws the curves.
        foreach (Match m in Regex.Matches(d, @"([MLHVZmlhvz])|(-?(\d+\.?\d*|\.\d+)(e-?\d+)?)"))
        {
            if (m.Groups[1].Success)
            {
                cmd = m.Value[0];
                if (cmd is 'Z' or 'z') { if (open) path.CloseFigure(); cur = start; open = false; }
                continue;
            }
            // Numbers are consumed in pairs for M/L, singly for H/V.
            pending.Add(float.Parse(m.Value, CultureInfo.InvariantCulture));
            var need = cmd is 'H' or 'h' or 'V' or 'v' ? 1 : 2;
            if (pending.Count < need) continue;
            var rel = char.IsLower(cmd);
            XPoint next = char.ToUpper(cmd) switch
            {
                'H' => new XPoint((rel ? cur.X : 0) + pending[0], cur.Y),
                'V' => new XPoint(cur.X, (rel ? cur.Y : 0) + pending[0]),
                _ => new XPoint((rel ? cur.X : 0) + pending[0], (rel ? cur.Y : 0) + pending[1]),
            };
            pending.Clear();
            if (cmd is 'M' or 'm') { path.StartFigure(); start = next; cmd = rel ? 'l' : 'L'; open = true; }
            else path.AddLine(cur, next);
            cur = next;
        }
        return path;
    }
}
