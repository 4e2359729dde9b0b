using System.Reflection;
using Microsoft.Data.Sqlite;

namespace EAManager.Core.Datenbank;

/// <summary>
/// Der Zugang zur SQLite-Datenbank der Anwendung.
/// </summary>
public static class Datenbank
{
    /// <summary>
    /// Der Schemastand, auf den die mitgelieferten Schemaskripte die Datenbank bringen.
    /// </summary>
    public const int Schemastand = 202610;

    /// <summary>
    /// Die Tabelle, in der die angewendeten Schemaskripte vermerkt werden.
    /// </summary>
    private const string Verzeichnistabelle = "T_Schemaskripte";

    /// <summary>
    /// Legt eine neue Datenbank an und liefert die geoeffnete Verbindung.
    /// </summary>
    public static SqliteConnection Anlegen(string pfad)
    {
        // Anlegen only creates new files. An existing file must go through Oeffnen, so it is never
        // overwritten.
        if (File.Exists(pfad))
            throw new IOException("Die Datenbank existiert bereits: " + pfad);

        // GetFullPath makes a bare file name resolve to the working directory, so the directory
        // name is only empty for a root path.
        var ordner = Path.GetDirectoryName(Path.GetFullPath(pfad));
        if (!string.IsNullOrEmpty(ordner))
            Directory.CreateDirectory(ordner);     // legt den Ordner an, falls er fehlt

        var verbindung = Verbinden(pfad);
        try
        {
            Nachziehen(verbindung);
        }
        catch
        {
            // Eine halb geschriebene Datei darf nicht uebrigbleiben, sonst scheitert
            // der naechste Versuch an "Die Datenbank existiert bereits".
            verbindung.Dispose();
            // Disposing alone returns the handle to the pool and the file stays locked. Clearing
            // the pool lets TryLoeschen delete it.
            SqliteConnection.ClearPool(verbindung);        // gibt die Datei frei, damit sie geloescht werden kann
            TryLoeschen(pfad);
            throw;
        }
        return verbindung;
    }

    /// <summary>
    /// Oeffnet eine vorhandene Datenbank und bringt sie auf den Stand der Schemaskripte.
    /// </summary>
    public static SqliteConnection Oeffnen(string pfad)
    {
        var verbindung = Verbinden(pfad);
        try
        {
            Nachziehen(verbindung);
        }
        catch
        {
            // An existing file is never deleted on failure. The rolled-back transaction leaves it
            // as it was.
            verbindung.Dispose();
            throw;
        }
        return verbindung;
    }

