namespace EAManager.Core.Auswertungen;

/// <summary>Eine Zeile der Kreisauswertung: Buchungskreis, Netto, Brutto.</summary>
public sealed record Kreiszeile(string Buchungskreis, decimal Netto, decimal Brutto);
