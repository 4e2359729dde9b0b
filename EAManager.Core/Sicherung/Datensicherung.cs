using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;

namespace EAManager.Core.Sicherung;

/// <summary>
/// Sichert die gesamte Datenbank als ZIP-Datei - und holt sie genauso wieder herein. Eine Sicherung enthält
/// die SQLite-Datei zusammen mit einem kleinen Verzeichnis.
/// </summary>
public static class Datensicherung
{
    /// <summary>Format der Sicherungsdatei. Eine jüngere kann ein älteres EA-Manager noch nicht lesen.</summary>
    public const int Format = 1;

    /// <summary>Name der Datenbank im Innern - genau der Name, den die App selbst benutzt.</summary>
    public const string Datenbankeintrag = "ea.db";

    /// <summary>Name des kleinen Verzeichnisses im Innern.</summary>
    public const string Umschlageintrag = "sicherung.json";

    /// <summary>Damit die Sicherungen im Zielordner zu finden - und die alten auch zuverlässig abzuräumen.</summary>
    public const string Namensanfang = "EA-Manager-";
    /// <summary>
    /// The cleanup search pattern and ZeitAusNamen both rely on this prefix and suffix, so renaming
    /// either orphans existing backups from rotation.
    /// </summary>
    public const string Dateiendung = ".zip";

    /// <summary>
    /// Wie viele der jüngsten Sicherungen bleiben; dazu bleibt je eine aus jedem der letzten
    /// <see cref="Monate"/> Monate.
    /// </summary>
    public const int Behalten = 10;
    /// <summary>
    /// Behalten and Monate overlap: a backup among the ten newest that is also a month's newest is
    /// kept once, so at most 22 files survive a cleanup.
    /// </summary>
    public const int Monate = 12;

    /// <summary>Kennung einer SQLite-Datei - an den ersten Bytes zu erkennen, 16 Bytes inklusive Endnull.</summary>
    private static ReadOnlySpan<byte> Dateikennung => "SQLite format 3\0"u8;

    /// <summary>
    /// Minute precision only; two backups in the same minute are told apart by the "-2", "-3"
    /// suffix from Freierpfad.
    /// </summary>
    private const string Zeitform = "yyyy-MM-dd-HHmm";