    private static SqliteConnection Verbinden(string pfad)
    {
        var verbindung = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = pfad,
            ForeignKeys = true,       // Fremdschluessel werden geprueft
        }.ToString());
        // Foreign keys are enabled per connection, so every connection must come from Verbinden.
        verbindung.Open();
        return verbindung;
    }

    /// <summary>
    /// Bringt die offene Datenbank auf den Stand des mitgelieferten Schemas.
    /// </summary>
    /// <remarks>
    /// Jedes noch nicht vermerkte Schemaskript wird ausgefuehrt und vermerkt, alles in
    /// einer Transaktion. Eine Datenbank ohne Eintraege im Verzeichnis, die T_Mandant
    /// schon enthaelt, gilt als mit dem ersten Schemaskript angelegt.
    /// </remarks>
    private static void Nachziehen(SqliteConnection verbindung)
    {
        // Scripts and their entries commit together. If any script fails, none of them is recorded
        // and the next open retries them all.
        using var transaktion = verbindung.BeginTransaction();       // eine halb nachgezogene Datenbank taugt nicht
        // The directory table must exist before BereitsGelaufen reads it. IF NOT EXISTS makes this
        // step repeatable.
        Ausfuehren(verbindung, transaktion,
            $"CREATE TABLE IF NOT EXISTS {Verzeichnistabelle} (\r\n    Name       TEXT NOT NULL PRIMARY KEY,\r\n    Angewendet TEXT NOT NULL\r\n)");

        // Schemaskripte throws when nothing is embedded, so skripte[0] below always exists.
        var skripte = Schemaskripte().ToList();

        var gelaufen = BereitsGelaufen(verbindung, transaktion);
        // An empty directory next to an existing T_Mandant means the first script already ran.
        // Running it again would fail on tables that already exist.
        if (gelaufen.Count == 0 && HatTabelle(verbindung, transaktion, "T_Mandant"))
        {
            Vermerken(verbindung, transaktion, skripte[0].Name);
            gelaufen.Add(skripte[0].Name);
        }

        // Scripts run in ordinal resource-name order, so their names must sort in the intended
        // order, for example "002" before "010".
        foreach (var (name, ausfuehrung) in skripte.Where(s => !gelaufen.Contains(s.Name)))
        {
            Ausfuehren(verbindung, transaktion, ausfuehrung);
            Vermerken(verbindung, transaktion, name);
        }
        transaktion.Commit();
    }

    /// <summary>
    /// Die Namen der bereits angewendeten Schemaskripte.
    /// </summary>
    private static HashSet<string> BereitsGelaufen(SqliteConnection verbindung, SqliteTransaction transaktion)
    {
        using var befehl = verbindung.CreateCommand();
        befehl.Transaction = transaktion;
        befehl.CommandText = $"SELECT Name FROM {Verzeichnistabelle}";
        // Names are compared exactly, so a script renamed only in case counts as new and runs
        // again.
        var gelaufen = new HashSet<string>(StringComparer.Ordinal);
        using var satz = befehl.ExecuteReader();
        while (satz.Read())
            gelaufen.Add(satz.GetString(0));
        return gelaufen;
    }

    private static bool HatTabelle(SqliteConnection verbindung, SqliteTransaction transaktion, string tabelle)
    {
        using var befehl = verbindung.CreateCommand();
        befehl.Transaction = transaktion;
        befehl.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name";
        befehl.Parameters.AddWithValue("$name", tabelle);
        // COUNT(*) comes back as a 64-bit integer, so it is converted before the comparison.
        return Convert.ToInt64(befehl.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Vermerkt ein angewendetes Schemaskript im Verzeichnis.
    /// </summary>
    private static void Vermerken(SqliteConnection verbindung, SqliteTransaction transaktion, string name)
    {
        using var befehl = verbindung.CreateCommand();
        befehl.Transaction = transaktion;
        befehl.CommandText = $"INSERT INTO {Verzeichnistabelle} (Name, Angewendet) VALUES ($name, $wann)";
        befehl.Parameters.AddWithValue("$name", name);
        befehl.Parameters.AddWithValue("$wann",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        befehl.ExecuteNonQuery();
    }

    private static void Ausfuehren(SqliteConnection verbindung, SqliteTransaction transaktion, string sql)
    {
        using var befehl = verbindung.CreateCommand();
        befehl.Transaction = transaktion;
        befehl.CommandText = sql;
        befehl.ExecuteNonQuery();
    }

    /// <summary>
    /// Der Stand dieser Datenbank - der hoechste Eintrag der Tabelle Release, 0 wenn
    /// keiner vorhanden ist.
    /// </summary>
    public static int LiesSchemastand(SqliteConnection verbindung)
    {
        using var befehl = verbindung.CreateCommand();
        befehl.CommandText = "SELECT MAX(Release) FROM Release";
        var wert = befehl.ExecuteScalar();
        // MAX over an empty table yields NULL, which is returned as 0.
        return wert is null or DBNull ? 0 : Convert.ToInt32(wert);
    }

    /// <summary>
    /// Die eingebetteten Schemaskripte, ordinal nach dem Ressourcennamen sortiert,
    /// jeweils mit dem Namen hinter ".Schema." und dem Inhalt.
    /// </summary>
    private static IEnumerable<(string Name, string Skript)> Schemaskripte()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var ressourcen = assembly.GetManifestResourceNames()
            .Where(n => n.Contains(".Schema.", StringComparison.Ordinal)
                     && n.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

        if (ressourcen.Count == 0)
            throw new InvalidOperationException(
                "Es sind keine Schemaskripte eingebettet - die Datenbank liesse sich nicht anlegen.");

        foreach (var ressource in ressourcen)
        {
            using var strom = assembly.GetManifestResourceStream(ressource)
                ?? throw new InvalidOperationException("Schemaskript nicht lesbar: " + ressource);
            using var leser = new StreamReader(strom);
            // The 8 is the length of ".Schema.". Example: "EAManager.Core.Schema.001.sql" gives
            // "001.sql", and that name is what gets recorded.
            yield return (ressource[(ressource.LastIndexOf(".Schema.", StringComparison.Ordinal) + 8)..],
                         leser.ReadToEnd());
        }
    }

    private static void TryLoeschen(string pfad)
    {
        try
        {
            // A delete failure is swallowed so that the original exception from Nachziehen is the
            // one rethrown.
            if (File.Exists(pfad))
                File.Delete(pfad);
        }
        catch
        {
            // Eine verbliebene Datei meldet der naechste Anlegeversuch.
        }
    }
}
