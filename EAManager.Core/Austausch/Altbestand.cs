namespace EAManager.Core.Austausch;

/// <summary>
/// Ergebnis des Suchlaufs.
/// </summary>
public sealed record Altfund(string Pfad, DateTime Geaendert, long Groesse)
{
    /// <summary>Die Größe für die Anzeige: unter einem MB in ganzen KB (mindestens 1), sonst in MB.</summary>
    public string Menge
        => Groesse >= 1024 * 1024
            ? $"{Groesse / 1048576.0:0.#} MB"
            : $"{Math.Max(1, Groesse / 1024)} KB";
}

/// <summary>
/// Sucht den Bestand der Vorgängeranwendung, also die aus Access heraus geführte Datei EA_tab.mdb.
/// </summary>
public static class Altbestand
{
    /// <summary>Der Dateiname, unter dem der Bestand auf der Platte steht.</summary>
    public const string Dateiname = "EA_tab.mdb";

    /// <summary>Programmname der Vorgängeranwendung, auf den eine Verknüpfung zeigen muss.</summary>
    private const string Programmname = "EA_Manager.exe";

    /// <summary>Herstellerordner, unter dem die Vorgängeranwendung eingerichtet wird.</summary>
    private const string Herstellerordner = "SelveRen";

    /// <summary>
    /// Der Bestand im ersten Ordner, in dem die Datei liegt, sofern einer gefunden wird. Ohne Angabe
    /// wird in den Ordnern aus <see cref="Ordner"/> gesucht.
    /// </summary>
    public static Altfund? Suchen(IEnumerable<string>? ordner = null)
    {
        // The first folder that contains the file wins, so the order from Ordner decides between
        // several copies.
        foreach (string ort in ordner ?? Ordner())
        {
            try
            {
                var akte = new FileInfo(Path.Combine(ort, Dateiname));
                if (akte.Exists)
                    return new Altfund(akte.FullName, akte.LastWriteTime, akte.Length);
            }
            catch
            {
                // Ein Ordner, dessen Inhalt sich nicht ansehen lässt, wird übergangen.
            }
        }

        return null;
    }

    /// <summary>
    /// Die Ordner in der Reihenfolge, in der gesucht wird - erst die festen Orte, dann die aus
    /// Verknüpfungen, ohne doppelte Nennungen.
    /// </summary>
    public static IEnumerable<string> Ordner()
    {
        // Case-insensitive because Windows paths ignore case; the same folder from a fixed
        // location and from a shortcut is returned only once.
        var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Lazy: shortcuts are only searched when no fixed location has produced a hit, because
        // Suchen stops at the first match.
        foreach (string ort in FesteOrte().Concat(AusVerknuepfungen()))
            if (gesehen.Add(ort))
                yield return ort;
    }

    /// <summary>
    /// Die festen Orte: unter der Wurzel des Systemlaufwerks und unter den beiden Programmordnern je der
    /// Anwendungsordner in beiden Schreibweisen.
    /// </summary>
    private static IEnumerable<string> FesteOrte()
    {
        foreach (string? wurzel in new[]
        {
            Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        })
            if (!string.IsNullOrEmpty(wurzel))
            {
                // Both spellings are tried because the folder of the predecessor application
                // appears with an underscore or a hyphen.
                yield return Path.Combine(wurzel, Herstellerordner, "EA_Manager");
                yield return Path.Combine(wurzel, Herstellerordner, "EA-Manager");
            }
    }

    /// <summary>
    /// Die Ordner, auf die Verknüpfungen zur Vorgängeranwendung zeigen - gesucht im Startmenü und auf dem
    /// Desktop, jeweils für den Benutzer und für alle Benutzer.
    /// </summary>
    private static IEnumerable<string> AusVerknuepfungen()
    {
        foreach (Environment.SpecialFolder sonderort in new[]
        {
            Environment.SpecialFolder.Programs,
            Environment.SpecialFolder.CommonPrograms,
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.CommonDesktopDirectory,
        })
        {
            string wurzel = Environment.GetFolderPath(sonderort);
            // GetFolderPath returns an empty string when a special folder does not exist on this
            // system.
            if (wurzel.Length == 0) continue;

            string[] verknuepfungen;
            try
            {
                // An unreadable subfolder aborts the whole recursive search of that root; the
                // catch then skips only this special folder.
                verknuepfungen = Directory.GetFiles(wurzel, "*.lnk", SearchOption.AllDirectories);
            }
            catch
            {
                continue;
            }

            foreach (string lnk in verknuepfungen)
            {
                string? ziel = Verknuepfung.Ziel(lnk);
                // Only shortcuts to the predecessor's program count; its data file is expected in
                // the same folder as the program.
                if (ziel is null || !Path.GetFileName(ziel).Equals(Programmname, StringComparison.OrdinalIgnoreCase))
                    continue;

                string? ordner = Path.GetDirectoryName(ziel);
                if (ordner is { Length: > 0 }) yield return ordner;
            }
        }
    }
}
