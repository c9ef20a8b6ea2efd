// Stand-in for QuestPDF (not served by the package registry) that draws with PdfSharpCore; written from
// the calls made by DalbeDor.App's Services/PdfService.cs. The element tree: each element measures its
// natural size within an available box and draws itself into the box its parent gives it.

using System.Globalization;
using System.Xml.Linq;
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal readonly record struct Sz(float W, float H);

internal abstract class Element
{
    /// <summary>Drawn first when this piece starts a new page (a table's header rows).</summary>
    internal Element? RepeatHeader;

    public abstract Sz Measure(float w, float h);
    public abstract void Draw(XGraphics g, float x, float y, float w, float h);

    /// <summary>Vertical pieces that may go to different pages; by default the element is one piece.</summary>
    public virtual IEnumerable<Element> Chunks(float w) => [this];

    internal static XColor Hex(string hex, double alpha = 1)
    {
        var s = hex.TrimStart('#');
        uint v = uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        int a = s.Length == 8 ? (int)(v >> 24) : (int)Math.Round(Math.Clamp(alpha, 0, 1) * 255);
        return XColor.FromArgb(a, (int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255);
    }
}

internal class Container : IContainer
{
    public Element? Child;
    public Element? Owner;

    /// <summary>
    /// Giving a container a second child here silently replaces the first one, whereas QuestPDF
    /// throws when more than one child is put into a single-child container.
    /// </summary>
    public T Set<T>(T e) where T : Element { Child = e; return e; }
    public Sz Measure(float w, float h) => Child?.Measure(w, h) ?? default;
    public void Draw(XGraphics g, float x, float y, float w, float h) => Child?.Draw(g, x, y, w, h);
    public IEnumerable<Element> Chunks(float w) => Child?.Chunks(w) ?? [];
}

internal sealed class CellContainer : Container, ITableCellContainer
{
    public int Span = 1;
}

/// <summary>An element wrapping one child slot.</summary>
internal abstract class Wrap : Element
{
    public readonly Container Slot = new();
    protected Wrap() => Slot.Owner = this;
    public override Sz Measure(float w, float h) => Slot.Measure(w, h);
    public override void Draw(XGraphics g, float x, float y, float w, float h) => Slot.Draw(g, x, y, w, h);
}

internal sealed class PaddingEl(float l, float t, float r, float b) : Wrap
{
    public override Sz Measure(float w, float h)
    {
        var c = Slot.Measure(Math.Max(0, w - l - r), Math.Max(0, h - t - b));
        return new(c.W + l + r, c.H + t + b);
    }

    public override void Draw(XGraphics g, float x, float y, float w, float h) =>
        Slot.Draw(g, x + l, y + t, Math.Max(0, w - l - r), Math.Max(0, h - t - b));

    public override IEnumerable<Element> Chunks(float w)
    {
        var cs = Slot.Chunks(Math.Max(0, w - l - r)).ToList();
        if (cs.Count <= 1) return [this];
        return cs.Select((c, i) =>
        {
            var p = new PaddingEl(l, i == 0 ? t : 0, r, i == cs.Count - 1 ? b : 0);
            p.Slot.Child = c;
            if (c.RepeatHeader != null)
            {
                p.RepeatHeader = new PaddingEl(l, 0, r, 0);
                ((PaddingEl)p.RepeatHeader).Slot.Child = c.RepeatHeader;
            }
            return (Element)p;
        });
    }
}

/// <summary>Places the child at its natural size: h/v are 0 (left/top), 0.5 (centre) or 1 (right/bottom).</summary>
internal sealed class AlignEl(float? hx, float? vy) : Wrap
{
    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        var c = Slot.Measure(w, h);
        float cw = hx.HasValue ? Math.Min(c.W, w) : w, ch = vy.HasValue ? Math.Min(c.H, h) : h;
        Slot.Draw(g, x + (w - cw) * (hx ?? 0), y + (h - ch) * (vy ?? 0), cw, ch);
    }
}

internal sealed class SizeEl(float? width, float? height) : Wrap
{
    public override Sz Measure(float w, float h)
    {
        var c = Slot.Measure(width ?? w, height ?? h);
        return new(width ?? c.W, height ?? c.H);
    }

    public override void Draw(XGraphics g, float x, float y, float w, float h) =>
        Slot.Draw(g, x, y, width ?? w, height ?? h);
}

