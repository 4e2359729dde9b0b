// Stellvertreter für QuestPDF: die Fluent-Beschreibungen, aus denen Berichtsdrucker ein Dokument baut.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Ein Platz mit Polster, Rändern, Ausrichtung und höchstens einem Inhalt.</summary>
internal sealed class Behaelter : IContainer
{
    public float PolsterOben, PolsterUnten, PolsterLinks, PolsterRechts;
    public float RandOben, RandUnten;
    public string Randfarbe = Colors.Black;
    public bool Rechtsbuendig, Untenbuendig;

    /// <summary>TextBlockDescriptor, TextDescriptor, RowDescriptor, ColumnDescriptor oder TableDescriptor.</summary>
    public object? Inhalt;
}

public static class ContainerExtensions
{
    private static Behaelter B(IContainer behaelter) => (Behaelter)behaelter;

    private static IContainer Mit(IContainer behaelter, Action<Behaelter> aendern)
    {
        aendern(B(behaelter));
        return behaelter;
    }

    public static void Element(this IContainer behaelter, Action<IContainer> inhalt) => inhalt(behaelter);

    public static IContainer PaddingBottom(this IContainer behaelter, float wert) => Mit(behaelter, b => b.PolsterUnten += wert);

    public static IContainer PaddingVertical(this IContainer behaelter, float wert) =>
        Mit(behaelter, b => { b.PolsterOben += wert; b.PolsterUnten += wert; });

    public static IContainer PaddingHorizontal(this IContainer behaelter, float wert) =>
        Mit(behaelter, b => { b.PolsterLinks += wert; b.PolsterRechts += wert; });

    public static IContainer BorderTop(this IContainer behaelter, float staerke) => Mit(behaelter, b => b.RandOben = staerke);

    public static IContainer BorderBottom(this IContainer behaelter, float staerke) => Mit(behaelter, b => b.RandUnten = staerke);

    public static IContainer BorderColor(this IContainer behaelter, string farbe) => Mit(behaelter, b => b.Randfarbe = farbe);

    public static IContainer AlignRight(this IContainer behaelter) => Mit(behaelter, b => b.Rechtsbuendig = true);

    public static IContainer AlignBottom(this IContainer behaelter) => Mit(behaelter, b => b.Untenbuendig = true);

    public static TextBlockDescriptor Text(this IContainer behaelter, string text)
    {
        var block = new TextBlockDescriptor(text);
        B(behaelter).Inhalt = block;
        return block;
    }

    public static void Text(this IContainer behaelter, Action<TextDescriptor> inhalt) => inhalt((TextDescriptor)(B(behaelter).Inhalt = new TextDescriptor()));

    public static void Row(this IContainer behaelter, Action<RowDescriptor> inhalt) => inhalt((RowDescriptor)(B(behaelter).Inhalt = new RowDescriptor()));

    public static void Column(this IContainer behaelter, Action<ColumnDescriptor> inhalt) => inhalt((ColumnDescriptor)(B(behaelter).Inhalt = new ColumnDescriptor()));

    public static void Table(this IContainer behaelter, Action<TableDescriptor> inhalt) => inhalt((TableDescriptor)(B(behaelter).Inhalt = new TableDescriptor()));
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle stil, float groesse) => stil with { Groesse = groesse };

    public static TextStyle FontFamily(this TextStyle stil, string familie) => stil with { Familie = familie };

    public static TextStyle FontColor(this TextStyle stil, string farbe) => stil with { Farbe = farbe };
}

/// <summary>Ein Text in einem Stil.</summary>
public sealed class TextBlockDescriptor(string text)
{
    internal string Inhalt { get; } = text;
    internal TextStyle Stil { get; private set; } = TextStyle.Default;

    public TextBlockDescriptor Bold() { Stil = Stil with { Fett = true }; return this; }

    public TextBlockDescriptor Italic() { Stil = Stil with { Kursiv = true }; return this; }

    public TextBlockDescriptor FontSize(float groesse) { Stil = Stil.FontSize(groesse); return this; }

