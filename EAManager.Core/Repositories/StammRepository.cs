using Dapper;
using Microsoft.Data.Sqlite;

namespace EAManager.Core.Repositories;

/// <summary>
/// Der Stammdatenteil des Mandanten: Mandanten, Wirtschaftsjahre, die
/// amtlichen Angaben, die Einstellungen und Vorgaben.
///
/// Er kennt bewusst keine Steuerformulare und keine Kontenhierarchie. Was
/// ein Mandant amtlich ist, weiß er selbst; ob daraus Kennzahlen,
/// Nachsätze oder Anlagen werden, entscheidet die Fachebene, die ihn
/// nutzt. So entsteht keine Abhängigkeit von Mandant zu Steuerteil.
/// </summary>
public sealed class StammRepository
{
    private readonly SqliteConnection verbindung;

    private readonly ISchreibrecht? rechte;
    private readonly IAenderungsmerker? aenderungsmerker;

    public StammRepository(SqliteConnection db,
        ISchreibrecht? schreibrecht = null, IAenderungsmerker? merker = null)
    {
        verbindung = db;
        rechte = schreibrecht;
        aenderungsmerker = merker;
    }

    // ---- Mandanten ----

    public Mandant? AktiverMandant() =>
        verbindung.QueryFirstOrDefault<Mandant>(
            "SELECT id AS Id, Bezeichnung, aktiv AS Aktiv FROM T_Mandant WHERE aktiv = 1");

    public IReadOnlyList<Mandant> AlleMandanten() =>
        verbindung.Query<Mandant>(
            "SELECT id AS Id, Bezeichnung, aktiv AS Aktiv FROM T_Mandant "
            + "ORDER BY Bezeichnung COLLATE NOCASE").ToList();

    /// <summary>
    /// Ob eine Bezeichnung schon vergeben ist. Beim Anlegen und Umbenennen
    /// wird so verhindert, dass zwei Mandanten denselben Namen tragen; der
    /// aufrufende Rechner meldet das nutzerlesbar. Der Vergleich ist ohne
    /// Rücksicht auf Groß- und Kleinschreibung. Ausser nennt bei einer
    /// Umbenennung den Mandanten, der den Namen hält, seinen eigenen also.
    /// </summary>
    public bool BezeichnungVergeben(string bezeichnung, Guid? ausser = null) =>
        verbindung.ExecuteScalar<long>(
            @"SELECT COUNT(*) FROM T_Mandant
WHERE Bezeichnung = @bezeichnung COLLATE NOCASE
  AND (@ausser IS NULL OR id <> @ausser)",
            new { bezeichnung, ausser }) > 0;

    public Guid LegeMandantAn(string bezeichnung)
    {
        // The permission check runs before any read, so a refused call leaves the database
        // untouched.
        Schreibrecht.Pruefen(rechte, "das Anlegen eines Mandanten");

        // Die Kennung vergibt die Anwendung, nie der Zähler einer Datei:
        // sie muss auch datei-übergreifend zusammenpassen.
        Guid mandant = Mandantenkennung.Neu();

        // Only the very first client in the file starts out active; every later one is created
        // inactive until SetzeAktivenMandanten is called.
        bool erster = verbindung.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM T_Mandant") == 0;

        verbindung.Execute(
            "INSERT INTO T_Mandant (id, aktiv, Bezeichnung) VALUES (@id, @aktiv, @bezeichnung)",
            new { id = mandant, aktiv = erster ? 1 : 0, bezeichnung });

        // Changes are recorded only after the write has succeeded; an exception skips this step.
        aenderungsmerker?.Vermerken();
        return mandant;
    }


    public void BenenneMandantUm(Guid mandant, string bezeichnung)
    {
        Schreibrecht.Pruefen(rechte, "das Umbenennen eines Mandanten");

        verbindung.Execute(
            "UPDATE T_Mandant SET Bezeichnung = @bezeichnung WHERE id = @mandant",
            new { mandant, bezeichnung });

        aenderungsmerker?.Vermerken();
    }

    /// <summary>
    /// Macht genau einen Mandanten zum aktiven. Die beiden Schritte gehören
    /// zusammen: erst die Markierung hinter dem bisherigen aktiven Mandanten
    /// weg, dann hinter dem Ziel. Dazwischen steht kurz gar keiner aktiv;
    /// das fängt die Transaktion ab, statt ein Fenster offenzulassen.
    /// </summary>
    public void SetzeAktivenMandanten(Guid mandant)
    {
        using SqliteTransaction transaktion = verbindung.BeginTransaction();

        // This clears the mark on every client before setting one; if the id matches no row, no
        // client is active after the commit.
        verbindung.Execute("UPDATE T_Mandant SET aktiv = 0", transaction: transaktion);
        verbindung.Execute(
            "UPDATE T_Mandant SET aktiv = 1 WHERE id = @mandant",
            new { mandant }, transaktion);

        transaktion.Commit();
    }

