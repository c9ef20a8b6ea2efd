// Stand-in for QuestPDF (not served by the package registry) that draws with PdfSharpCore; written from
// the calls made by DalbeDor.App's Services/PdfService.cs. Text: styled spans wrapped into lines, fonts.

using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal sealed class Span(string text)
{
    public readonly string Text = text;
    public TextStyle Style = TextStyle.Default;
}

/// <summary>A span's style with the page's default text style applied.</summary>
internal sealed record RStyle(float Size, string Color, bool Bold, float Spacing, float? LineHeight)
{
    static readonly Dictionary<(float, bool), XFont> Cache = [];

    public XFont Font
    {
        get
        {
            lock (Cache)
            {
                if (!Cache.TryGetValue((Size, Bold), out var f))
                    Cache[(Size, Bold)] = f = new XFont(Fonts.Family, Size, Bold ? XFontStyle.Bold : XFontStyle.Regular,
                        new XPdfFontOptions(PdfFontEncoding.Unicode));
                return f;
            }
        }
    }

    float Em(int units) => Math.Abs(units) * Size / Font.Metrics.UnitsPerEm;
    public float Ascent => Em(Font.Metrics.Ascent);
    public float Natural => Ascent + Em(Font.Metrics.Descent);
    public float LineH => LineHeight is { } f ? f * Size : Natural;
}

internal sealed class Line
{
    public readonly List<(string Text, RStyle S, float W)> Runs = [];
    public float W, H;
}

internal sealed class TextEl : Element
{
    /// <summary>The default text style of the page being drawn.</summary>
    [ThreadStatic] internal static TextStyle? Default;

    static readonly XGraphics Meter = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);

    public readonly List<Span> Spans = [];

    static RStyle Resolve(TextStyle s)
    {
        var d = Default ?? TextStyle.Default;
        return new(s.Size ?? d.Size ?? 12, s.Color ?? d.Color ?? "#000000", s.IsBold ?? d.IsBold ?? false,
            s.Spacing ?? d.Spacing ?? 0, s.Height ?? d.Height);
    }

    internal static float Width(string s, RStyle st) =>
        s.Length == 0 ? 0 : (float)Meter.MeasureString(s, st.Font).Width + st.Spacing * st.Size * s.EnumerateRunes().Count();

    /// <summary>Greedy word wrapping; a non-breaking space never breaks; a word wider than the line breaks anywhere.</summary>
    internal List<Line> Layout(float maxW)
    {
        var lines = new List<Line>();
        var line = new Line();
        var style = Resolve(Spans.FirstOrDefault()?.Style ?? TextStyle.Default);

        void Finish()
        {
            if (line.Runs.Count > 0)
            {
                var (t, s, _) = line.Runs[^1];
                t = t.TrimEnd(' ');
                line.Runs[^1] = (t, s, Width(t, s));
            }
            line.W = line.Runs.Sum(r => r.W);
            line.H = line.Runs.Count > 0 ? line.Runs.Max(r => r.S.LineH) : style.LineH;
            lines.Add(line);
            line = new Line();
        }

        void Add(string t)
        {
            if (line.Runs.Count > 0 && line.Runs[^1].S == style)
            {
                var (pt, ps, _) = line.Runs[^1];
                line.Runs[^1] = (pt + t, ps, Width(pt + t, ps));
            }
            else line.Runs.Add((t, style, Width(t, style)));
            line.W = line.Runs.Sum(r => r.W);
        }

        void Place(string token)
        {
            var word = token.TrimEnd(' ');
            if (line.Runs.Count > 0 && line.W + Width(word, style) > maxW + 0.5f)
            {
                Finish();
                if (word.Length == 0) return; // spaces at a wrap point are dropped
            }
            if (Width(word, style) <= maxW + 0.5f) { Add(token); return; }
            var parts = Regex.Split(token, "(?<=\u00A0)(?=.)"); // too wide: break after a non-breaking space first
            if (parts.Length > 1) { foreach (var p in parts) Place(p); return; }
            foreach (var r in token.EnumerateRunes())
            {
                if (line.Runs.Count > 0 && line.W + Width(r.ToString(), style) > maxW + 0.5f) Finish();
                Add(r.ToString());
            }
        }

        foreach (var span in Spans)
        {
            style = Resolve(span.Style);
            foreach (Match m in Regex.Matches(span.Text.Replace("\r", ""), @"\n|[^ \n]+ *| +"))
            {
                if (m.Value == "\n") Finish();
                else Place(m.Value);
            }
        }
        if (line.Runs.Count > 0 || lines.Count == 0) Finish();
        return lines;
    }

    internal static void DrawLines(XGraphics g, IEnumerable<Line> lines, float x, float y)
    {
        foreach (var l in lines)
        {
            float baseline = y + l.Runs.Select(r => (l.H - r.S.Natural) / 2 + r.S.Ascent).DefaultIfEmpty(0).Max();
            float cx = x;
            foreach (var (text, s, w) in l.Runs)
            {
                var brush = new XSolidBrush(Hex(s.Color));
                if (s.Spacing == 0) g.DrawString(text, s.Font, brush, cx, baseline);
                else
                {
                    float px = cx;
                    foreach (var r in text.EnumerateRunes())
                    {
                        g.DrawString(r.ToString(), s.Font, brush, px, baseline);
                        px += Width(r.ToString(), s);
                    }
                }
                cx += w;
            }
            y += l.H;
        }
    }

    public override Sz Measure(float w, float h)
    {
        var ls = Layout(w);
        return new(ls.Max(l => l.W), ls.Sum(l => l.H));
    }

    public override void Draw(XGraphics g, float x, float y, float w, float h) => DrawLines(g, Layout(w), x, y);

    public override IEnumerable<Element> Chunks(float w) => Layout(w).Select(l => (Element)new LinesEl([l]));
}

