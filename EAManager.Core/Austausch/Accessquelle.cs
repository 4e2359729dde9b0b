namespace EAManager.Core.Austausch;

/// <summary>
/// Lesezugriff auf Access-Datenbanken (MDB/ACCDB). SQLite selbst kann nichts
/// anderes als SQLite lesen; deshalb wird eine Access-Datei einmal in eine
/// SQLite-Datei übersetzt, aus der die bestehenden Importe unverändert lesen können.
///
/// Die Übersetzung übernimmt das eigenständige Werkzeug EAManager.Migration.exe: den Access-Treiber
/// gibt es nur in 32 Bit, deshalb wird das Werkzeug als eigenes Programm gestartet, statt den Treiber
/// im eigenen Prozess zu laden.
/// </summary>
public static class Accessquelle
{
    /// <summary>Dateiname des Übernahmewerkzeugs.</summary>
    public const string Werkzeugname = "EAManager.Migration.exe";

    /// <summary>Ordner des beigegebenen Werkzeugs neben der Anwendung.</summary>
    private const string Werkzeugordner = "Uebernahme";

    /// <summary>
    /// Erkennt eine Access-Datei an der Dateiendung (.mdb/.accdb).
    /// </summary>
    public static bool IstAccessdatei(string pfad)
    {
        // GetExtension includes the dot, so the comparison is against ".mdb" and ".accdb", without
        // regard to case.
        string endung = Path.GetExtension(pfad);

        return endung.Equals(".mdb", StringComparison.OrdinalIgnoreCase)
            || endung.Equals(".accdb", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wo das Übernahmewerkzeug liegt - erst im beigegebenen Ordner neben der Anwendung, sonst über
    /// <see cref="Werkzeugbezug"/> bezogen. Steht keines bereit, ist das Ergebnis null.
    /// </summary>
    public static string? Werkzeug()
    {
        // A copy shipped beside the application takes precedence, so Werkzeugbezug is only asked
        // when none is there.
        string beigegeben = Path.Combine(AppContext.BaseDirectory, Werkzeugordner, Werkzeugname);
        if (File.Exists(beigegeben)) return beigegeben;

        var angabe = Werkzeugbezug.Angabe();
        return angabe is null ? null : Werkzeugbezug.Geholt(angabe);
    }

    /// <summary>
    /// Übersetzt eine Access-Datei in eine SQLite-Datei und liefert deren Pfad. Die Datei liegt in
    /// einem frischen Ordner unter Temp; <see cref="Aufraeumen"/> räumt ihn wieder weg. Schlägt die
    /// Übernahme fehl, erhält der Aufrufer die Meldung des Werkzeugs. Die Zeilen der Standardausgabe
    /// gehen an <paramref name="melden"/>.
    /// </summary>
    public static string Wandeln(string mdbPfad, Action<string>? melden = null)
    {
        string werkzeug = Werkzeug()
            ?? throw new InvalidOperationException(
                $"Das Übernahmewerkzeug {Werkzeugname} steht nicht bereit. Ohne dieses Werkzeug lassen sich " +
                "Access-Dateien nicht lesen - die Anwendung selbst kommt an den Access-Treiber nicht heran, weil " +
                "es ihn nur in 32 Bit gibt.");

        // Each conversion gets its own Guid-named folder under Temp, so parallel or repeated
        // imports never write into the same target file.
        string ordner = Path.Combine(Path.GetTempPath(), $"ea-import-{Guid.NewGuid():N}");
        Directory.CreateDirectory(ordner);
        string ziel = Path.Combine(ordner, "uebernahme.db");

        var start = new System.Diagnostics.ProcessStartInfo(werkzeug)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each entry separately, so paths with spaces reach the tool intact.
        start.ArgumentList.Add(mdbPfad);
        start.ArgumentList.Add(ziel);

        var prozess = System.Diagnostics.Process.Start(start)
            ?? throw new InvalidOperationException($"{Werkzeugname} liess sich nicht starten.");

        using (prozess)
        {
            // Standard error is read asynchronously while standard output is read to the end;
            // reading both one after the other can block once the tool fills the unread pipe.
            var fehlerLesen = prozess.StandardError.ReadToEndAsync();
            string standard = prozess.StandardOutput.ReadToEnd();
            string fehler = fehlerLesen.Result;
            // WaitForExit must come before ExitCode, which is only available after the process has
            // ended.
            prozess.WaitForExit();

            if (melden is not null)
                foreach (string zeile in standard.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    melden(zeile.TrimEnd());

            // On failure the temp folder is removed here; on success it stays for the caller, who
            // must call Aufraeumen after the import.
            if (prozess.ExitCode != 0)
            {
                Aufraeumen(ordner);
                throw new InvalidOperationException(
                    "Die Access-Datei konnte nicht gelesen werden.\n\n" +
                    (fehler.Trim().Length > 0 ? fehler.Trim() : standard.Trim()));
            }

            return ziel;
        }
    }

    /// <summary>Räumt eine von <see cref="Wandeln"/> angelegte Quelle ab; ohne Folgen, falls es nichts zu räumen gibt.</summary>
    public static void Aufraeumen(string pfad)
    {
        try
        {
            // Accepts either the folder or the path of the file inside it; for a file path the
            // containing folder is deleted in full.
            string? ordner = Directory.Exists(pfad) ? pfad : Path.GetDirectoryName(pfad);
            if (ordner is not null && Directory.Exists(ordner))
                Directory.Delete(ordner, recursive: true);
        }
        catch
        {
            // Ein nicht beiseite geräumter Ordner unter Temp lässt sich nicht lohnend nachverfolgen.
        }
    }
}
