/*
 * Reads one tenant's data from a SQLite database with Dapper. Mandanten and Bestand return a
 * summary per tenant: the tenant's name plus its counts of bookings and periods. Lesen first runs
 * the permission check, then confirms the tenant exists, and then builds a Mandantenpaket from
 * several tables. Each of those queries is filtered by the tenant column and ordered by id or key.
 * The master data comes from the private Stammdaten helper.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace EAManager.Core.Austausch;

public static class Paketausleser {
    /// <summary>
    /// Correlated subqueries count each tenant's bookings and periods. A null name becomes an empty
    /// string, so sorting and display never see null. NOCASE ordering puts "apfel" before "Birne".
    /// </summary>
    public static IReadOnlyList<Paketkennzeichen> Mandanten(SqliteConnection quelle) =>
        quelle.Query<Paketkennzeichen>(
            """
            SELECT m.id AS Id,
                   COALESCE(m.Bezeichnung, '') AS Bezeichnung,
                   (SELECT COUNT(*) FROM T_Buchungen b WHERE b.mandant = m.id) AS Buchungen,
                   (SELECT COUNT(*) FROM T_Zeitraum z  WHERE z.mandant = m.id) AS Jahre
            FROM T_Mandant m
            ORDER BY m.Bezeichnung COLLATE NOCASE
            """).ToList();

    /// <summary>
    /// Uses the same projection as Mandanten, restricted to one id on the given connection. It
    /// returns null when no row has that id.
    /// </summary>
    public static Paketkennzeichen? Bestand(SqliteConnection ziel, Guid mandant) => ziel.QueryFirstOrDefault<Paketkennzeichen>(
        """
        SELECT m.id AS Id,
               COALESCE(m.Bezeichnung, '') AS Bezeichnung,
               (SELECT COUNT(*) FROM T_Buchungen b WHERE b.mandant = m.id) AS Buchungen,
               (SELECT COUNT(*) FROM T_Zeitraum z  WHERE z.mandant = m.id) AS Jahre
        FROM T_Mandant m
        WHERE m.id = @mandant
        """, new { mandant });

    public static Mandantenpaket Lesen(SqliteConnection quelle, Guid mandant,
                                       ISchreibrecht? schreibrecht = null)
    {
        // The check runs before any query touches the source.
        Schreibrecht.Pruefen(schreibrecht, "der Mandantenexport");
        // Without this check, an unknown id would produce a package with an empty name and empty
        // lists instead of an error.
        if (quelle.ExecuteScalar<long>("SELECT COUNT(*) FROM T_Mandant WHERE id = @mandant",
                                       new { mandant }) == 0)
            throw new InvalidOperationException($"Der Mandant {mandant} steht nicht in der Quelle.");

        // Stable ordering by id or key means two exports of unchanged data list their rows in the
        // same order. EingestelltesJahr stays null when the tenant has no settings row.
        return new Mandantenpaket
        {
            Bezeichnung = quelle.QueryFirstOrDefault<string>(
                "SELECT COALESCE(Bezeichnung, '') FROM T_Mandant WHERE id = @mandant", new { mandant })
                ?? string.Empty,
            Kennung = mandant,
            Stammdaten = Stammdaten(quelle, mandant),
            EingestelltesJahr = quelle.QueryFirstOrDefault<long?>(
                "SELECT ZeitraumNummer FROM T_Einstellungen WHERE mandant = @mandant", new { mandant }),
            Zeitraeume = quelle.Query<Paketzeitraum>(
                "SELECT id AS Id, Jahr, Abgeschlossen FROM T_Zeitraum WHERE mandant = @mandant ORDER BY id",
                new { mandant }).ToList(),
            Buchungskreise = quelle.Query<Paketbuchungskreis>(
                "SELECT id AS Id, BKName, BKKurz FROM T_BKreis WHERE mandant = @mandant ORDER BY id",
                new { mandant }).ToList(),
            Buchungen = quelle.Query<Paketbuchung>(
                """
                SELECT ID AS Id, Wirtschaftsjahr, Buchungsdatum, Belegnummer, Steuersatz, Betrag,
                       [Text], BK, IstEU, IstDrittland, IstEinnahme, IstKFZ, IstGebaeude
                FROM T_Buchungen WHERE mandant = @mandant ORDER BY ID
                """, new { mandant }).ToList(),
            Kontenbewegungen = quelle.Query<Paketkontenbewegung>(
                """
                SELECT id AS Id, Buchungen_id AS BuchungenId, Konten_Nr AS KontenNr, St_Betrag AS StBetrag
                FROM t_kontenbewegungen WHERE mandant = @mandant ORDER BY id
                """, new { mandant }).ToList(),
            Grundlagen = quelle.Query<Paketgrundlage>(
                "SELECT Schluessel, Wert FROM T_Grundlagen WHERE mandant = @mandant ORDER BY Schluessel",
                new { mandant }).ToList(),
        };
    }

    /// <summary>
    /// A missing master-data row yields a default Paketstammdaten rather than null. SteuerDE is
    /// reduced to 0 or 1: null or 0 gives 0, and any other value, such as 2, gives 1.
    /// </summary>
    private static Paketstammdaten Stammdaten(SqliteConnection quelle, Guid mandant) =>
        quelle.QueryFirstOrDefault<Paketstammdaten>(
            """
            SELECT GanzerName, Adresse, PlzOrt, Telefon, Steuernummer, Referat, Bemerkung,
                   AktuellerZeitraum,
                   CASE WHEN COALESCE(SteuerDE, 0) = 0 THEN 0 ELSE 1 END AS SteuerDE
            FROM T_Stammdaten WHERE mandant = @mandant
            """, new { mandant }) ?? new Paketstammdaten();
}
