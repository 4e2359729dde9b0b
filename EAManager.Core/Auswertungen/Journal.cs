namespace EAManager.Core.Auswertungen;

using Dapper;
using Microsoft.Data.Sqlite;

/// <summary>
/// Eine Zeile des Export Buchungsjournal -
/// das 1:1-Nachbild der Spalten in exp.00 bzw. der Excel-Vorlage
/// v3.x_Journal.xls.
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
/// <param name="Betrag">
/// Vorzeichenbehafteter Zahlbetrag der Kontensaetze.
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
/// <param name="Buchungskreis">
/// Name des Buchungskreises, leer wenn keiner zugeordnet ist.
/// </param>
public sealed record Journalzeile(
  DateOnly Buchungsdatum,
  int Belegnummer,
  string Text,
  decimal Betrag,
  decimal Steuersatz,
  decimal? Vorsteuer,
  decimal? Umsatzsteuer,
  string Buchungskreis = "");

/// <summary>
/// Rechnung des Buchungsjournals.
/// Eine Zeile je Kontensatz fuer den gewaehlten Zeitraum.
/// </summary>
/// <remarks>
/// Ersetzt das Access-Makro mMach_Buchungsjournal_Files samt
/// Excel-Master (v3.x_Journal.xls).
///
/// <para>
/// Die Journalzeilen bleiben absichtlich unveraendert, weil sie die
/// Buchungen Zeile fuer Zeile spiegeln; die Einordnung verlangt die
/// UStVa.
/// </para>
/// </remarks>
public static class Journal
{
  /// <summary>
  /// Rohzeile aus Kopf und Kontenbewegung - das Ausgangsmaterial der
  /// Rechnung. Die Steuerbetrags-Spalte stammt aus derselben
  /// Kontenbewegung, und die Vorsteuer-Gegenbuchung (Konto 2021) ist
  /// von diesen Zeilen ausgeschlossen.
  /// </summary>
  private sealed class Rohzeile
  {
    /// <summary>
    /// Kept as text because SQLite hands dates back as strings; DateOnly.Parse below throws if a
    /// stored date is not parseable.
    /// </summary>
    public string Datum { get; init; } = "";
    /// <summary>
    /// Narrowed to int below; a receipt number beyond int range would wrap silently outside a
    /// checked context.
    /// </summary>
    public long Belegnummer { get; init; }
    public string? Text { get; init; }
    public long Steuersatz { get; init; }
    public long Betrag { get; init; }
    public long IstEinnahme { get; init; }
    public long IstEU { get; init; }
    public long Steuerbetrag { get; init; }
    /// <summary>
    /// Null when the LEFT JOIN finds no matching booking area; mapped to an empty string below.
    /// </summary>
    public string? Buchungskreis { get; init; }
  }

  /// <summary>
  /// Berechnet das Journal.
  ///
  /// <para>
  /// Buchungen mit der Konten-Nr 2021 sind reine
  /// Vorsteuer-Gegenbuchungen: Ohne den Ausschluss stuende jeder
  /// innergemeinschaftliche Erwerb doppelt im Journal.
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
  public static IReadOnlyList<Journalzeile> Rechne(
    SqliteConnection db,
    Guid mandant,
    long zeitraum,
    DateOnly von,
    DateOnly bis)
  {
    // One row comes back per account movement, so a posting with several movements appears several
    // times with the same header date, receipt number and text.
    var zeilen = db.Query<Rohzeile>(
      """
      SELECT u.Buchungsdatum AS Datum,
             u.Belegnummer   AS Belegnummer,
             u.[Text]        AS Text,
             u.Steuersatz    AS Steuersatz,
             u.Betrag        AS Betrag,
             u.IstEinnahme   AS IstEinnahme,
             u.IstEU         AS IstEU,
             b.St_Betrag     AS Steuerbetrag,
             k2.BKName       AS Buchungskreis
      FROM T_Buchungen u
        JOIN t_kontenbewegungen b ON u.mandant = b.mandant AND u.ID = b.Buchungen_id
        JOIN T_Kontenplan k       ON k.Kontonummer = b.Konten_Nr
        -- Bewusst LEFT: Der Buchungskreis dient allein dem Export. BK
        -- darf leer sein - gebucht wird so nicht, aus einer
        -- Access-Uebernahme kann es aber kommen. Ein INNER JOIN liesse
        -- solche Buchungen aus dem Journal verschwinden.
        LEFT JOIN T_BKreis k2     ON k2.mandant = u.mandant AND k2.id = u.BK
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

    // Materialised once here so the caller never re-runs the query by enumerating again.
    return [.. zeilen.Select(z =>
    {
      // Only the value 1 counts as true for each flag.
      var einnahme = z.IstEinnahme == 1;
      var eu = z.IstEU == 1;
      // Unlike the tax-office export, there is no Drittland case here: every amount keeps its
      // signed value.
      var betrag = Geld.ZuEuro(z.Betrag);
      var steuerbetrag = Geld.ZuEuro(z.Steuerbetrag);

      // The tax columns use null rather than zero for "not applicable", so an expense has no
      // output tax and a plain income has no input tax. An EU purchase is an expense and fills
      // both with the same amount, e.g. a 100.00 movement tax gives Vorsteuer 100.00 and
      // Umsatzsteuer 100.00.
      return new Journalzeile(
        DateOnly.Parse(z.Datum),
        (int) z.Belegnummer,
        z.Text ?? string.Empty,
        einnahme ? betrag : -betrag,
        Steuersatz.ZuProzent((int) z.Steuersatz),
        einnahme ? null : steuerbetrag,
        eu || einnahme ? steuerbetrag : null,
        z.Buchungskreis ?? string.Empty);
    })];
  }
}
