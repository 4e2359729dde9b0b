namespace EAManager.Core.Modell;

/// <summary>
/// Eine einzelne Zeile einer Buchung.
/// </summary>
public sealed record Buchungszeile(
    long Id,
    DateOnly Buchungsdatum,
    int Belegnummer,
    string Text,
    decimal Steuersatz,
    decimal Betrag,
    decimal Steuer,
    string Buchungskreis);
