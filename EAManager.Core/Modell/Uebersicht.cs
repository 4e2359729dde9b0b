namespace EAManager.Core.Modell;

/// <summary>
/// Die Jahresuebersicht - Einnahmen, Umsatzsteuer, Ausgaben und Vorsteuer.
/// </summary>
public sealed record Uebersicht(
    decimal Einnahmen,
    decimal Umsatzsteuer,
    decimal Ausgaben,
    decimal Vorsteuer)
{
    /// <summary>Ein Jahr ohne Buchungszeile - alle vier Zahlen 0.</summary>
    public static readonly Uebersicht Leer = new(0m, 0m, 0m, 0m);
}
