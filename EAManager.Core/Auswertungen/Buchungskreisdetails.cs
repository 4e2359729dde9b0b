/*
 * Loads every single booking of one mandant and fiscal period from SQLite, optionally for one
 * booking circle only. It splits them into income and expenses and groups each side by circle name
 * for a detailed report. Rechne runs the query and hands the rows to Gruppieren twice. The records
 * above compute group and overall sums on each property access instead of storing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace EAManager.Core.Auswertungen;

/// <summary>Eine Belegzeile innerhalb eines Buchungskreises.</summary>
public sealed record Detailzeile(int Belegnummer, DateOnly Belegdatum, string Text, decimal Netto, decimal Brutto);

/// <summary>Alle Belege eines Buchungskreises; SummeNetto/SummeBrutto die Gruppensumme.</summary>
public sealed record Detailgruppe(string Buchungskreis, IReadOnlyList<Detailzeile> Belege)
{
    /// <summary>
    /// Recomputed from Belege on every read; an empty group sums to 0.
    /// </summary>
    public decimal SummeNetto => Belege.Sum(z => z.Netto);
    public decimal SummeBrutto => Belege.Sum(z => z.Brutto);
}

/// <summary>Summen über alle Buchungskreise; Ergebnis* die Differenz.</summary>
public sealed record Detailauswertung(IReadOnlyList<Detailgruppe> Einnahmen, IReadOnlyList<Detailgruppe> Ausgaben)
{
    public decimal SummeEinnahmenNetto => Einnahmen.Sum(g => g.SummeNetto);
    public decimal SummeEinnahmenBrutto => Einnahmen.Sum(g => g.SummeBrutto);
    public decimal SummeAusgabenNetto => Ausgaben.Sum(g => g.SummeNetto);
    public decimal SummeAusgabenBrutto => Ausgaben.Sum(g => g.SummeBrutto);
    /// <summary>
    /// Positive when income exceeds expenses: Einnahmen 500 minus Ausgaben 300 gives 200.
    /// </summary>
    public decimal ErgebnisNetto => SummeEinnahmenNetto - SummeAusgabenNetto;
    public decimal ErgebnisBrutto => SummeEinnahmenBrutto - SummeAusgabenBrutto;
}

/// <summary>Buchungskreisdetails — die detaillierte Einzelbeleg-Tabelle des Access-Reports (Q_Buchungskreisdetails).</summary>
public static class Buchungskreisdetails
{
    /// <summary>
    /// Dapper target for one query row; SQLite integer columns arrive as long and are narrowed or
    /// converted only in Gruppieren.
    /// </summary>
    sealed class Rohzeile
    {
        public string? Buchungskreis { get; init; }
        public long IstEinnahme { get; init; }
        public long Belegnummer { get; init; }
        public string Datum { get; init; } = "";
        public string? Text { get; init; }
        public long Netto { get; init; }
        public long Brutto { get; init; }
    }

    /// <summary>
    /// Tabelle Q_Buchungskreisdetails: Einzelbelege je Buchungskreis, sortiert nach
    /// Belegdatum. Netto wie im Standard-EAR (EU ohne Steuer-Abzug, sonst Betrag -
    /// St_Betrag); Brutto = Konto-side Betrag.
    /// </summary>
    public static Detailauswertung Rechne(SqliteConnection db, Guid mandant, long zeitraum, long? nurBuchungskreis = null)
    {
        // Netto subtracts the movement row's tax amount unless the booking is flagged EU: Betrag
        // 120 with St_Betrag 20 gives Netto 100, while an EU booking keeps 120. The BK filter is
        // appended only when a circle is given, but the kreis parameter is passed either way.
        var zeilen = db.Query<Rohzeile>(@"SELECT k.BKName        AS Buchungskreis,
       u.IstEinnahme   AS IstEinnahme,
       u.Belegnummer   AS Belegnummer,
       u.Buchungsdatum AS Datum,
       u.[Text]        AS Text,
       CASE WHEN u.IstEU = 1 THEN u.Betrag ELSE u.Betrag - b.St_Betrag END AS Netto,
       u.Betrag        AS Brutto
FROM T_Zeitraum z
  JOIN T_Buchungen u        ON z.mandant = u.mandant AND z.id = u.Wirtschaftsjahr
  JOIN T_BKreis k           ON k.mandant = u.mandant AND k.id = u.BK
  JOIN t_kontenbewegungen b ON u.mandant = b.mandant AND u.ID = b.Buchungen_id
WHERE b.Konten_Nr <> 2021
  AND u.Wirtschaftsjahr = @zeitraum
  AND u.mandant = @mandant
  " + (nurBuchungskreis is null ? "" : "AND u.BK = @kreis") + @"
-- COLLATE NOCASE beim Sortieren: Access sortiert Namen
-- schreibweisenunabhaengig, SQLite binaer. Ohne das stuende
-- ""AMA"" vor ""Ackeranbau"", weil 'M' vor 'c' liegt.
ORDER BY u.IstEinnahme, k.BKName COLLATE NOCASE, u.Buchungsdatum",
            new { mandant, zeitraum, kreis = nurBuchungskreis }).ToList();

        // Any IstEinnahme value other than 1 counts as an expense.
        return new Detailauswertung(
            Gruppieren(zeilen.Where(z => z.IstEinnahme == 1)),
            Gruppieren(zeilen.Where(z => z.IstEinnahme != 1)));
    }

    /// <summary>
    /// GroupBy keeps the order in which keys first appear, so the SQL sort by name and date carries
    /// into the groups and their rows. A missing circle name becomes the key "". DateOnly.Parse
    /// throws if the stored date text cannot be read as a date.
    /// </summary>
    static List<Detailgruppe> Gruppieren(IEnumerable<Rohzeile> zeilen) =>
        zeilen.GroupBy(z => z.Buchungskreis ?? "")
            .Select(g => new Detailgruppe(g.Key,
                g.Select(z => new Detailzeile((int)z.Belegnummer, DateOnly.Parse(z.Datum), z.Text ?? "", Geld.ZuEuro(z.Netto), Geld.ZuEuro(z.Brutto))).ToList()))
            .ToList();
}
