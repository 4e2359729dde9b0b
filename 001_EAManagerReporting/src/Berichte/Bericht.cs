namespace EAManager.Reporting.Berichte;

/// <summary>
/// Druckfertig aufbereiteter Bericht. Werte und Datumsangaben liegen als fertige Texte vor.
/// </summary>
public sealed record Bericht(
    string Titel,
    string Name,
    string Zeitraum,
    IReadOnlyList<Berichtsspalte> Spalten,
    IReadOnlyList<Berichtszeile> Zeilen);