internal sealed class TranslateEl(float dx, float dy) : Wrap
{
    public override void Draw(XGraphics g, float x, float y, float w, float h) => Slot.Draw(g, x + dx, y + dy, w, h);
}

internal sealed class BackgroundEl(string color) : Wrap
{
    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        g.DrawRectangle(new XSolidBrush(Hex(color)), x, y, w, h);
        Slot.Draw(g, x, y, w, h);
    }
}

internal sealed class BorderEl(float bottom) : Wrap
{
    public float Bottom = bottom;
    public string Color = "#000000";

    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        Slot.Draw(g, x, y, w, h);
        if (Bottom > 0) g.DrawLine(new XPen(Hex(Color), Bottom), x, y + h, x + w, y + h);
    }
}

internal sealed class LineEl(float thickness) : Element
{
    public string Color = "#000000";
    public override Sz Measure(float w, float h) => new(w, thickness);

    public override void Draw(XGraphics g, float x, float y, float w, float h) =>
        g.DrawLine(new XPen(Hex(Color), thickness), x, y + thickness / 2, x + w, y + thickness / 2);
}

internal sealed class ColumnEl : Element
{
    public readonly List<Container> Items = [];

    public override Sz Measure(float w, float h)
    {
        float mw = 0, sh = 0;
        foreach (var i in Items) { var s = i.Measure(w, h); mw = Math.Max(mw, s.W); sh += s.H; }
        return new(mw, sh);
    }

    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        foreach (var i in Items) { var ih = i.Measure(w, h).H; i.Draw(g, x, y, w, ih); y += ih; }
    }

    public override IEnumerable<Element> Chunks(float w) => Items.SelectMany(i => i.Chunks(w));
}

internal sealed class RowEl : Element
{
    public readonly List<(Container C, float? Constant, float Relative)> Items = [];

    float[] Widths(float w)
    {
        float fixedW = Items.Sum(i => i.Constant ?? 0), rel = Items.Sum(i => i.Constant.HasValue ? 0 : i.Relative);
        float per = rel > 0 ? Math.Max(0, w - fixedW) / rel : 0;
        return Items.Select(i => i.Constant ?? i.Relative * per).ToArray();
    }

    public override Sz Measure(float w, float h)
    {
        var ws = Widths(w);
        return new(w, Items.Select((i, k) => i.C.Measure(ws[k], h).H).DefaultIfEmpty(0).Max());
    }

    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        var ws = Widths(w);
        for (int k = 0; k < Items.Count; k++) { Items[k].C.Draw(g, x, y, ws[k], h); x += ws[k]; }
    }
}

internal sealed class LayersEl : Element
{
    public readonly List<Container> All = [];
    public Container? Primary;

    /// <summary>
    /// In this stub a Layers element with no primary layer measures as zero size and still draws
    /// its layers, whereas QuestPDF rejects a Layers element that lacks exactly one primary layer.
    /// </summary>
    public override Sz Measure(float w, float h) => Primary?.Measure(w, h) ?? default;

    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        foreach (var l in All) l.Draw(g, x, y, w, h);
    }
}

internal sealed class TableEl : Element
{
    public readonly List<float> Columns = [];
    public readonly List<CellContainer> Header = [], Body = [];

    /// <summary>Cells flow left to right and wrap to a new row when the next one (with its span) does not fit.</summary>
    internal List<List<(int Col, CellContainer Cell)>> Grid(List<CellContainer> cells)
    {
        var rows = new List<List<(int, CellContainer)>>();
        int col = Columns.Count;
        foreach (var c in cells)
        {
            if (col + Math.Min(c.Span, Columns.Count) > Columns.Count) { rows.Add([]); col = 0; }
            rows[^1].Add((col, c));
            col += c.Span;
        }
        return rows;
    }

    internal float[] Xs(float w)
    {
        float sum = Columns.Sum(), acc = 0;
        return [0, .. Columns.Select(c => acc += w * c / sum)];
    }

    public override Sz Measure(float w, float h) => new RowsEl(this, [.. Grid(Header), .. Grid(Body)]).Measure(w, h);
    public override void Draw(XGraphics g, float x, float y, float w, float h) =>
        new RowsEl(this, [.. Grid(Header), .. Grid(Body)]).Draw(g, x, y, w, h);

