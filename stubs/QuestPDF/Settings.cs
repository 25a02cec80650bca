// Stand-in for QuestPDF (not served by any registry here): only the settings and types that DalteTix calls.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// This value is never read here. QuestPDF itself refuses to generate a document while no
        /// license is set.
        /// </summary>
        public static LicenseType? License { get; set; }
        public static bool UseSystemFonts { get; set; } = true;
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Professional }

    public interface IContainer { }

    public interface IDocumentContainer { }

    public class TextStyle
    {
        internal float? Size { get; set; }
        internal bool? IsBold { get; set; }
        internal string? Color { get; set; }

        public TextStyle FontSize(float value) { Size = value; return this; }
    }
}

namespace QuestPDF.Helpers
{
    public record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.4f, 842f);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
    }
}
