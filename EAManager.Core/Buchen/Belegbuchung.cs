/*
 * Writes, reads and deletes bookings in T_Buchungen together with the account movements in
 * t_kontenbewegungen that Steuerrechner derives from them. Speichern and Loeschen each run inside
 * one transaction on the shared connection and notify the optional change marker only after the
 * commit. Stored values differ from model values: the amount and tax rate pass through the
 * ZuTausendstel converters, the date is stored as "yyyy-MM-dd" text, and flags are stored as 1 or
 * 2. Laden reverses each of these conversions, so a change to the stored format has to be made in
 * both directions.
 */
using Dapper;
using EAManager.Core.Modell;
using Microsoft.Data.Sqlite;

namespace EAManager.Core.Buchen;

/// <summary>
/// Legt einen Beleg an oder aendert ihn.
///
/// Somit landen die Buchungen dort, wo ea-Manager sie spaeter sucht: in
/// <c>T_Buchungen</c>, die Kontenbewegungen in
/// <c>t_kontenbewegungen</c>. Beide Ebenen (siehe Persistenzschicht der
/// Datenbank) sind in einer Transaktion verbunden, damit eine Buchung nie
/// halb gespeichert ist.
/// </summary>
public sealed class Belegbuchung
{
    private readonly SqliteConnection _db;
    private readonly ISchreibrecht? _schreibrecht;
    /// <summary>
    /// Both collaborators are optional; with no marker given, saving and deleting simply skip the
    /// notification.
    /// </summary>
    private readonly IAenderungsmerker? _merker;

    /// <summary>
    /// The connection is used as it is passed in; this class neither opens nor disposes it.
    /// </summary>
    public Belegbuchung(
        SqliteConnection db,
        ISchreibrecht? schreibrecht = null,
        IAenderungsmerker? merker = null)
    {
        _db = db;
        _schreibrecht = schreibrecht;
        _merker = merker;
    }

    /// <summary>
    /// Aus dem Bearbeitungsstand den Beleg der Datenbank machen.
    /// Hat der Beleg keine ID, wird angelegt; sonst wird er geaendert.
    /// </summary>
    public long Speichern(Beleg beleg)
    {
        // The permission check runs before any transaction is started, so no write begins if it is
        // refused.
        Schreibrecht.Pruefen(_schreibrecht, "das Buchen");
        using var transaktion = _db.BeginTransaction();

        // An Id of 0 marks a new receipt, which gets MAX(ID)+1 of T_Buchungen as its number; for
        // example, if the highest existing ID is 41, the new one is 42.
        long id = beleg.Id == 0 ? NeueId("T_Buchungen") : beleg.Id;

        // A single parameter object serves both INSERT and UPDATE; IstEU = false, for example, is
        // stored as 2, not 0.
        var buchung = new
        {
            mandant = beleg.Mandant,
            id,
            zeitraum = beleg.Zeitraum,
            datum = beleg.Buchungsdatum.ToString("yyyy-MM-dd"),
            Belegnummer = beleg.Belegnummer,
            satz = Steuersatz.ZuTausendstel(beleg.Steuersatz),
            betrag = Geld.ZuTausendstel(beleg.Betrag),
            text = beleg.Text,
            bk = beleg.Buchungskreis,
            eu = Kennzeichen(beleg.IstEU),
            dritt = Kennzeichen(beleg.IstDrittland),
            ein = Kennzeichen(beleg.IstEinnahme),
            kfz = Kennzeichen(beleg.IstKfz),
            geb = Kennzeichen(beleg.IstGebaeude)
        };

        if (beleg.Id == 0)
        {
            _db.Execute(
                """
                INSERT INTO T_Buchungen (mandant, ID, Wirtschaftsjahr, Buchungsdatum, Belegnummer,
                                         Steuersatz, Betrag, [Text], BK, IstEU, IstDrittland,
                                         IstEinnahme, IstKFZ, IstGebaeude)
                VALUES (@mandant, @id, @zeitraum, @datum, @Belegnummer, @satz, @betrag, @text, @bk,
                        @eu, @dritt, @ein, @kfz, @geb)
                """, buchung, transaktion);
        }
        else
        {
            _db.Execute(
                """
                UPDATE T_Buchungen
                SET Wirtschaftsjahr = @zeitraum, Buchungsdatum = @datum, Belegnummer = @Belegnummer,
                    Steuersatz = @satz, Betrag = @betrag, [Text] = @text, BK = @bk,
                    IstEU = @eu, IstDrittland = @dritt, IstEinnahme = @ein,
                    IstKFZ = @kfz, IstGebaeude = @geb
                WHERE mandant = @mandant AND ID = @id
                """, buchung, transaktion);
            // On an update, the old movements are removed so that the newly derived ones replace
            // them instead of being added alongside.
            _db.Execute("DELETE FROM t_kontenbewegungen WHERE mandant = @mandant AND Buchungen_id = @id",
                new { mandant = beleg.Mandant, id }, transaktion);
        }

        // Die Kontenbewegungen, die aus der Buchung entstehen (Steuerrechner).
        long bewegungsId = NeueId("t_kontenbewegungen", transaktion);
        // The first movement ID is determined once and then incremented for each insert, so three
        // movements after a maximum of 10 get 11, 12 and 13; the account lookup runs inside the
        // same transaction.
        foreach (var kontenbewegung in Steuerrechner.Bewegungen(beleg, (satz, art) => KontoFuerSatz(satz, art, transaktion)))
        {
            _db.Execute(
                """
                INSERT INTO t_kontenbewegungen (mandant, id, Buchungen_id, Konten_Nr, St_Betrag)
                VALUES (@mandant, @kid, @id, @konto, @betrag)
                """,
                new { mandant = beleg.Mandant, kid = bewegungsId++, id, konto = kontenbewegung.Kontonummer, betrag = Geld.ZuTausendstel(kontenbewegung.Betrag) },
                transaktion);
        }

        // An exception before this point disposes the transaction without a commit, which rolls it
        // back; the marker is therefore only notified after a complete save.
        transaktion.Commit();
        _merker?.Vermerken();
        return id;
    }

