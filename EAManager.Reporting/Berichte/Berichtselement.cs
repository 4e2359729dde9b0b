/*
 * Defines the column and row records a report table is built from. Each row factory tags its cells
 * with a Zeilenart, and the PDF printer uses that tag to choose borders and font style.
 */
namespace EAManager.Reporting.Berichte;

/// <summary>Beschreibt eine Tabellenspalte eines Berichts.</summary>
public sealed record Berichtsspalte(
    string Kopf,
    bool Rechtsbuendig = false,
    double Breite = 1);

/// <summary>Eine Zeile des Berichts mit vorbereiteten Anzeigetexten.</summary>
public sealed record Berichtszeile(Zeilenart Art, IReadOnlyList<string> Zellen)
{
    public static Berichtszeile Wert(params string[] zellen) => new(Zeilenart.Wert, zellen);
    public static Berichtszeile Gruppe(params string[] zellen) => new(Zeilenart.Gruppe, zellen);
    /// <summary>
    /// Summe creates a Zwischensumme row, not an Ergebnis row, so it gets the thin grey rule and
    /// italic bold text.
    /// </summary>
    public static Berichtszeile Summe(params string[] zellen) => new(Zeilenart.Zwischensumme, zellen);
    public static Berichtszeile Ergebnis(params string[] zellen) =>
        new(Zeilenart.Ergebnis, zellen);
}