    /// <summary>
    /// Entfernt einen Mandanten mit allem, was an seiner Kennung hängt.
    /// Alle Löschanweisungen laufen in einer Transaktion.
    /// </summary>
    public void LoescheMandant(Guid mandant)
    {
        Schreibrecht.Pruefen(rechte, "das Loeschen eines Mandanten");

        using SqliteTransaction transaktion = verbindung.BeginTransaction();

        // Each statement is bound with the same @mandant parameter, and a failure in any of them
        // rolls back the whole deletion.
        foreach (string anweisung in Mandantenloeschung.Anweisungen)
        {
            verbindung.Execute(anweisung, new { mandant }, transaktion);
        }

        transaktion.Commit();
        aenderungsmerker?.Vermerken();
    }

    // ---- Wirtschaftsjahre ----

    public Wirtschaftsjahr? AktuellesJahr(Guid mandant) =>
        verbindung.QueryFirstOrDefault<Wirtschaftsjahr>(
            @"SELECT z.id AS Id, z.Jahr, z.Abgeschlossen
FROM T_Einstellungen e
  JOIN T_Zeitraum z ON z.mandant = e.mandant AND z.id = e.ZeitraumNummer
WHERE e.mandant = @mandant", new { mandant });

    public IReadOnlyList<Wirtschaftsjahr> AlleJahre(Guid mandant) =>
        verbindung.Query<Wirtschaftsjahr>(
            "SELECT id AS Id, Jahr, Abgeschlossen FROM T_Zeitraum "
            + "WHERE mandant = @mandant ORDER BY Jahr DESC", new { mandant }).ToList();

    /// <summary>
    /// Wie viele Buchungen ein Jahr hat. Gezählt wird auf dem Schlüssel
    /// (mandant, Wirtschaftsjahr), damit auf einer Datei mit mehreren
    /// Mandanten nur die eigenen Buchungen zählen.
    /// </summary>
    public int AnzahlBuchungen(Guid mandant, long zeitraum) =>
        verbindung.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM T_Buchungen WHERE mandant = @mandant AND Wirtschaftsjahr = @zeitraum",
            new { mandant, zeitraum });