    public void Loeschen(Guid mandant, long id)
    {
        Schreibrecht.Pruefen(_schreibrecht, "das Loeschen einer Buchung");
        using var transaktion = _db.BeginTransaction();
        // The movements are deleted before the booking itself, so within the transaction no
        // movement is ever left pointing at a booking that no longer exists.
        _db.Execute("DELETE FROM t_kontenbewegungen WHERE mandant = @mandant AND Buchungen_id = @id",
            new { mandant, id }, transaktion);
        _db.Execute("DELETE FROM T_Buchungen WHERE mandant = @mandant AND ID = @id",
            new { mandant, id }, transaktion);
        transaktion.Commit();
        _merker?.Vermerken();
    }

    /// <summary>Den Beleg aus der Datenbank holen.</summary>
    public Beleg? Laden(Guid mandant, long id)
    {
        // The aliases match the property names of Rohbeleg, which Dapper uses to map the row.
        var zeile = _db.QueryFirstOrDefault<Rohbeleg>(
            """
            SELECT mandant AS Mandant, ID AS Id, Wirtschaftsjahr AS Zeitraum,
                   Buchungsdatum AS Datum, Belegnummer, Steuersatz, Betrag,
                   [Text] AS Text, BK, IstEU, IstDrittland, IstEinnahme, IstKFZ, IstGebaeude
            FROM T_Buchungen WHERE mandant = @mandant AND ID = @id
            """, new { mandant, id });
        // An unknown mandant/ID combination returns null instead of throwing an exception.
        if (zeile is null) return null;

        // The flags are converted back with IstGesetzt, where only 1 counts as set, and missing
        // text becomes an empty string.
        return new Beleg
        {
            Id = zeile.Id,
            Mandant = zeile.Mandant,
            Zeitraum = zeile.Zeitraum,
            Buchungsdatum = DateOnly.Parse(zeile.Datum),
            Belegnummer = (int)zeile.Belegnummer,
            Steuersatz = Steuersatz.ZuProzent((int)zeile.Steuersatz),
            Betrag = Geld.ZuEuro(zeile.Betrag),
            Text = zeile.Text ?? "",
            Buchungskreis = zeile.BK,
            IstEinnahme = IstGesetzt(zeile.IstEinnahme),
            IstEU = IstGesetzt(zeile.IstEU),
            IstDrittland = IstGesetzt(zeile.IstDrittland),
            IstKfz = IstGesetzt(zeile.IstKFZ),
            IstGebaeude = IstGesetzt(zeile.IstGebaeude)
        };
    }

