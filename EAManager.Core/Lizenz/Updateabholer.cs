using EAManager.Core.Netz;
using SelveRen.Lizenz.Contract;

namespace EAManager.Lizenz;

/// <summary>
/// Lädt den Installer eines angebotenen Updates in einen eigenen Ordner unter Temp und prüft ihn
/// gegen seine SHA-256-Prüfsumme.
/// </summary>
public sealed class Updateabholer(HttpClient http)
{
    /// <summary>Der Ordner, in den die Installer geladen werden.</summary>
    public static string Ablage => Path.Combine(Path.GetTempPath(), "EAManager-Update");

    /// <summary>Lädt den Installer und liefert seinen Pfad.</summary>
    public Task<string> HolenAsync(
        Updateangebot angebot,
        IProgress<(long Bytes, long? Gesamt)>? fortschritt = null,
        CancellationToken abbruch = default) =>
        Paketlader.LadenAsync(http, angebot.Adresse, angebot.Sha256,
            Path.Combine(Ablage, $"EA-Manager-Setup-{angebot.Version}.exe"), "Das Update", fortschritt, abbruch);

    /// <summary>Räumt weg, was ein früherer Lauf geladen hat.</summary>
    public static void Aufraeumen()
    {
        try
        {
            if (Directory.Exists(Ablage))
                Directory.Delete(Ablage, recursive: true);
        }
        catch (Exception)
        {
            // Ein noch laufender Installer hält seine Datei; sie geht beim nächsten Mal.
        }
    }
}
