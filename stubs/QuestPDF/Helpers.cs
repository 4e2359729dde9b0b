// Stellvertreter für QuestPDF: Seitengrößen und Farben.
namespace QuestPDF.Helpers;

/// <summary>Eine Seitengröße in Punkt.</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
}

/// <summary>Farben als Hex-Text.</summary>
public static class Colors
{
    public const string Black = "#000000";

    public static class Grey
    {
        public const string Medium = "#9E9E9E";
        public const string Darken1 = "#757575";
        public const string Darken2 = "#616161";
    }
}
