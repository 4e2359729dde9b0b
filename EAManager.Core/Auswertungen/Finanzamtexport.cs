namespace EAManager.Core.Auswertungen;

using Dapper;
using Microsoft.Data.Sqlite;

/// <summary>
/// Eine Zeile des Finanzamt-Exports - das 1:1-Nachbild
/// der Spalten Datum, Belegnummer, Text, Steuersatz und
/// Betrag samt Vorsteuer.
/// </summary>
/// <param name="Buchungsdatum">
/// Buchungsdatum der Kassenbuchung.
/// </param>
/// <param name="Belegnummer">
/// Belegnummer der Kopfzeile.
/// </param>
/// <param name="Text">
/// Buchungstext.
/// </param>
/// <param name="BruttoBetrag">
/// Zahlbetrag - einnahmenseitig mit dem Plus, ausgabenseitig
/// mit dem Minus versehen, bei Drittland-Buchungen null.
/// </param>
/// <param name="Steuersatz">
/// Steuersatz in Prozent.
/// </param>
/// <param name="Vorsteuer">
/// Im Betrag enthaltene Vorsteuer - nur bei Ausgaben.
/// </param>
/// <param name="Umsatzsteuer">
/// Im Betrag enthaltene Umsatzsteuer - bei Einnahmen und
/// innergemeinschaftlichen Erwerben.
/// </param>
public sealed record Finanzamtzeile(
  DateOnly Buchungsdatum,
  int Belegnummer,
  string Text,
  decimal BruttoBetrag,
  decimal Steuersatz,
  decimal Vorsteuer,
  decimal Umsatzsteuer);

/// <summary>
/// Rechnung des Finanzamt-Exports. Eine Zeile je
/// Kontenbewegung fuer den gewaehlten Zeitraum.
/// </summary>
/// <remarks>
/// Ersetzt das Access-Makro mMach_Finanzamtexport_Files samt
/// Excel-Master (v3.x_Finanzamt.xls).
///
/// <para>
/// Die Finanzamtzeilen bleiben gewollt roh - sie spiegeln die
/// Buchungen, nicht die UStVa.
/// </para>
/// </remarks>
public static class Finanzamtexport
{
  /// <summary>
  /// Rohzeile aus Kopf und Kontenbewegung - das Ausgangsmaterial der
  /// Rechnung. Die Steuerbetrags-Spalte stammt aus derselben
  /// Kontenbewegung; die Vorsteuer-Gegenbuchung (Konto 2021) wird
  /// ausgeschlossen.
  /// </summary>
  private sealed class Rohzeile
  {
    /// <summary>
    /// SQLite returns dates as text, so the date stays a string here and is parsed into a DateOnly
    /// after the query.
    /// </summary>
    public string Datum { get; init; } = "";
    public long Belegnummer { get; init; }
    public string? Text { get; init; }
    public long Steuersatz { get; init; }
    /// <summary>
    /// Amounts arrive as long integers and go through Geld.ZuEuro; the sign comes only from
    /// IstEinnahme, not from this value.
    /// </summary>
    public long Betrag { get; init; }
    /// <summary>
    /// Flags are compared with 1 exactly, so any other stored value, including 2 or -1, counts as
    /// false.
    /// </summary>
    public long IstEinnahme { get; init; }
    public long IstEU { get; init; }
    public long IstDrittland { get; init; }
    public long Steuerbetrag { get; init; }
  }

  /// <summary>
  /// Berechnet die Aufstellung.
  ///
  /// <para>
  /// Buchungen mit der Konten-Nr 2021 sind reine
  /// Vorsteuer-Gegenbuchungen: Ohne den Ausschluss stuende jeder
  /// innergemeinschaftliche Erwerb doppelt in der Aufstellung.
  /// </para>
  /// </summary>
  /// <param name="db">
  /// Die offene Verbindung.
  /// </param>
  /// <param name="mandant">
  /// Der eingeloggte Mandant.
  /// </param>
  /// <param name="zeitraum">
  /// Das Zeitraum-Tag des Wirtschaftsjahres.
  /// </param>
  /// <param name="von">
  /// Beginn der Abfrage.
  /// </param>
  /// <param name="bis">
  /// Ende der Abfrage.
  /// </param>
  /// <returns>
  /// Die Zeilen, chronologisch nach Datum und Buchung geordnet.
  /// </returns>
  public static IReadOnlyList<Finanzamtzeile> Rechne(
    SqliteConnection db,
    Guid mandant,
    long zeitraum,
    DateOnly von,
    DateOnly bis)
  {
    // The date bounds are passed as yyyy-MM-dd text, so BETWEEN compares strings; this only orders
    // correctly while Buchungsdatum is stored in the same ISO form. Both ends are inclusive.
    var zeilen = db.Query<Rohzeile>(
      """
      SELECT u.Buchungsdatum AS Datum,
             u.Belegnummer   AS Belegnummer,
             u.[Text]        AS Text,
             u.Steuersatz    AS Steuersatz,
             u.Betrag        AS Betrag,
             u.IstEinnahme   AS IstEinnahme,
             u.IstEU         AS IstEU,
             u.IstDrittland  AS IstDrittland,
             b.St_Betrag     AS Steuerbetrag
      FROM T_Buchungen u
        JOIN t_kontenbewegungen b ON u.mandant = b.mandant AND u.ID = b.Buchungen_id
        JOIN T_Kontenplan k       ON k.Kontonummer = b.Konten_Nr
      -- Konto 2021 ist die Vorsteuer-Gegenbuchung zu 1021 - ohne diesen
      -- Ausschluss stuende jeder innergemeinschaftliche Erwerb doppelt da.
      WHERE b.Konten_Nr <> 2021
        AND u.Wirtschaftsjahr = @zeitraum
        AND u.Buchungsdatum BETWEEN @von AND @bis
        AND u.mandant = @mandant
      ORDER BY u.Buchungsdatum, u.ID
      """,
      new
      {
        mandant,
        zeitraum,
        von = von.ToString("yyyy-MM-dd"),
        bis = bis.ToString("yyyy-MM-dd")
      });

    // The spread copies the lazy Dapper result into a list, so the query runs once and the caller
    // gets a fixed snapshot.
    return [.. zeilen.Select(z =>
    {
      // Income keeps a positive amount, expenses are negated; an EU purchase is an expense, so it
      // gets a minus amount and its tax in both tax columns.
      var einnahme = z.IstEinnahme == 1;
      var eu = z.IstEU == 1;
      var drittland = z.IstDrittland == 1;
      var brutto = Geld.ZuEuro(z.Betrag);
      var steuerbetrag = Geld.ZuEuro(z.Steuerbetrag);

      // Drittland wins over everything: such a row shows an amount of zero even when it is an
      // income, while the two tax columns are still filled from the flags.
      return new Finanzamtzeile(
        DateOnly.Parse(z.Datum),
        (int) z.Belegnummer,
        z.Text ?? string.Empty,
        drittland ? decimal.Zero :
          einnahme ? brutto : -brutto,
        Steuersatz.ZuProzent((int) z.Steuersatz),
        einnahme ? decimal.Zero : steuerbetrag,
        eu || einnahme ? steuerbetrag : decimal.Zero);
    })];
  }
}
