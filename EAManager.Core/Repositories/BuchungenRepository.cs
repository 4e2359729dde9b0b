using Dapper;
using EAManager.Core.Modell;
using Microsoft.Data.Sqlite;

namespace EAManager.Core.Repositories;

/// <summary>
/// Lesen aus <b>T_Buchungen</b>: die Listen auf dem Hauptblatt und die Kopfzahlen je Ansicht.
/// </summary>
public sealed class BuchungenRepository(SqliteConnection db)
{
    /// <summary>
    /// Both kinds share the column IstEinnahme: 1 means income, 2 expense.
    /// </summary>
    private const int Einnahme = 1;   // T_Buchungen.IstEinnahme
    private const int Ausgabe  = 2;

    /// <summary>Die Einnahmen eines Zeitraums, jüngste zuerst.</summary>
    public IReadOnlyList<Buchungszeile> Einnahmen(Guid mandant, long zeitraum)
        => Zeilen(mandant, zeitraum, Einnahme);

    /// <summary>Wie <see cref="Einnahmen"/>, nur die Ausgaben.</summary>
    public IReadOnlyList<Buchungszeile> Ausgaben(Guid mandant, long zeitraum)
        => Zeilen(mandant, zeitraum, Ausgabe);

    private IReadOnlyList<Buchungszeile> Zeilen(Guid mandant, long zeitraum, int art)
    {
        const string sql = """
            SELECT u.ID          AS Id,
                   u.Buchungsdatum AS Datum,
                   u.Belegnummer AS Belegnummer,
                   u.[Text]      AS Text,
                   u.Steuersatz  AS Steuersatz,
                   u.Betrag      AS Betrag,
                   k.BKKurz      AS Buchungskreis
            FROM T_BKreis k
              JOIN T_Buchungen u ON k.mandant = u.mandant AND k.id = u.BK
            WHERE u.IstEinnahme = @art
              AND u.Wirtschaftsjahr = @zeitraum
              AND u.mandant = @mandant
            ORDER BY u.Buchungsdatum DESC, u.ID
            """;
        // Buffered so the connection is free again before the rows are mapped.
        var zeilen = db.Query<Rohzeile>(sql, new { art, zeitraum, mandant }, buffered: true);
        return [.. zeilen.Select(z =>
        {
            decimal brutto = Geld.ZuEuro(z.Betrag);
            decimal satz   = Steuersatz.ZuProzent((int)z.Steuersatz);
            // Tax is pulled out of the gross amount: 119.00 € at 19 % gives 119 × 19 / 119 =
            // 19.00 €.
            decimal steuer = satz == 0 ? 0 : Geld.AufCent(brutto * satz / (100 + satz));
            // DateOnly.Parse follows the current culture and throws on a value it cannot read,
            // stopping the whole list.
            return new Buchungszeile(z.Id, DateOnly.Parse(z.Datum), (int)z.Belegnummer, z.Text ?? "",
                satz, brutto, steuer, z.Buchungskreis ?? "");
        })];
    }

    /// <summary>
    /// Die Zahlen über dem jeweiligen Fenster: Brutto- und Steuersummen der Einnahmen und Ausgaben eines Zeitraums.
    /// </summary>
    public Uebersicht Summen(Guid mandant, long zeitraum)
    {
        var p = new { mandant, zeitraum };
        return new Uebersicht(
            Geld.ZuEuro(Bruttosumme(p, Einnahme)), Geld.ZuEuro(Steuersumme(p, Einnahme)),
            Geld.ZuEuro(Bruttosumme(p, Ausgabe)),  Geld.ZuEuro(Steuersumme(p, Ausgabe)));
    }

    /// <summary>
    /// The kind is interpolated into the SQL rather than bound; it only ever comes from the two
    /// constants.
    /// </summary>
    private long Bruttosumme(object p, int art) =>
        db.ExecuteScalar<long>($"""
            SELECT COALESCE(SUM(Betrag), 0)
            FROM T_Buchungen
            WHERE IstEinnahme = {art}
              AND Wirtschaftsjahr = @zeitraum
              AND mandant = @mandant
              AND IstDrittland = 2
            """, p);

    /// <summary>
    /// Die Steuersumme aus T_Kontenbewegungen, ohne die Bewegungen auf Konto 2021.
    /// </summary>
    private long Steuersumme(object p, int art) =>
        db.ExecuteScalar<long>($"""
            SELECT COALESCE(SUM(b.St_Betrag), 0)
            FROM T_Buchungen u
              JOIN t_kontenbewegungen b ON b.mandant = u.mandant AND b.Buchungen_id = u.ID
            WHERE b.Konten_Nr <> 2021
              AND u.IstEinnahme = {art}
              AND u.Wirtschaftsjahr = @zeitraum
              AND u.mandant = @mandant
            """, p);

    /// <summary>Eine Zeile, wie sie aus der Datenbank kommt.</summary>
    private sealed class Rohzeile
    {
        /// <summary>
        /// SQLite hands back integers as Int64, so the numeric fields are long and are narrowed
        /// when mapped.
        /// </summary>
        public long   Id          { get; init; }
        public string Datum       { get; init; } = "";
        public long   Belegnummer { get; init; }
        public string? Text       { get; init; }
        public long   Steuersatz  { get; init; }
        public long   Betrag      { get; init; }
        public string? Buchungskreis { get; init; }
    }
}
