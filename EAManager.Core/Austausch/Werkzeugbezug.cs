using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EAManager.Core.Netz;

namespace EAManager.Core.Austausch;

/// <summary>
/// Was der Übernahmevorgang über das nachzuladende Werkzeug weiß.
/// </summary>
/// <param name="Version">Die Fassung des Werkzeugs.</param>
/// <param name="Sha256">Die Prüfsumme des Werkzeugpakets.</param>
/// <param name="Url">Woher das Werkzeugpaket geladen wird.</param>
/// <param name="Groesse">Die Größe des Pakets in Byte, 0 wenn unbekannt.</param>
public sealed record Werkzeugangabe(string Version, string Sha256, string Url, long Groesse)
{
    /// <summary>
    /// Die Größe als Text für die Anzeige -- ungefähr richtig reicht.
    /// </summary>
    public string Menge =>
        Groesse <= 0
            ? ""
            // Ganze Megabyte, mindestens eines.
            : $"{Math.Max(1, (long)Math.Round(Groesse / 1_048_576d))} MB";
}

public static partial class Werkzeugbezug
{
    /// <summary>
    /// Der Beipackzettel neben der Anwendung, der das Werkzeug beschreibt.
    /// </summary>
    public const string Beipackzettel = "Uebernahme.json";

    /// <summary>
    /// Die Ablage des Werkzeugs unter den lokalen Anwendungsdaten des Benutzers.
    /// </summary>
    public static string Standardablage =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelveRen", "EAManager", "Uebernahme");

    /// <summary>
    /// Was der Beipackzettel zum Bezug des Werkzeugs hergibt, oder
    /// <see langword="null"/>, wenn er fehlt, unlesbar oder unvollständig ist.
    /// </summary>
    public static Werkzeugangabe? Angabe(string? beipackzettel = null)
    {
        // Defaults to the file beside the running application.
        beipackzettel ??= Path.Combine(AppContext.BaseDirectory, Beipackzettel);
        try
        {
            if (!File.Exists(beipackzettel)) return null;
            using var dokument = JsonDocument.Parse(File.ReadAllText(beipackzettel));
            var wurzel = dokument.RootElement;
            var version = Text(wurzel, "version");
            var sha256 = Text(wurzel, "sha256");
            var url = Text(wurzel, "url");
            // Nur eine gültige Versionsform mit Prüfsumme und Adresse wird angenommen.
            if (!Versionsform().IsMatch(version) || sha256.Length == 0 || url.Length == 0)
                return null;
            return new Werkzeugangabe(
                version,
                sha256,
                url,
                wurzel.TryGetProperty("groesse", out var groesse) && groesse.TryGetInt64(out var n) ? n : 0);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Der Pfad zum schon geholten Werkzeug dieser Fassung, oder <see langword="null"/>.
    /// </summary>
    public static string? Geholt(Werkzeugangabe angabe, string? ablage = null)
    {
        var programm = Path.Combine(ablage ?? Standardablage, angabe.Version, Accessquelle.Werkzeugname);
        return File.Exists(programm) ? programm : null;
    }

    /// <summary>
    /// Holt das Werkzeug und packt es aus.
    /// </summary>
    public static async Task<string> HolenAsync(
        HttpClient http,
        Werkzeugangabe angabe,
        IProgress<(long, long?)>? fortschritt = null,
        string? ablage = null,
        CancellationToken abbruch = default)
    {
        ablage ??= Standardablage;
        var ziel = Path.Combine(ablage, angabe.Version);
        var paket = Path.Combine(ablage, "uebernahme-" + angabe.Version + ".zip");

        // Download and checksum check happen before anything is unpacked.
        await Paketlader.LadenAsync(
                http,
                angabe.Url,
                angabe.Sha256,
                paket,
                "Das Übernahmewerkzeug",
                fortschritt,
                abbruch)
            .ConfigureAwait(false);

        try
        {
            // Clears leftovers of a half-done earlier unpack, since extraction fails on existing
            // files.
            Wegraeumen(ziel);
            ZipFile.ExtractToDirectory(paket, ziel);
        }
        finally
        {
            // The zip is removed even when unpacking fails.
            Paketlader.Loeschen(paket);
        }

        // Checks the unpacked content, not just that unpacking ran; a package without the program
        // is removed again.
        if (Geholt(angabe, ablage) is not { } ausgepackt)
        {
            Wegraeumen(ziel);
            throw new Paketfehler(
                "Im geladenen Paket steckt kein EAManager.Migration.exe. "
                + "Es wurde verworfen und nicht verwendet.");
        }
        // Only after a successful unpack and check, so the old version stays if this one fails.
        AndereVersionenWegraeumen(ablage, angabe.Version);
        return ausgepackt;
    }

    private static string Text(JsonElement wurzel, string name) =>
        wurzel.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.String
            ? wert.GetString()!.Trim()
            : "";

    /// <summary>
    /// Räumt die Ordner anderer Fassungen weg.
    /// </summary>
    private static void AndereVersionenWegraeumen(string ablage, string version)
    {
        try
        {
            foreach (var ordner in Directory.EnumerateDirectories(ablage))
            {
                // Compared without case, since folder names on Windows ignore case.
                if (Path.GetFileName(ordner).Equals(
                        version,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Wegraeumen(ordner);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Löscht den Ordner samt Inhalt; Fehler dabei werden übergangen.
    /// </summary>
    private static void Wegraeumen(string ordner)
    {
        try
        {
            if (Directory.Exists(ordner)) Directory.Delete(ordner, true);
        }
        catch (Exception)
        {
        }
    }

    [GeneratedRegex(@"^\d+(\.\d+){0,3}$")]
    private static partial Regex Versionsform();
}