    public override IEnumerable<Element> Chunks(float w)
    {
        var head = Grid(Header);
        var body = Grid(Body);
        if (body.Count == 0) return [this];
        var repeat = head.Count > 0 ? new RowsEl(this, head) : null;
        return body.Select((r, i) => (Element)(i == 0 ? new RowsEl(this, [.. head, r]) : new RowsEl(this, [r]) { RepeatHeader = repeat }));
    }
}

internal sealed class RowsEl(TableEl table, List<List<(int Col, CellContainer Cell)>> rows) : Element
{
    float RowHeight(List<(int Col, CellContainer Cell)> row, float[] xs, float h) =>
        row.Select(c => c.Cell.Measure(xs[Math.Min(c.Col + c.Cell.Span, xs.Length - 1)] - xs[c.Col], h).H).DefaultIfEmpty(0).Max();

    public override Sz Measure(float w, float h)
    {
        var xs = table.Xs(w);
        return new(w, rows.Sum(r => RowHeight(r, xs, h)));
    }

    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        var xs = table.Xs(w);
        foreach (var r in rows)
        {
            float rh = RowHeight(r, xs, h);
            foreach (var (col, cell) in r)
                cell.Draw(g, x + xs[col], y, xs[Math.Min(col + cell.Span, xs.Length - 1)] - xs[col], rh);
            y += rh;
        }
    }
}

internal sealed class ImageEl(byte[] bytes) : Element
{
    public bool FitArea;
    XImage? _image;
    XImage Image => _image ??= XImage.FromStream(() => new MemoryStream(bytes));

    Sz Fit(float w, float h)
    {
        float pw = Image.PixelWidth, ph = Image.PixelHeight;
        float s = FitArea && !float.IsInfinity(h) ? Math.Min(w / pw, h / ph) : w / pw;
        return new(pw * s, ph * s);
    }

    public override Sz Measure(float w, float h) => Fit(w, h);

    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        var s = Fit(w, h);
        g.DrawImage(Image, x, y, s.W, s.H);
    }
}

/// <summary>Draws only the SVG's plain line and circle shapes (outside defs and transformed groups).</summary>
internal sealed class SvgEl(string markup) : Element
{
    readonly XElement _root = XElement.Parse(markup);

    float[] ViewBox => _root.Attribute("viewBox")?.Value.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
        .Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray() ?? [0, 0, 100, 100];

    float Scale(float w, float h) => Math.Min(w / ViewBox[2], float.IsInfinity(h) ? float.MaxValue : h / ViewBox[3]);

    public override Sz Measure(float w, float h) { var s = Scale(w, h); return new(ViewBox[2] * s, ViewBox[3] * s); }

    public override void Draw(XGraphics g, float x, float y, float w, float h)
    {
        var vb = ViewBox;
        float s = Scale(w, h);
        Walk(_root, new Dictionary<string, string>());

        void Walk(XElement e, Dictionary<string, string> inherited)
        {
            var a = new Dictionary<string, string>(inherited);
            foreach (var at in e.Attributes()) a[at.Name.LocalName] = at.Value;
            string N(string k) => a.GetValueOrDefault(k, "0");
            float F(string k) => float.Parse(N(k), CultureInfo.InvariantCulture);
            float X(string k) => x + (F(k) - vb[0]) * s;
            float Y(string k) => y + (F(k) - vb[1]) * s;
            XPen? pen = a.TryGetValue("stroke", out var st) && st != "none"
                ? new XPen(Hex(st, a.ContainsKey("stroke-opacity") ? F("stroke-opacity") : 1),
                    (a.ContainsKey("stroke-width") ? F("stroke-width") : 1) * s)
                : null;
            switch (e.Name.LocalName)
            {
                case "defs": return;
                case "g" when e.Attribute("transform") != null: return;
                case "line" when pen != null: g.DrawLine(pen, X("x1"), Y("y1"), X("x2"), Y("y2")); return;
                case "circle":
                    float r = F("r") * s;
                    var fill = a.GetValueOrDefault("fill", "#000000");
                    if (fill != "none") g.DrawEllipse(new XSolidBrush(Hex(fill)), X("cx") - r, Y("cy") - r, 2 * r, 2 * r);
                    if (pen != null) g.DrawEllipse(pen, X("cx") - r, Y("cy") - r, 2 * r, 2 * r);
                    return;
            }
            foreach (var c in e.Elements()) Walk(c, a);
        }
    }
}
