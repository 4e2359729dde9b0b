/*
 * Saves a tenant package as indented JSON inside an envelope that records the format, schema
 * level, creation time and application. The same options are used for writing and reading, and
 * null properties are left out. Lesen turns a parse error, a missing tenant or a newer format into
 * an InvalidOperationException with a readable message. Dateiname proposes a file name.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EAManager.Core.Austausch;

public static class Paketdatei
{
    /// <summary>
    /// Lesen rejects files whose format is higher than this value; equal or lower values pass.
    /// </summary>
    public const int Format = 1;
    public const string Dateiendung = ".eamandant.json";

    private static readonly JsonSerializerOptions Einstellungen = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping // Umlaute bleiben lesbar, nicht \u00fc
    };

    public static void Schreiben(string pfad, Mandantenpaket paket, string anwendung)
    {
        var umschlag = new Paketumschlag
        {
            Schemastand = Datenbank.Datenbank.Schemastand,
            Erzeugt = DateTime.Now,
            Anwendung = anwendung,
            Mandant = paket
        };
        // UTF8Encoding(false) writes no byte-order mark. Erzeugt is stored in local time.
        File.WriteAllText(pfad, JsonSerializer.Serialize(umschlag, Einstellungen), new System.Text.UTF8Encoding(false));
    }

    public static Mandantenpaket Lesen(string pfad)
    {
        Paketumschlag? umschlag;
        try { umschlag = JsonSerializer.Deserialize<Paketumschlag>(File.ReadAllText(pfad), Einstellungen); }
        catch (JsonException fehler)
        { // sonst käme ein Deserialisierungsstapel statt eines sagbaren Grundes
            throw new InvalidOperationException(
                "Die Datei lässt sich nicht lesen - sie ist beschädigt oder keine " +
                "EA-Manager-Exportdatei.\n\n" + fehler.Message, fehler);
        }
        // A file containing the JSON literal null gives a null envelope. A tenant with an empty
        // name counts as no tenant.
        if (umschlag is null || umschlag.Mandant.Bezeichnung.Length == 0)
            throw new InvalidOperationException(
                "In der Datei steht kein Mandant. Sie ist entweder leer oder keine " +
                "EA-Manager-Exportdatei.");
        // For example, a file with Format 2 fails here while this constant is 1.
        if (umschlag.Format > Format)
            throw new InvalidOperationException(
                $"Die Datei hat Format {umschlag.Format}, diese Version kennt nur {Format}. " +
                "Bitte den EA-Manager aktualisieren.");
        return umschlag.Mandant;
    }

    // Der vorgeschlagene Dateiname - was im Dateinamen nichts verloren hat, wird zu '-'.
    public static string Dateiname(string bezeichnung)
    {
        // Trimming happens after replacement, so a name of only spaces falls back to "Mandant".
        // "Müller/Sohn" becomes "Müller-Sohn.eamandant.json".
        var sauber = new string(bezeichnung.Select(z => Path.GetInvalidFileNameChars().Contains(z) ? '-' : z).ToArray()).Trim();
        return (sauber.Length == 0 ? "Mandant" : sauber) + Dateiendung;
    }
}

public sealed record Einlesebericht(
    Guid Mandant,
    string Bezeichnung,
    int Buchungen,
    int Buchungskreise,
    int Jahre,
    bool Ersetzt,
    IReadOnlyList<string> Hinweise);