    /// <summary>
    /// Schreibt die Sicherung nach <paramref name="zieldatei"/>. Vorher kopiert <c>VACUUM INTO</c> die Datenbank
    /// in eine Zwischendatei, die dann ins Archiv kommt.
    /// </summary>
    /// <param name="anwendung">Wird im Umschlag der Sicherung vermerkt.</param>
    public static void Erzeugen(SqliteConnection db, string zieldatei, string anwendung)
    {
        string? ordner = Path.GetDirectoryName(Path.GetFullPath(zieldatei));
        if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);
        string kopie = Path.Combine(Path.GetTempPath(), $"eamanager-sicherung-{Guid.NewGuid():N}.db");
        bool angelegt = false;
        try
        {
            // VACUUM INTO writes a consistent copy while the connection stays open, so the live
            // file is never zipped mid-write; it fails if the target exists, hence the fresh GUID
            // name.
            db.Execute("VACUUM INTO @ziel", new { ziel = kopie });

            using ZipArchive archiv = ZipFile.Open(zieldatei, ZipArchiveMode.Create);
            angelegt = true;
            // Format is not set here, so it keeps whatever default Sicherungsumschlag gives it;
            // Lesen rejects only values above the constant Format.
            Sicherungsumschlag umschlag = new()
            {
                Schemastand = Datenbank.Datenbank.Schemastand,
                Erzeugt = DateTime.Now,
                Anwendung = anwendung,
            };

            // The envelope goes in first, before the larger database entry.
            ZipArchiveEntry eintrag = archiv.CreateEntry(Umschlageintrag, CompressionLevel.Optimal);
            using (StreamWriter schreiber = new(eintrag.Open(), new System.Text.UTF8Encoding(false)))
                schreiber.Write(JsonSerializer.Serialize(umschlag, Einstellungen));

            archiv.CreateEntryFromFile(kopie, Datenbankeintrag, CompressionLevel.Optimal);
        }
        catch
        {
            // Halb geschrieben wäre schlimmer als gar nicht: es sähe in der Liste aus wie eine brauchbare Sicherung.
            // Nur die eigene, halbe Datei geht weg; eine schon vorhandene Sicherung bleibt.
            if (angelegt) Wegraeumen(zieldatei);
            throw;
        }
        finally
        {
            // The temp copy is removed on success and failure alike; a failed delete is swallowed
            // so it cannot mask the original exception.
            Wegraeumen(kopie);
        }
    }

    /// <summary>
    /// Schreibt die Sicherung in <paramref name="zielordner"/>, unter einem Namen zum Zeitpunkt <paramref name="wann"/>,
    /// und räumt die alten gleich mit auf.
    /// </summary>
    public static string Sichern(SqliteConnection db, string zielordner, string anwendung, DateTime? wann = null)
    {
        // Freierpfad picks a free name, so an existing backup is never overwritten by
        // ZipArchiveMode.Create.
        string zieldatei = Freierpfad(zielordner, wann ?? DateTime.Now);
        Erzeugen(db, zieldatei, anwendung);
        // Cleanup runs only after a successful write, so a failed backup never costs an old one.
        Aufraeumen(zielordner);
        return zieldatei;
    }

    /// <summary>So heißt die Datei, die <see cref="Sichern"/> anlegt - nach dem Zeitpunkt <paramref name="wann"/>.</summary>
    public static string Dateiname(DateTime wann)
        => Namensanfang + wann.ToString(Zeitform, System.Globalization.CultureInfo.InvariantCulture) + Dateiendung;

    /// <summary>Zeitpunkt aus einem Sicherungsnamen, oder irgendetwas anderem, das im Zielordner liegt: nichts.</summary>
    public static DateTime? ZeitAusNamen(string dateiname)
    {
        if (!dateiname.StartsWith(Namensanfang, StringComparison.OrdinalIgnoreCase)
            || !dateiname.EndsWith(Dateiendung, StringComparison.OrdinalIgnoreCase)) return null;
        // For "EA-Manager-2026-03-05-1412-2.zip" the "-2" suffix from Freierpfad is cut off before
        // the exact parse, so suffixed duplicates are dated and cleaned up like the others.
        string mitte = dateiname[Namensanfang.Length..^Dateiendung.Length];
        if (mitte.Length > Zeitform.Length + 1 && mitte[Zeitform.Length] == '-' && mitte[(Zeitform.Length + 1)..].All(char.IsAsciiDigit))
            mitte = mitte[..Zeitform.Length];
        return DateTime.TryParseExact(
            mitte,
            Zeitform, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime wann)
            ? wann
            : null;
    }

    /// <summary>
    /// Löscht die alten Sicherungen: die <paramref name="behalten"/> jüngsten bleiben, und die jüngste aus jedem
    /// der letzten <paramref name="monate"/> Monate auch.
    /// Die Zeit steht im Namen, nicht im Datum der Datei - nach einem Kopieren auf eine andere Festplatte trägt kein
    /// Datum mehr den alten Wert. Was keinen erkennbaren Namen trägt, wird nicht angerührt.
    /// </summary>
    /// <returns>Die gelöschten Dateien.</returns>
    public static IReadOnlyList<string> Aufraeumen(string zielordner, int behalten = Behalten, int monate = Monate)
    {
        if (!Directory.Exists(zielordner)) return [];

        // The wildcard match is loose; ZeitAusNamen filters out files that only resemble backups.
        var sicherungen = Directory.EnumerateFiles(zielordner, Namensanfang + "*" + Dateiendung)
            .Select(pfad => (pfad, zeit: ZeitAusNamen(Path.GetFileName(pfad))))
            .Where(stand => stand.zeit is not null)
            .Select(stand => (stand.pfad, zeit: stand.zeit!.Value))
            .OrderByDescending(stand => stand.zeit)
            .ToList();

        DateTime now   = DateTime.Now;
        // Month start of the oldest kept month: with monate = 12 on 15 March 2026 the limit is 1
        // April 2025, so the current month counts as one of the twelve.
        var     grenze = new DateTime(now.Year, now.Month, 1).AddMonths(-(monate - 1));
        // Case-insensitive because Windows paths are; the same file must not count as kept and
        // deletable at once.
        var bleiben = new HashSet<string>(sicherungen.Take(behalten).Select(stand => stand.pfad), StringComparer.OrdinalIgnoreCase);
        // Jeder Monat ab der Grenze hält seine jüngste Sicherung.
        foreach (var monat in sicherungen.Where(stand => stand.zeit >= grenze).GroupBy(stand => (stand.zeit.Year, stand.zeit.Month)))
            bleiben.Add(monat.MaxBy(stand => stand.zeit).pfad);

        List<string> geloescht = [];
        // A file whose deletion fails stays and is simply missing from the returned list.
        foreach (var stand in sicherungen.Where(stand => !bleiben.Contains(stand.pfad)))
            if (Wegraeumen(stand.pfad)) geloescht.Add(stand.pfad);
        return geloescht;
    }

    /// <summary>
    /// Liest den Umschlag einer vorhandenen Sicherung. Prüft, ob die <c>ea.db</c> die Kennung einer
    /// SQLite-Datenbank trägt und ob diese Version das Format der Sicherung kennt.
    /// </summary>
    public static Sicherungsumschlag Lesen(string sicherung)
    {
        using ZipArchive archiv = Oeffnen(sicherung);
        // Entry names are matched exactly, so an archive that stores "EA.db" or a subfolder path
        // is rejected.
        ZipArchiveEntry datenbank = archiv.GetEntry(Datenbankeintrag)
            ?? throw new Sicherungsfehler("In der Datei steht keine ea.db. Sie ist keine Sicherung des EA-Managers.");
        PruefeDateikennung(datenbank);
        // A missing or unparsable envelope is accepted as format 0, dated by the zip entry's
        // timestamp.
        Sicherungsumschlag umschlag = UmschlagLesen(archiv) ?? new Sicherungsumschlag
        {
            Format = 0,
            Erzeugt = datenbank.LastWriteTime.LocalDateTime,
        };

        if (umschlag.Format > Format)
            throw new Sicherungsfehler(
                $"Die Sicherung hat Format {umschlag.Format}, diese Version kennt nur {Format}. Bitte den EA-Manager aktualisieren.");
        return umschlag;
    }

    /// <summary>
    /// Ersetzt die Datenbank in <paramref name="datenbankpfad"/> durch die aus der Sicherung. Die bisherige wird
    /// erst beiseitegelegt und nach dem gelungenen Austausch gelöscht; schlägt der Austausch fehl, kommt sie zurück.
    /// </summary>
    public static void Einspielen(string sicherung, string datenbankpfad)
    {
        // Lesen wirft, bevor die alte Datenbank angerührt wird.
        Lesen(sicherung);

        string datenbank = Path.GetFullPath(datenbankpfad);
        string ordner    = Path.GetDirectoryName(datenbank)
            ?? throw new Sicherungsfehler("Kein Verzeichnis zu diesem Pfad: " + datenbankpfad);
        Directory.CreateDirectory(ordner);

        // The extracted file goes into the target folder, not temp, so the later File.Move is a
        // rename on one volume rather than a copy.
        string neu       = Path.Combine(ordner, $"ea-eingespielt-{Guid.NewGuid():N}.db");
        string vorher    = Path.Combine(ordner, $"ea-vorher-{Guid.NewGuid():N}.db");
        try
        {
            using (ZipArchive archiv = Oeffnen(sicherung))
                archiv.GetEntry(Datenbankeintrag)!.ExtractToFile(neu, overwrite: true);

            // Checked before the old database is moved aside; a damaged backup leaves everything
            // untouched.
            PruefeDatenbank(neu);

            bool vorhanden = File.Exists(datenbank);
            // Moving aside instead of deleting keeps a way back if the next move fails.
            if (vorhanden) File.Move(datenbank, vorher);
            try
            {
                File.Move(neu, datenbank);
            }
            catch
            {
                // Restores the previous database before rethrowing; the outer catch then removes
                // the extracted file.
                if (vorhanden) File.Move(vorher, datenbank);
                throw;
            }
            // If deleting the old copy fails, it stays as an ea-vorher-*.db file next to the
            // database.
            Wegraeumen(vorher);
        }
        catch
        {
            Wegraeumen(neu);
            throw;
        }
    }

    private static ZipArchive Oeffnen(string sicherung)
    {
        if (!File.Exists(sicherung))
            throw new Sicherungsfehler("Die Datei wurde nicht gefunden: " + sicherung);
        try
        {
            return ZipFile.OpenRead(sicherung);
        }
        catch (InvalidDataException fehler)
        {
            // Only InvalidDataException is translated; I/O and access errors reach the caller
            // unchanged.
            throw new Sicherungsfehler("Die Datei lässt sich nicht öffnen - sie ist beschädigt oder kein ZIP-Archiv.\n\n" + fehler.Message);
        }
    }

    private static Sicherungsumschlag? UmschlagLesen(ZipArchive archiv)
    {
        ZipArchiveEntry? eintrag = archiv.GetEntry(Umschlageintrag);
        if (eintrag is null) return null;
        try
        {
            using Stream strom = eintrag.Open();
            using StreamReader leser = new(strom);
            return JsonSerializer.Deserialize<Sicherungsumschlag>(leser.ReadToEnd(), Einstellungen);
        }
        catch (JsonException)
        {
            // Broken JSON is treated like a missing envelope, so Lesen falls back to format 0
            // instead of refusing the backup.
            return null;
        }
    }

    private static readonly JsonSerializerOptions Einstellungen = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Die ersten Bytes müssen die Kennung einer SQLite-Datei tragen, sonst ist es keine Datenbank.</summary>
    private static void PruefeDateikennung(ZipArchiveEntry eintrag)
    {
        byte[] kopf = new byte[Dateikennung.Length];
        using Stream strom = eintrag.Open();
        // A stream may return fewer bytes per Read; ReadAtLeast gathers all 16 or reports a short
        // file.
        if (strom.ReadAtLeast(kopf, kopf.Length, throwOnEndOfStream: false) < kopf.Length
            || !kopf.AsSpan().SequenceEqual(Dateikennung))
        {
            throw new Sicherungsfehler("Die ea.db in der Datei ist keine SQLite-Datenbank. Die Sicherung ist beschädigt.");
        }
    }

    private static void PruefeDatenbank(string pfad)
    {
        string stand;
        try
        {
            SqliteConnectionStringBuilder baumeister = new()
            {
                DataSource = pfad,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            using SqliteConnection verbindung = new(baumeister.ToString());
            verbindung.Open();
            // quick_check returns the single row "ok" when sound, otherwise the first problem
            // found; no row yields empty and fails the check.
            stand = verbindung.QueryFirstOrDefault<string>("PRAGMA quick_check") ?? string.Empty;
        }
        catch (SqliteException fehler)
        {
            throw new Sicherungsfehler("Die Datenbank in der Sicherung lässt sich nicht öffnen.\n\n" + fehler.Message);
        }
        if (!string.Equals(stand, "ok", StringComparison.OrdinalIgnoreCase))
            throw new Sicherungsfehler("Die Datenbank in der Sicherung ist beschädigt und wurde nicht eingespielt.\n\nSQLite meldet: " + stand);
    }

    private static string Freierpfad(string zielordner, DateTime wann)
    {
        string pfad = Path.Combine(zielordner, Dateiname(wann));
        // Starts at 2, so the first duplicate is "...-2.zip".
        for (int laufend = 2; File.Exists(pfad); laufend++)
            pfad = Path.Combine(zielordner, Namensanfang + wann.ToString(Zeitform, System.Globalization.CultureInfo.InvariantCulture) + $"-{laufend}" + Dateiendung);
        return pfad;
    }

    /// <summary>Entfernt eine Datei, wenn eine da ist - fehlgeschlagen ist nur der Versuch, nicht die Anwendung.</summary>
    private static bool Wegraeumen(string pfad)
    {
        try
        {
            if (!File.Exists(pfad)) return false;
            File.Delete(pfad);
            return true;
        }
        catch (Exception)
        {
            // Cleanup is best effort; any error, including access denied, only yields false.
            return false;
        }
    }
}
