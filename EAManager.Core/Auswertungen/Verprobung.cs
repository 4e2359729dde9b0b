/*
 * Computes the VAT check for a client, period and date range from account movements. Revenue rows
 * are grouped by tax rate from accounts below 2000, and separate single-row sums cover the
 * intra-community account 1021, the input-tax range 2000 to 2999, import VAT on 3000, and Kfz- and
 * Gebäude-flagged bookings. Rechne combines these into total output tax, total assessment base and
 * the balance with the tax office. Every query filters by the same client, period and inclusive
 * date range through one shared parameter object.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace EAManager.Core.Auswertungen;

/// <summary>Eine Zeile der Verprobung: ein Steuersatz mit seiner Bemessung.</summary>
public sealed record Erloeszeile(decimal Steuersatz, decimal Bemessung, decimal Umsatzsteuer);

/// <summary>Das Verprobungsergebnis - sagt, was zu melden ist.</summary>
public sealed record Verprobungsergebnis(
    IReadOnlyList<Erloeszeile> Erloese,
    decimal BemessungInnergemeinschaftlich, decimal UstInnergemeinschaftlich,
    decimal BemessungGesamt, decimal UstGesamt,
    decimal Vorsteuer, decimal VorsteuerKfz, decimal VorsteuerGebaeude,
    decimal Einfuhrumsatzsteuer, decimal VorsteuerInnergemeinschaftlich,
    decimal Finanzamt, bool IstZahllast);

/// <summary>
/// Die "Verprobung" des EA-Managers: gegenueber dem Finanzamt gemeldet
/// wird nicht die Buchhaltung, sondern Bemessungsgrundlage minus
/// Vorsteuer, geordnet nach Steuersaetzen.
/// </summary>
public static class Verprobung
{
    /// <summary>
    /// These account numbers are written into the SQL text: 1021 is kept out of the revenue rows
    /// and summed on its own, and 2021 is left out of the input-tax range.
    /// </summary>
    private const int KontoUstInnergemeinschaftlich = 1021;
    private const int KontoVstInnergemeinschaftlich = 2021;
    private const int KontoEinfuhrumsatzsteuer = 3000;
    /// <summary>Ab hier beginnen die Vorsteuerkonten (2000ff.).</summary>
    private const int GrenzeUst = 2000;

    /// <summary>
    /// Verprobung ueber die Kontenbewegungen. Zwei Summen je Steuersatz:
    /// "Steuer" (fuer die Netto-Bemessung) und "Brutto".
    /// </summary>
    public static Verprobungsergebnis Rechne(SqliteConnection db, Guid mandant,
        long zeitraum, DateOnly von, DateOnly bis)
    {
        // Dates are passed as yyyy-MM-dd strings, and BETWEEN makes both ends inclusive.
        var parameter = new { mandant, zeitraum, von = von.ToString("yyyy-MM-dd"), bis = bis.ToString("yyyy-MM-dd") };

        // Bemessung per rate is Brutto minus Steuer, so Brutto 11900 with Steuer 1900 gives a base
        // of 10000 and tax of 1900. Steuersatz arrives as an integer and is cast to int for
        // Steuersatz.ZuProzent.
        var erloese = db.Query<Rohzeile>(
            $"""
            SELECT k.Steuersatz AS Steuersatz,
                   COALESCE(SUM(b.St_Betrag), 0) AS Steuer,
                   COALESCE(SUM(u.Betrag), 0)    AS Brutto
            FROM T_Zeitraum z
              JOIN T_Buchungen u          ON z.mandant = u.mandant AND z.id = u.Wirtschaftsjahr
              JOIN t_kontenbewegungen b   ON u.mandant = b.mandant AND u.ID = b.Buchungen_id
              JOIN T_Kontenplan k         ON k.Kontonummer = b.Konten_Nr
            WHERE k.Kontonummer < {GrenzeUst} AND k.Kontonummer <> {KontoUstInnergemeinschaftlich}
              AND z.id = @zeitraum
              AND u.Buchungsdatum BETWEEN @von AND @bis
              AND u.mandant = @mandant
            GROUP BY k.Steuersatz
            ORDER BY k.Steuersatz
            """, parameter)
            .Select(z => new Erloeszeile(Steuersatz.ZuProzent((int)z.Steuersatz),
                Geld.ZuEuro(z.Brutto - z.Steuer), Geld.ZuEuro(z.Steuer)))
            .ToList();

        var (ustIg, bemIg) = SummeUeberKonto(db, parameter, $"k.Kontonummer = {KontoUstInnergemeinschaftlich}");
        // This uses exactly the filter of the revenue query, without grouping, so vstSteuer and
        // vstBrutto equal the sums over all revenue rows.
        var (vstSteuer, vstBrutto) = SummeUeberKonto(db, parameter,
            $"k.Kontonummer < {GrenzeUst} AND k.Kontonummer <> {KontoUstInnergemeinschaftlich}");
        // Intra-community tax counts both as output tax and as deductible input tax, so it cancels
        // out of zahllast.
        var vorsteuerIg = ustIg;
        // The ustIg terms cancel, leaving bemIg + vstBrutto - vstSteuer. With bemIg 5000, ustIg
        // 950, vstBrutto 11900 and vstSteuer 1900, the result is 5000 + 11900 - 2850 + 950 =
        // 15000.
        var bemGesamt = bemIg + vstBrutto - (ustIg + vstSteuer) + ustIg;
        // The bounds 2000 and 2999 are included and only the Steuer part is used; import VAT on
        // 3000 lies outside this range.
        var (vorsteuer, _) = SummeUeberKonto(db, parameter,
            $"k.Kontonummer BETWEEN {GrenzeUst} AND 2999 AND k.Kontonummer <> {KontoVstInnergemeinschaftlich}");
        var (einfuhr, _) = SummeUeberKonto(db, parameter, $"k.Kontonummer = {KontoEinfuhrumsatzsteuer}");
        // SummeUeberMerkmal sums St_Betrag over every movement of the flagged bookings, whatever
        // the account, because it does not join T_Kontenplan. It filters the period through
        // u.Wirtschaftsjahr directly. These two sums are only reported and do not enter zahllast.
        var vorsteuerKfzSumme = SummeUeberMerkmal(db, parameter, "u.IstKFZ");
        var vorsteuerGebaeude = SummeUeberMerkmal(db, parameter, "u.IstGebaeude");

        var gesamt = ustIg + vstSteuer;
        // Example: gesamt 2850, vorsteuer 800, einfuhr 100 and vorsteuerIg 950 give 1000, reported
        // as 1000 with IstZahllast true. A result of -1000 is reported as 1000 with IstZahllast
        // false, and 0 also gives false.
        var zahllast = gesamt - vorsteuer - einfuhr - vorsteuerIg;

        return new Verprobungsergebnis(erloese,
            Geld.ZuEuro(bemIg), Geld.ZuEuro(ustIg),
            Geld.ZuEuro(bemGesamt), Geld.ZuEuro(gesamt),
            Geld.ZuEuro(vorsteuer), Geld.ZuEuro(vorsteuerKfzSumme), Geld.ZuEuro(vorsteuerGebaeude),
            Geld.ZuEuro(einfuhr), Geld.ZuEuro(vorsteuerIg), Geld.ZuEuro(Math.Abs(zahllast)), zahllast > 0);
    }

    /// <summary>Summen (Steuer, Brutto) über einen Kontenbereich/ein Konto.</summary>
    private static (long Steuer, long Brutto) SummeUeberKonto(SqliteConnection db, object p, string bedingung)
    {
        // bedingung is inserted as SQL text, while the other values are bound from p. An aggregate
        // without GROUP BY yields one row, and COALESCE turns an empty match into 0, so a range
        // with no bookings gives (0, 0).
        var zeile = db.QuerySingle<Rohzeile>(
            $"""
            SELECT COALESCE(SUM(b.St_Betrag), 0) AS Steuer,
                   COALESCE(SUM(u.Betrag), 0)    AS Brutto
            FROM T_Zeitraum z
              JOIN T_Buchungen u          ON z.mandant = u.mandant AND z.id = u.Wirtschaftsjahr
              JOIN t_kontenbewegungen b   ON u.mandant = b.mandant AND u.ID = b.Buchungen_id
              JOIN T_Kontenplan k         ON k.Kontonummer = b.Konten_Nr
            WHERE {bedingung}
              AND z.id = @zeitraum
              AND u.Buchungsdatum BETWEEN @von AND @bis
              AND u.mandant = @mandant
            """, p);
        return (zeile.Steuer, zeile.Brutto);
    }

    /// <summary>Summe der Steuerbeträge der Buchungen mit gesetztem Kfz-/Gebäude-Merkmal.</summary>
    private static long SummeUeberMerkmal(SqliteConnection db, object p, string merkmal) =>
        db.QuerySingle<long>(
            $"""
            SELECT COALESCE(SUM(b.St_Betrag), 0)
            FROM T_Buchungen u
              JOIN t_kontenbewegungen b ON u.ID = b.Buchungen_id AND u.mandant = b.mandant
            WHERE u.Buchungsdatum BETWEEN @von AND @bis
              AND u.Wirtschaftsjahr = @zeitraum
              AND u.mandant = @mandant
              AND {merkmal} = 1
            """, p);

    /// <summary>
    /// Shared by the grouped revenue query and SummeUeberKonto; SummeUeberKonto selects no
    /// Steuersatz, so that property stays 0 there.
    /// </summary>
    private sealed class Rohzeile
    {
        public long Steuersatz { get; init; }
        public long Steuer { get; init; }
        public long Brutto { get; init; }
    }
}
