namespace EAManager.Core.Auswertungen;

/// <summary>
/// Eine Zeile der Plus-Minus-Rechnung - brutto und netto
/// je Buchungskreis.
/// </summary>
/// <remarks>
/// Numerisch je Buchungskreis - Ausgabe und Sortierung uebernimmt der Aufrufer.
/// </remarks>
/// <param name="Buchungskreis">
/// Name des Buchungskreises.
/// </param>
/// <param name="BruttoEinnahmen">
/// Brutto-Einnahmen.
/// </param>
/// <param name="BruttoAusgaben">
/// Brutto-Ausgaben.
/// </param>
/// <param name="NettoEinnahmen">
/// Netto-Einnahmen - ohne Vorsteuer/USt.
/// </param>
/// <param name="NettoAusgaben">
/// Netto-Ausgaben - ohne Vorsteuer/USt.
/// </param>
public sealed record PlusMinusZeile(
  string Buchungskreis,
  decimal BruttoEinnahmen,
  decimal BruttoAusgaben,
  decimal NettoEinnahmen,
  decimal NettoAusgaben)
{
  /// <summary>
  /// Brutto-Ergebnis.
  /// </summary>
  public decimal BruttoDifferenz =>
    this.BruttoEinnahmen - this.BruttoAusgaben;

  /// <summary>
  /// Netto-Ergebnis.
  /// </summary>
  public decimal NettoDifferenz =>
    this.NettoEinnahmen - this.NettoAusgaben;
}
