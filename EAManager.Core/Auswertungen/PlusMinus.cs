/*
 * Builds the Plus/Minus report. One SQL query sums booking amounts per Buchungskreis for a client
 * and period, splitting them into income and expenses by IstEinnahme and into gross and net.
 * Rechne turns these integer sums into PlusMinusZeile rows in case-insensitive name order, and
 * PlusMinusErgebnis derives its totals and differences from those rows on each access.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace EAManager.Core.Auswertungen;

/// <summary>Das Plus-/Minus-Ergebnis mit allen Zeilen und Summen.</summary>
public sealed record PlusMinusErgebnis(IReadOnlyList<PlusMinusZeile> Zeilen)
{
    /// <summary>
    /// Totals are recomputed from Zeilen on every read; an empty list gives 0 for all four sums.
    /// </summary>
    public decimal BruttoEinnahmen => Zeilen.Sum(z => z.BruttoEinnahmen);
    public decimal BruttoAusgaben => Zeilen.Sum(z => z.BruttoAusgaben);
    public decimal NettoEinnahmen => Zeilen.Sum(z => z.NettoEinnahmen);
    public decimal NettoAusgaben => Zeilen.Sum(z => z.NettoAusgaben);
    /// <summary>
    /// Example: 5000 gross income against 3200 gross expenses gives 1800; a negative value means
    /// expenses exceed income.
    /// </summary>
    public decimal BruttoDifferenz => BruttoEinnahmen - BruttoAusgaben;
    public decimal NettoDifferenz => NettoEinnahmen - NettoAusgaben;
}

/// <summary>
/// Die "Plus/Minus" des EA-Managers: Einnahmen und Ausgaben je
/// Buchungskreis, einmal brutto und einmal netto.
///
/// Einnahmen und Ausgaben kommen nicht aus dem Kontenbereich oder
/// der Steuerart - ein Steuerfall kann beides sein, hin wie her.
/// Allein T_Buchungen.IstEinnahme (1 Einnahme, 2 Ausgabe) entscheidet.
/// </summary>
public static class PlusMinus
{
    public static PlusMinusErgebnis Rechne(SqliteConnection db, Guid mandant, long zeitraum)
    {
        // Each booking's Betrag is added once per joined movement row that passes the filters, and
        // the inner join drops movements whose account is missing from T_Kontenplan. IstEinnahme
        // values other than 1 or 2 land in none of the four sums. Net is Betrag minus St_Betrag,
        // except for EU or third-country bookings, which keep the full amount: 11900 with
        // St_Betrag 1900 gives 10000 net for a domestic booking but 11900 for an EU one.
        var zeilen = db.Query<Rohzeile>(
            """
            SELECT k.BKName AS Buchungskreis,
                   SUM(CASE WHEN u.IstEinnahme = 1 THEN u.Betrag ELSE 0 END) AS BruttoEin,
                   SUM(CASE WHEN u.IstEinnahme = 2 THEN u.Betrag ELSE 0 END) AS BruttoAus,
                   SUM(CASE WHEN u.IstEinnahme = 1
                            THEN CASE WHEN u.IstEU = 1 OR u.IstDrittland = 1
                                      THEN u.Betrag ELSE u.Betrag - b.St_Betrag END
                            ELSE 0 END) AS NettoEin,
                   SUM(CASE WHEN u.IstEinnahme = 2
                            THEN CASE WHEN u.IstEU = 1 OR u.IstDrittland = 1
                                      THEN u.Betrag ELSE u.Betrag - b.St_Betrag END
                            ELSE 0 END) AS NettoAus
            FROM T_Zeitraum z
              JOIN T_Buchungen u        ON z.mandant = u.mandant AND z.id = u.Wirtschaftsjahr
              JOIN T_BKreis k           ON k.mandant = u.mandant AND k.id = u.BK
              JOIN t_kontenbewegungen b ON u.mandant = b.mandant AND u.ID = b.Buchungen_id
              JOIN T_Kontenplan p       ON p.Kontonummer = b.Konten_Nr
            -- Konto 2021 ist die Vorsteuer-Gegenbuchung zu 1021 - ohne diesen
            -- Ausschluss zaehlte jeder innergemeinschaftliche Erwerb doppelt.
            WHERE b.Konten_Nr <> 2021
              AND z.id = @zeitraum
              AND u.mandant = @mandant
            GROUP BY k.BKName
            -- COLLATE NOCASE beim Sortieren: Access sortiert Namen
            -- schreibweisenunabhaengig, SQLite binaer. Ohne das stuende
            -- "AMA" vor "Ackeranbau", weil 'M' vor 'c' liegt.
            ORDER BY k.BKName COLLATE NOCASE
            """,
            new { mandant, zeitraum }).ToList();

        // ToList materializes the rows so the record's totals can enumerate them repeatedly;
        // Geld.ZuEuro turns each integer sum into the row's decimal.
        return new PlusMinusErgebnis(zeilen.Select(z => new PlusMinusZeile(
            z.Buchungskreis ?? string.Empty, // akzeptierter Bruch: im Etatplan ist BK-Name Pflicht,
            Geld.ZuEuro(z.BruttoEin),        // in der Buchung nicht - NULL-Buchungskreis soll nicht stoeren
            Geld.ZuEuro(z.BruttoAus),
            Geld.ZuEuro(z.NettoEin),
            Geld.ZuEuro(z.NettoAus))).ToList());
    }

    /// <summary>
    /// Dapper fills this by matching the SQL column aliases to the property names, so renaming
    /// either side breaks the mapping.
    /// </summary>
    private sealed class Rohzeile
    {
        public string? Buchungskreis { get; init; }
        public long BruttoEin { get; init; }
        public long BruttoAus { get; init; }
        public long NettoEin { get; init; }
        public long NettoAus { get; init; }
    }
}