/// <summary>Already wrapped lines: one page-flow piece of a text.</summary>
internal sealed class LinesEl(List<Line> lines) : Element
{
    public override Sz Measure(float w, float h) => new(lines.Max(l => l.W), lines.Sum(l => l.H));
    public override void Draw(XGraphics g, float x, float y, float w, float h) => TextEl.DrawLines(g, lines, x, y);
}

/// <summary>Serves DejaVu Sans (else any TrueType font found, or Arial on Windows) to PdfSharpCore.</summary>
internal sealed class Fonts : IFontResolver
{
    public const string Family = "DejaVu Sans";
    static readonly object Gate = new();
    static bool _installed;
    static readonly string? Regular = Pick(false), Bold = Pick(true);

    static string? Pick(bool bold)
    {
        string[] known = bold
            ? ["/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf", @"C:\Windows\Fonts\arialbd.ttf"]
            : ["/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", @"C:\Windows\Fonts\arial.ttf"];
        return known.FirstOrDefault(File.Exists) ?? (Directory.Exists("/usr/share/fonts")
            ? Directory.EnumerateFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories).Order()
                .FirstOrDefault(f => Path.GetFileName(f).Contains("Bold") == bold
                                     && !Regex.IsMatch(Path.GetFileName(f), "Italic|Oblique"))
            : null);
    }

    public static void Install()
    {
        lock (Gate)
        {
            if (_installed) return;
            GlobalFontSettings.FontResolver = new Fonts();
            _installed = true;
        }
    }

    public string DefaultFontName => Family;

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
        isBold && Bold != null ? new FontResolverInfo("bold") : new FontResolverInfo("regular", isBold, isItalic);

    public byte[] GetFont(string faceName) =>
        File.ReadAllBytes((faceName == "bold" ? Bold : Regular)
                          ?? throw new FileNotFoundException("No TrueType font found (install fonts-dejavu-core)."));
}