    /// <summary>
    /// Ob ein Jahr schon vergeben ist. Beim Anlegen wird so verhindert, dass
    /// zwei Zeiträume dasselbe Jahr tragen; der aufrufende Rechner meldet
    /// das nutzerlesbar.
    /// </summary>
    public bool JahrVergeben(Guid mandant, int jahr) =>
        verbindung.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM T_Zeitraum WHERE mandant = @mandant AND Jahr = @jahr",
            new { mandant, jahr }) > 0;

    /// <summary>
    /// Legt ein neues Jahr an und gibt seine Nummer zurück. Wird es das
    /// erste des Mandanten, ist es zugleich das laufende.
    /// </summary>
    public long LegeJahrAn(Guid mandant, int jahr)
    {
        Schreibrecht.Pruefen(rechte, "das Anlegen eines Wirtschaftsjahres");

        // Zähler und Einfügen in ein Tor: zwischen Lesen der Nummer und dem
        // INSERT darf kein zweiter Schreiber dieselbe Nummer ziehen.
        using SqliteTransaction transaktion = verbindung.BeginTransaction();

        // The number is unique across the whole table, not per client. With ids 1 to 4 spread over
        // two clients, the next year gets 5 whichever client it belongs to.
        long neueNummer = verbindung.ExecuteScalar<long>(
            "SELECT COALESCE(MAX(id), 0) + 1 FROM T_Zeitraum", transaction: transaktion);

        // This is counted inside the same transaction as the insert, so two concurrent first years
        // cannot both see zero.
        bool erstesJahr = verbindung.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM T_Zeitraum WHERE mandant = @mandant",
            new { mandant }, transaktion) == 0;

        verbindung.Execute(
            @"INSERT INTO T_Zeitraum (mandant, id, Jahr, Abgeschlossen)
VALUES (@mandant, @id, @jahr, 0)",
            new { mandant, id = neueNummer, jahr }, transaktion);

        if (erstesJahr)
        {
            // Passing the transaction keeps the new year and the settings row committed or
            // discarded together.
            Einstellen(mandant, neueNummer, transaktion);
        }

        transaktion.Commit();
        aenderungsmerker?.Vermerken();
        return neueNummer;
    }

    /// <summary>
    /// No write permission is checked here, and no change is recorded; only the settings row is
    /// touched.
    /// </summary>
    public void SetzeAktuellesJahr(Guid mandant, long zeitraum)
    {
        using SqliteTransaction transaktion = verbindung.BeginTransaction();

        Einstellen(mandant, zeitraum, transaktion);

        transaktion.Commit();
    }

    /// <summary>
    /// Löscht ein Jahr samt seinen Buchungen. Das laufende Jahr verweigert
    /// das Löschen der Aufrufer; hier wird nur das Innere geregelt.
    /// </summary>
    /// <remarks>
    /// Belegdateien an gelöschten Buchungen werden bewusst nicht angefasst:
    /// sie können anderweitig verwendet sein, und ein Aufräumen, das manches
    /// Nutzerdokument wegnimmt, ist schlimmer als eine übrig bleibende
    /// Datei.
    /// </remarks>
    public void LoescheJahr(Guid mandant, long zeitraum)
    {
        Schreibrecht.Pruefen(rechte, "das Loeschen eines Wirtschaftsjahres");

        using SqliteTransaction transaktion = verbindung.BeginTransaction();

        // Die Kontenbewegungen hängen an den Buchungen des Jahres; ohne
        // dies blieben sie verwaist zurück.
        verbindung.Execute(
            @"DELETE FROM t_kontenbewegungen
WHERE mandant = @mandant
  AND Buchungen_id IN (
      SELECT ID FROM T_Buchungen
      WHERE mandant = @mandant AND Wirtschaftsjahr = @zeitraum)",
            new { mandant, zeitraum }, transaktion);

        // Movements are deleted first, because the subquery above finds them only while these
        // bookings still exist.
        verbindung.Execute("DELETE FROM T_Buchungen WHERE mandant = @mandant AND Wirtschaftsjahr = @zeitraum",
            new { mandant, zeitraum }, transaktion);

        // The year row goes last, after everything that refers to it by Wirtschaftsjahr.
        verbindung.Execute("DELETE FROM T_Zeitraum WHERE mandant = @mandant AND id = @zeitraum",
            new { mandant, zeitraum }, transaktion);

        transaktion.Commit();
        aenderungsmerker?.Vermerken();
    }

    /// <summary>
    /// This is an upsert by hand: a client without a settings row gets one inserted, and any other
    /// client has its existing row updated.
    /// </summary>
    private void Einstellen(Guid mandant, long zeitraum, SqliteTransaction transaktion)
    {
        int geaendert = verbindung.Execute(
            "UPDATE T_Einstellungen SET ZeitraumNummer = @zeitraum WHERE mandant = @mandant",
            new { mandant, zeitraum }, transaktion);

        if (geaendert == 0)
        {
            verbindung.Execute(
                "INSERT INTO T_Einstellungen (mandant, ZeitraumNummer) VALUES (@mandant, @zeitraum)",
                new { mandant, zeitraum }, transaktion);
        }
    }

    // ---- amtliche Angaben ----

    public string? GanzerName(Guid mandant) =>
        verbindung.QueryFirstOrDefault<string>(
            "SELECT GanzerName FROM T_Stammdaten WHERE mandant = @mandant", new { mandant });

    /// <summary>
    /// A missing row or a NULL column both count as false.
    /// </summary>
    public bool BuchtNachDeutschemRecht(Guid mandant) =>
        verbindung.ExecuteScalar<long>(
            "SELECT COALESCE(SteuerDE, 0) FROM T_Stammdaten WHERE mandant = @mandant",
            new { mandant }) != 0;

    /// <summary>
    /// A client without a Stammdaten row gets a new, default-built Stammdaten instead of null.
    /// </summary>
    public Stammdaten Stammdaten(Guid mandant) =>
        // COALESCE: eine noch nicht eingetragene Angabe liefert leer, nicht null.
        verbindung.QueryFirstOrDefault<Stammdaten>(
            @"SELECT COALESCE(GanzerName, '')   AS GanzerName,
       COALESCE(Adresse, '')      AS Adresse,
       COALESCE(PlzOrt, '')       AS PlzOrt,
       COALESCE(Telefon, '')      AS Telefon,
       COALESCE(Referat, '')      AS Referat,
       COALESCE(Steuernummer, '') AS Steuernummer,
       COALESCE(SteuerDE, 0)      AS SteuerDE
FROM T_Stammdaten
WHERE mandant = @mandant", new { mandant }) ?? new Stammdaten();

    public void SpeichereStammdaten(Guid mandant, Stammdaten daten)
    {
        Schreibrecht.Pruefen(rechte, "das Speichern von Stammdaten");

        // ON CONFLICT (mandant) relies on a unique key on mandant, so each client has at most one
        // row, and every save overwrites all columns.
        verbindung.Execute(
            @"INSERT INTO T_Stammdaten
    (mandant, GanzerName, Adresse, PlzOrt, Telefon, Referat, Steuernummer, SteuerDE)
VALUES
    (@mandant, @GanzerName, @Adresse, @PlzOrt, @Telefon, @Referat, @Steuernummer, @SteuerDE)
ON CONFLICT (mandant) DO UPDATE SET
    GanzerName   = excluded.GanzerName,
    Adresse      = excluded.Adresse,
    PlzOrt       = excluded.PlzOrt,
    Telefon      = excluded.Telefon,
    Referat      = excluded.Referat,
    Steuernummer = excluded.Steuernummer,
    SteuerDE     = excluded.SteuerDE",
            new
            {
                mandant,
                daten.GanzerName, daten.Adresse, daten.PlzOrt, daten.Telefon,
                daten.Referat, daten.Steuernummer,
                SteuerDE = daten.SteuerDE ? 1 : 0
            });

        aenderungsmerker?.Vermerken();
    }
}
