// Stand-in for QuestPDF (not served by the package registry) that draws with PdfSharpCore; written from
// the calls made by DalbeDor.App's Services/PdfService.cs. Public types of QuestPDF, .Helpers, .Infrastructure.

namespace QuestPDF
{
    using QuestPDF.Infrastructure;

    public static class Settings
    {
        /// <summary>Kept for source compatibility; the stand-in has no licensing.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Helpers
{
    public sealed class PageSize(float width, float height)
    {
        public float Width { get; } = width;
        public float Height { get; } = height;
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f);
        public static PageSize A5 => new(419.53f, 595.28f);
    }
}

namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// QuestPDF also defines Professional and Enterprise; only Community exists here.
    /// </summary>
    public enum LicenseType { Community }

    public enum Unit { Point, Millimetre }

    /// <summary>Receives pages (see PageExtensions.Page).</summary>
    public interface IDocumentContainer;

    /// <summary>A slot holding one element; filled by the fluent extension methods.</summary>
    public interface IContainer;

    public interface ITableCellContainer : IContainer;

    /// <summary>Text style; unset values fall back to the page's default text style.</summary>
    public sealed record TextStyle
    {
        public static TextStyle Default { get; } = new();
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal bool? IsBold { get; init; }
        internal float? Spacing { get; init; }
        internal float? Height { get; init; }
    }
}
