namespace EAManager.Reporting.Berichte;

/// <summary>Rohdaten einer Auswertung zur maschinellen weiteren Verarbeitung, etwa als CSV.</summary>
public sealed record Datenblatt(IReadOnlyList<string> Spalten, IReadOnlyList<IReadOnlyList<string>> Zeilen);