    public TextBlockDescriptor FontColor(string farbe) { Stil = Stil.FontColor(farbe); return this; }
}

/// <summary>Ein Text aus Stücken, auch der Seitenzahl und der Seitenanzahl.</summary>
public sealed class TextDescriptor
{
    internal enum Stueckart { Text, Seitenzahl, Seitenanzahl }

    internal List<(Stueckart Art, string Text)> Stuecke { get; } = [];
    internal TextStyle Stil { get; private set; } = TextStyle.Default;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> stil) => Stil = stil(Stil);

    public void Span(string text) => Stuecke.Add((Stueckart.Text, text));

    public void CurrentPageNumber() => Stuecke.Add((Stueckart.Seitenzahl, ""));

    public void TotalPages() => Stuecke.Add((Stueckart.Seitenanzahl, ""));

    /// <summary>Der Text mit eingesetzten Zahlen.</summary>
    internal string Fertig(int seite, int seiten) => string.Concat(Stuecke.Select(s => s.Art switch
    {
        Stueckart.Seitenzahl => seite.ToString(),
        Stueckart.Seitenanzahl => seiten.ToString(),
        _ => s.Text,
    }));
}

/// <summary>Plätze nebeneinander, im Verhältnis ihrer Gewichte breit.</summary>
public sealed class RowDescriptor
{
    internal List<(float Gewicht, Behaelter Platz)> Plaetze { get; } = [];

    public IContainer RelativeItem(float gewicht = 1)
    {
        var platz = new Behaelter();
        Plaetze.Add((gewicht, platz));
        return platz;
    }
}

/// <summary>Plätze untereinander.</summary>
public sealed class ColumnDescriptor
{
    internal List<Behaelter> Plaetze { get; } = [];

    public IContainer Item()
    {
        var platz = new Behaelter();
        Plaetze.Add(platz);
        return platz;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<float> Gewichte { get; } = [];

    public void RelativeColumn(float gewicht = 1) => Gewichte.Add(gewicht);
}

public sealed class TableCellDescriptor
{
    internal List<Behaelter> Zellen { get; } = [];

    public IContainer Cell()
    {
        var zelle = new Behaelter();
        Zellen.Add(zelle);
        return zelle;
    }
}

/// <summary>Eine Tabelle: Zellen füllen die Spalten Zeile für Zeile; der Kopf steht auf jeder Seite.</summary>
public sealed class TableDescriptor
{
    internal TableColumnsDefinitionDescriptor Spalten { get; } = new();
    internal TableCellDescriptor Kopf { get; } = new();
    internal TableCellDescriptor Koerper { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> spalten) => spalten(Spalten);

    public void Header(Action<TableCellDescriptor> kopf) => kopf(Kopf);

    public IContainer Cell() => Koerper.Cell();
}

/// <summary>Eine Seitenvorlage: Größe, Rand, Grundschrift, Kopf, Inhalt und Fuß.</summary>
public sealed class PageDescriptor
{
    internal PageSize Groesse { get; private set; } = PageSizes.A4;
    internal float Rand { get; private set; }
    internal TextStyle Stil { get; private set; } = new() { Groesse = 12, Farbe = Colors.Black };
    internal Behaelter Kopf { get; } = new();
    internal Behaelter Inhalt { get; } = new();
    internal Behaelter Fuss { get; } = new();

    public void Size(PageSize groesse) => Groesse = groesse;

    public void Margin(float wert, Unit einheit = Unit.Point) => Rand = wert * einheit switch
    {
        Unit.Centimetre => 72f / 2.54f,
        Unit.Millimetre => 72f / 25.4f,
        Unit.Inch => 72f,
        _ => 1f,
    };

    public void DefaultTextStyle(Func<TextStyle, TextStyle> stil) => Stil = stil(Stil).Ueber(Stil);

    public IContainer Header() => Kopf;

    public IContainer Content() => Inhalt;

    public IContainer Footer() => Fuss;
}
