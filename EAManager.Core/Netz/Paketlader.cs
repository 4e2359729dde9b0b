namespace EAManager.Core.Netz;

using System.Security.Cryptography;

/// <summary>
/// Lädt Pakete herunter und prüft sie gegen ihre angekündigte SHA-256-Prüfsumme.
/// </summary>
public static class Paketlader
{
    /// <summary>
    /// Lädt eine Datei nach <paramref name="ziel"/> und verwirft sie, wenn ihre
    /// Prüfsumme nicht der angekündigten entspricht.
    /// </summary>
    /// <param name="http">Der Client für den Abruf.</param>
    /// <param name="url">Die Adresse der Datei.</param>
    /// <param name="sha256">Die angekündigte Prüfsumme als Hex-Text.</param>
    /// <param name="ziel">Der Pfad, unter dem die Datei abgelegt wird.</param>
    /// <param name="was">Lesbare Bezeichnung des Pakets für die Fehlermeldung.</param>
    public static async Task<string> LadenAsync(
        HttpClient http, string url, string sha256, string ziel, string was,
        IProgress<(long, long?)>? fortschritt = null, CancellationToken abbruch = default)
    {
        // GetDirectoryName returns null only for a root path, which the null-forgiving operator
        // does not guard, so ziel must name a file inside a folder.
        Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);

        using HttpResponseMessage antwort = await http
            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, abbruch)
            .ConfigureAwait(false);
        antwort.EnsureSuccessStatusCode();

        // This stays null when the server sends no Content-Length; progress reports then carry no
        // total.
        long? gesamt = antwort.Content.Headers.ContentLength;

        using IncrementalHash pruefsumme = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        // The response is streamed rather than buffered whole, so the bytes are hashed as they are
        // written and the package never sits fully in memory.
        await using (Stream quelle = await antwort.Content.ReadAsStreamAsync(abbruch).ConfigureAwait(false))
        await using (FileStream datei = new(
            ziel, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
        {
            byte[] puffer = new byte[81920];
            long gelesen = 0;
            int stueck;
            while ((stueck = await quelle.ReadAsync(puffer, abbruch).ConfigureAwait(false)) > 0)
            {
                await datei.WriteAsync(puffer.AsMemory(0, stueck), abbruch).ConfigureAwait(false);
                // The hash covers exactly the bytes written to disk, so a match proves that the
                // stored file is the announced one.
                pruefsumme.AppendData(puffer, 0, stueck);
                gelesen += stueck;
                fortschritt?.Report((gelesen, gesamt));
            }
        }

        string gefunden = Convert.ToHexString(pruefsumme.GetHashAndReset());
        // Convert.ToHexString yields uppercase text, so the case-insensitive comparison also
        // accepts lowercase announcements; Trim drops stray whitespace around the announced value.
        if (!string.Equals(gefunden, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // Until this point the file already lies at ziel, so a mismatch has to remove it
            // before throwing.
            Loeschen(ziel);
            throw new Paketfehler(
                $"{was} stimmt nicht mit dem überein, was angekündigt wurde. Es wurde verworfen und nicht verwendet.");
        }

        return ziel;
    }

    public static void Loeschen(string pfad)
    {
        // A failed delete is swallowed so that the Paketfehler thrown after it, not an IO error,
        // reaches the caller.
        try { File.Delete(pfad); } catch { /* war nur eine Hilfsdatei */ }
    }
}

public sealed class Paketfehler(string meldung) : Exception(meldung);
