namespace EAManager.Core.Sicherung;

/// <summary>
/// Ordner für die Datensicherungen - vorzugsweise in der Wolke.
/// </summary>
public static class Sicherungsziel
{
    /// <summary>
    /// Die Wolke wird erkannt, wie sie sich als Ordner anbietet: OneDrive über seine Umgebungsvariablen,
    /// Dropbox an seinem festen Platz im Benutzerordner.
    /// </summary>
    public static string? Wolkenordner()
    {
        // Der erste vorhandene gewinnt.
        foreach (string variable in new[] { "OneDriveCommercial", "OneDriveConsumer", "OneDrive" })
        {
            // Each variable is checked against an existing folder, because a set but stale
            // variable would otherwise win.
            string? wert = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrEmpty(wert) && Directory.Exists(wert)) return wert;
        }
        // Dropbox is only tried at its default place in the user profile; a moved Dropbox folder
        // is not found.
        string dropbox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Dropbox");
        return Directory.Exists(dropbox) ? dropbox : null;
    }

    /// <summary>
    /// Der vorgeschlagene Sicherungsordner: in der Wolke, wenn es eine gibt, sonst in den eigenen Dokumenten.
    /// </summary>
    public static string Vorschlag()
        => Path.Combine(Wolkenordner() ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Ordnername);

    /// <summary>Name des Sicherungsordners.</summary>
    public const string Ordnername = "EA-Manager-Sicherungen";
    
    /// <summary>Ob der Ordner in der Wolke liegt; Groß- und Kleinschreibung der Pfade zählt nicht.</summary>
    public static bool InDerWolke(string ordner)
    {
        string? wolke = Wolkenordner();
        // Without a detected cloud folder, or with an empty path, the answer is always false.
        if (wolke is null || ordner.Length == 0) return false;
        string ziel    = Path.GetFullPath(ordner);
        // Trimming the separator and adding it back below stops "C:\OneDrive2" from counting as
        // inside "C:\OneDrive".
        string wolkenpfad = Path.GetFullPath(wolke).TrimEnd(Path.DirectorySeparatorChar);
        return ziel.Equals(wolkenpfad, StringComparison.OrdinalIgnoreCase)
               || ziel.StartsWith(wolkenpfad + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
