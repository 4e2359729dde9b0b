using System.Net.Http.Json;
using System.Text.Json;
using SelveRen.Lizenz.Contract;

namespace EAManager.Lizenz;

/// <summary>
/// Fragt den Lizenzserver nach dem Stand dieser Installation. Ist er nicht zu erreichen, gilt die
/// zuletzt erhaltene Auskunft; fehlt auch die, wird nur gelesen.
/// </summary>
public sealed class Lizenzdienst(Grundlagenablage ablage, HttpClient http)
{
    /// <summary>Was dem Server gesagt wird: wer fragt, auf welchem Rechner, mit welcher Version.</summary>
    private sealed record Anfrage(Guid Kennung, string Rechner, string Version);

    public Task<Lizenzlage> PruefenAsync(CancellationToken abbruch = default) => AnfragenAsync("pruefen", abbruch);

    /// <summary>Bestätigt, dass die Lizenz auf diesen Rechner umzieht, und liefert die neue Lage.</summary>
    public Task<Lizenzlage> UmzugBestaetigenAsync(CancellationToken abbruch = default) => AnfragenAsync("umzug", abbruch);

    private async Task<Lizenzlage> AnfragenAsync(string vorgang, CancellationToken abbruch)
    {
        var kennung = ablage.Kennung;
        try
        {
            using var antwort = await http.PostAsJsonAsync(
                new Uri(Lizenzeinstellungen.Serveradresse, vorgang),
                new Anfrage(kennung, Environment.MachineName, Versionsnummer.Anzeige(Versionsnummer.Installiert())),
                Lizenzeinstellungen.Json, abbruch).ConfigureAwait(false);
            antwort.EnsureSuccessStatusCode();
            var text = await antwort.Content.ReadAsStringAsync(abbruch).ConfigureAwait(false);
            var auskunft = JsonSerializer.Deserialize<Lizenzauskunft>(text, Lizenzeinstellungen.Json)
                ?? throw new JsonException("Die Antwort des Lizenzservers ist leer.");
            ablage.Auskunft = text;
            return new Lizenzlage(auskunft);
        }
        catch (Exception fehler) when (fehler is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Gemerkt() is { } auskunft
                ? new Lizenzlage(auskunft, ausZwischenspeicher: true)
                : Lizenzlage.Unerreichbar(kennung, fehler.Message);
        }
    }

    private Lizenzauskunft? Gemerkt()
    {
        try
        {
            return ablage.Auskunft is { } text ? JsonSerializer.Deserialize<Lizenzauskunft>(text, Lizenzeinstellungen.Json) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
