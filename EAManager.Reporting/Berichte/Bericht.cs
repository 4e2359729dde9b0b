namespace EAManager.Reporting.Berichte;

/// <summary>
/// Art einer Berichts-Zeile: Datenzeile, Gruppenüberschrift, Zeitraum- bzw. Schlusssumme.
/// </summary>
public enum Zeilenart
{
    /// <summary>
    /// Default value, so a row whose kind is not set counts as a data row.
    /// </summary>
    Wert = 0,
    Gruppe = 1,
    Zwischensumme = 2,
    /// <summary>
    /// Marks the closing line of a report.
    /// </summary>
    Ergebnis = 3
}

/// <summary>
/// Druckfertig aufbereiteter Bericht. Werte und Datumsangaben liegen als fertige Texte vor.
/// </summary>
/// <remarks>
/// Ein formatierter Bericht: Titel, Name, Zeitraum, Spalten und Zeilen, dazu auf Wunsch
/// die Daten als Datenblatt (<c>null</c>, wo es keines gibt).
/// </remarks>
public sealed record Bericht(
    string Titel,
    string Name,
    string Zeitraum,
    IReadOnlyList<Berichtsspalte> Spalten,
    IReadOnlyList<Berichtszeile> Zeilen,
    Datenblatt? Daten = null);
