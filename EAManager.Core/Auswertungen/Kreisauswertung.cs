/*
 * Sums the bookings of one mandant and fiscal period per booking circle in SQL, optionally for one
 * circle only. It splits the resulting rows into income and expense lists of Kreiszeile. The
 * result record derives its totals and the net and gross result from those rows on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace EAManager.Core.Auswertungen;

/// <summary>Einnahmen/Ausgaben je Buchungskreis. SummeEinnahmenNetto/-Brutto usw. aus den Zeilen.</summary>
public sealed record Kreisauswertung(IReadOnlyList<Kreiszeile> Einnahmen, IReadOnlyList<Kreiszeile> Ausgaben)
{
    public decimal SummeEinnahmenNetto => Einnahmen.Sum(z => z.Netto);
    public decimal SummeEinnahmenBrutto => Einnahmen.Sum(z => z.Brutto);
    public decimal SummeAusgabenNetto => Ausgaben.Sum(z => z.Netto);
    public decimal SummeAusgabenBrutto => Ausgaben.Sum(z => z.Brutto);
    public decimal ErgebnisNetto => SummeEinnahmenNetto - SummeAusgabenNetto;
    public decimal ErgebnisBrutto => SummeEinnahmenBrutto - SummeAusgabenBrutto;
}

/// <summary>Buchungskreisauswertung — die Kreistabelle des Access-Reports (Q_Buchungskreismanuell).</summary>
public static class Buchungskreisauswertung
{
    /// <summary>
    /// One aggregated row per income flag and circle, as returned by the grouped query.
    /// </summary>
    sealed class Rohzeile
    {
        public string? Buchungskreis { get; init; }
        public long IstEinnahme { get; init; }
        public long Netto { get; init; }
        public long Brutto { get; init; }
    }

    /// <summary>
    /// Tabelle Q_Buchungskreismanuell des Access-Reports. Netto wie im Standard-EAR: EU-Buchungen
    /// ohne Steuer-Abzug; Brutto the raw <c>Betrag</c> sum. Ausgaben: IstEinnahme &lt;&gt; 1.
    /// </summary>
    public static Kreisauswertung Rechne(SqliteConnection db, Guid mandant, long zeitraum, long? nurBuchungskreis = null)
    {
        // Grouping by the circle id as well as its name keeps two circles with the same name
        // apart, and rows are ordered by id, not name. Netto follows the same EU rule as the
        // detail table, summed per group.
        var zeilen = db.Query<Rohzeile>(@"SELECT k.BKName AS Buchungskreis,
       u.IstEinnahme AS IstEinnahme,
       SUM(CASE WHEN u.IstEU = 1 THEN u.Betrag ELSE u.Betrag - b.St_Betrag END) AS Netto,
       SUM(u.Betrag) AS Brutto
FROM T_Zeitraum z
  JOIN T_Buchungen u        ON z.mandant = u.mandant AND z.id = u.Wirtschaftsjahr
  JOIN T_BKreis k           ON k.mandant = u.mandant AND k.id = u.BK
  JOIN t_kontenbewegungen b ON u.mandant = b.mandant AND u.ID = b.Buchungen_id
WHERE b.Konten_Nr <> 2021
  AND u.Wirtschaftsjahr = @zeitraum
  AND u.mandant = @mandant
  " + (nurBuchungskreis is null ? "" : "AND u.BK = @kreis") + @"
GROUP BY u.IstEinnahme, u.BK, k.BKName
ORDER BY u.IstEinnahme, u.BK",
            new { mandant, zeitraum, kreis = nurBuchungskreis }).ToList();

        // Rows whose IstEinnahme is not 1 go to Ausgaben. Umwandeln keeps the SQL order and maps a
        // null circle name to "".
        return new Kreisauswertung(Umwandeln(zeilen.Where(z => z.IstEinnahme == 1)), Umwandeln(zeilen.Where(z => z.IstEinnahme != 1)));
    }

    static List<Kreiszeile> Umwandeln(IEnumerable<Rohzeile> zeilen) =>
        zeilen.Select(z => new Kreiszeile(z.Buchungskreis ?? "", Geld.ZuEuro(z.Netto), Geld.ZuEuro(z.Brutto))).ToList();
}
