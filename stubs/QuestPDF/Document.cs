// Stand-in for QuestPDF (not served by the package registry) that draws with PdfSharpCore; written from
// the calls made by DalbeDor.App's Services/PdfService.cs. The document, its pages and their page flow.

using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    readonly Action<IDocumentContainer> _handler;
    Document(Action<IDocumentContainer> handler) => _handler = handler;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    /// <summary>Lays out every page and writes the PDF to <paramref name="filePath"/>.</summary>
    public void GeneratePdf(string filePath)
    {
        Fonts.Install();
        var pages = new DocumentContainer();
        _handler(pages);
        using var pdf = new PdfDocument();
        foreach (var p in pages.Pages) p.Render(pdf);
        pdf.Save(filePath);
    }
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public readonly List<PageDescriptor> Pages = [];
}

public static class PageExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)document).Pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    PageSize _size = PageSizes.A4;
    float _margin;
    TextStyle _style = TextStyle.Default;
    readonly Container _background = new(), _header = new(), _content = new(), _footer = new();

    internal PageDescriptor() { }

    public void Size(PageSize pageSize) => _size = pageSize;
    public void Margin(float value, Unit unit = Unit.Point) => _margin = unit == Unit.Millimetre ? value * 72f / 25.4f : value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(TextStyle.Default);
    public IContainer Background() => _background;
    public IContainer Header() => _header;
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;

    /// <summary>
    /// Adds as many PDF pages as the content needs: its pieces (column items, table rows, text lines) go
    /// on one after the other and a piece that does not fit starts a new page, which gets the background,
    /// header and footer again (and a table's header rows before a continued table).
    /// </summary>
    internal void Render(PdfDocument pdf)
    {
        TextEl.Default = _style;
        float pw = _size.Width, ph = _size.Height, m = _margin, cw = pw - 2 * m;
        float hh = _header.Measure(cw, ph - 2 * m).H, fh = _footer.Measure(cw, ph - 2 * m).H;
        float top = m + hh, ch = ph - 2 * m - hh - fh, y = 0;
        XGraphics? g = null;

        void NewPage()
        {
            g?.Dispose();
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(pw);
            page.Height = XUnit.FromPoint(ph);
            g = XGraphics.FromPdfPage(page);
            _background.Draw(g, 0, 0, pw, ph);
            _header.Draw(g, m, m, cw, hh);
            _footer.Draw(g, m, ph - m - fh, cw, fh);
            y = 0;
        }

        NewPage();
        foreach (var piece in _content.Chunks(cw))
        {
            float h = piece.Measure(cw, ch).H;
            if (y > 0 && y + h > ch + 0.5f)
            {
                NewPage();
                if (piece.RepeatHeader is { } rh)
                {
                    float rhh = rh.Measure(cw, ch).H;
                    rh.Draw(g!, m, top, cw, rhh);
                    y = rhh;
                }
            }
            piece.Draw(g!, m, top + y, cw, h);
            y += h;
        }
        g?.Dispose();
        TextEl.Default = null;
    }
}
