// Stellvertreter für QuestPDF: Grundtypen.
namespace QuestPDF.Infrastructure;

public enum LicenseType
{
    Community,
    Professional,
    Enterprise,
}

public enum Unit
{
    Point,
    Centimetre,
    Millimetre,
    Inch,
}

/// <summary>Ein Platz auf der Seite, den die Fluent-Methoden ausgestalten.</summary>
public interface IContainer
{
}

/// <summary>Das Dokument, dem Seiten hinzugefügt werden.</summary>
public interface IDocumentContainer
{
    void Page(Action<Fluent.PageDescriptor> beschreibung);
}

/// <summary>Eine Schrift: was nicht gesetzt ist, erbt vom umgebenden Stil.</summary>
public sealed record TextStyle
{
    public float? Groesse { get; init; }
    public string? Familie { get; init; }
    public string? Farbe { get; init; }
    public bool? Fett { get; init; }
    public bool? Kursiv { get; init; }

    public static TextStyle Default { get; } = new();

    /// <summary>Dieser Stil über einem umgebenden.</summary>
    public TextStyle Ueber(TextStyle aussen) => new()
    {
        Groesse = Groesse ?? aussen.Groesse,
        Familie = Familie ?? aussen.Familie,
        Farbe = Farbe ?? aussen.Farbe,
        Fett = Fett ?? aussen.Fett,
        Kursiv = Kursiv ?? aussen.Kursiv,
    };
}