    // Die Rohzeile, wie die Datenbank sie liefert.
    private sealed class Rohbeleg
    {
        /// <summary>
        /// All numeric columns are read as long, the width SQLite uses for integers, and are
        /// narrowed to int only when the Beleg is built.
        /// </summary>
        public Guid Mandant { get; init; }
        public long Id { get; init; }
        public long Zeitraum { get; init; }
        /// <summary>
        /// Holds the date in the "yyyy-MM-dd" form that Speichern writes; DateOnly.Parse in Laden
        /// reads it back.
        /// </summary>
        public string Datum { get; init; } = "";
        public long Belegnummer { get; init; }
        public long Steuersatz { get; init; }
        public long Betrag { get; init; }
        public string? Text { get; init; }
        public long BK { get; init; }
        public long IstEU { get; init; }
        public long IstDrittland { get; init; }
        public long IstEinnahme { get; init; }
        public long IstKFZ { get; init; }
        public long IstGebaeude { get; init; }
    }

    /// <summary>Die naechste Belegnummer, so wie ea-Manager sie vorschlaegt.</summary>
    public int NaechsteBelegnummer(Guid mandant, long zeitraum) =>
        _db.ExecuteScalar<int>(
            """
            SELECT COALESCE(MAX(Belegnummer), 0) + 1 FROM T_Buchungen
            WHERE mandant = @mandant AND Wirtschaftsjahr = @zeitraum
            """, new { mandant, zeitraum });

    /// <summary>
    /// The ordering, optionally by abbreviation first, is done by Buchungskreis.Anordnen and not by
    /// the query.
    /// </summary>
    public IReadOnlyList<Buchungskreis> Buchungskreise(Guid mandant, bool kuerzelZuerst = false) =>
        Buchungskreis.Anordnen(_db.Query<Buchungskreis>(
            "SELECT id AS Id, BKName, BKKurz FROM T_BKreis WHERE mandant = @mandant",
            new { mandant }), kuerzelZuerst);

    /// <summary>Bisher erfasste Buchungstexte, alphabetisch sortiert.</summary>
    public IReadOnlyList<string> Buchungstexte(Guid mandant, long zeitraum) =>
        _db.Query<string>(
            """
            SELECT DISTINCT [Text] FROM T_Buchungen
            WHERE mandant = @mandant AND Wirtschaftsjahr = @zeitraum
              AND [Text] IS NOT NULL AND [Text] <> ''
            ORDER BY [Text]
            """, new { mandant, zeitraum }).ToList();

    /// <summary>
    /// Die niedrigste Kontonummer zu einem Steuersatz und einer Kontoart
    /// (4 = USt, 3 = VSt) aus dem Kontenplan.
    /// </summary>
    private int? KontoFuerSatz(decimal satz, int kontoart, SqliteTransaction? transaktion = null) =>
        _db.ExecuteScalar<int?>(
            """
            SELECT MIN(Kontonummer) FROM T_Kontenplan
            WHERE Steuersatz = @satz AND Kontoart = @art
            """, new { satz = Steuersatz.ZuTausendstel(satz), art = kontoart }, transaktion);

    /// <summary>
    /// Returns 1 for an empty table; the table name is concatenated into the statement and is
    /// passed here only as a fixed literal.
    /// </summary>
    private long NeueId(string tabelle, SqliteTransaction? transaktion = null) =>
        _db.ExecuteScalar<long>("SELECT COALESCE(MAX(ID), 0) + 1 FROM " + tabelle, null, transaktion);

    /// <summary>
    /// true is stored as 1 and false as 2.
    /// </summary>
    private static int Kennzeichen(bool wert) => wert ? 1 : 2;

    /// <summary>
    /// Only 1 counts as set; 2, 0 and any other value yield false.
    /// </summary>
    private static bool IstGesetzt(long wert) => wert == 1;
}
