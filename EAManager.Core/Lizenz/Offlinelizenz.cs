using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelveRen.Lizenz.Contract;

namespace EAManager.Lizenz;

/// <summary>Was das Einlesen einer Lizenzdatei ergeben hat.</summary>
public sealed record Lizenzdateiergebnis(bool Gelungen, string Meldung);

/// <summary>
/// Die Lizenz ohne Verbindung zum Server: eine Anforderung geht an SelveRen, zurück kommt eine von
/// SelveRen unterschriebene Lizenzdatei für diese Kennung.
/// </summary>
public sealed class Offlinelizenz(Grundlagenablage ablage)
{
    /// <summary>Eine Lizenzdatei: die Auskunft als JSON-Text und die Unterschrift darüber (Base64).</summary>
    private sealed record Lizenzdatei(string? Auskunft, string? Signatur);

    /// <summary>Der Text der Anforderung, den der Anwender an SelveRen schickt.</summary>
    public string Anforderung() =>
        "EA-Manager – Lizenzanforderung\r\n"
        + $"Kennung: {ablage.Kennung:D}\r\n"
        + $"Rechner: {Environment.MachineName}\r\n"
        + $"Version: {Versionsnummer.Anzeige(Versionsnummer.Installiert())}\r\n"
        + $"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm}\r\n";

    /// <summary>Übernimmt eine Lizenzdatei, wenn sie für diese Kennung gilt und von SelveRen unterschrieben ist.</summary>
    public Lizenzdateiergebnis Einlesen(string text)
    {
        Lizenzdatei? datei;
        Lizenzauskunft? auskunft;
        try
        {
            datei = JsonSerializer.Deserialize<Lizenzdatei>(text);
            auskunft = datei?.Auskunft is { } inhalt ? JsonSerializer.Deserialize<Lizenzauskunft>(inhalt, Lizenzeinstellungen.Json) : null;
        }
        catch (JsonException)
        {
            datei = null;
            auskunft = null;
        }
        if (datei is null || auskunft is null)
            return new(false, "Die Datei ist keine Lizenzdatei des EA-Managers.");

        if (auskunft.Kennung != ablage.Kennung)
            return new(false, $"Die Lizenzdatei gilt für eine andere Installation ({auskunft.Kennung:D}). "
                              + $"Diese Installation hat die Kennung {ablage.Kennung:D}.");

        if (string.IsNullOrWhiteSpace(datei.Signatur))
            return new(false, "Die Lizenzdatei ist nicht von SelveRen unterschrieben und wurde nicht übernommen.");

        using var schluessel = Herstellerschluessel();
        if (schluessel is null)
            return new(false, "Diese Fassung des EA-Managers kann Lizenzdateien nicht prüfen: der Prüfschlüssel von "
                              + "SelveRen liegt ihr nicht bei. Die Lizenzdatei wurde nicht übernommen.");

        bool echt;
        try
        {
            echt = schluessel.VerifyData(Encoding.UTF8.GetBytes(datei.Auskunft!), Convert.FromBase64String(datei.Signatur),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (FormatException)
        {
            echt = false;
        }
        if (!echt)
            return new(false, "Die Unterschrift der Lizenzdatei stimmt nicht. Die Lizenzdatei wurde nicht übernommen.");

        ablage.Auskunft = datei.Auskunft;
        return new(true, "Die Lizenz wurde übernommen. Sie gilt ab dem nächsten Start des EA-Managers.");
    }

    /// <summary>Der öffentliche Schlüssel von SelveRen, sofern er als Ressource beiliegt; sonst <c>null</c>.</summary>
    private static RSA? Herstellerschluessel()
    {
        var assembly = typeof(Offlinelizenz).Assembly;
        var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("Lizenzschluessel.pem", StringComparison.Ordinal));
        if (name is null)
            return null;
        using var leser = new StreamReader(assembly.GetManifestResourceStream(name)!);
        var rsa = RSA.Create();
        rsa.ImportFromPem(leser.ReadToEnd());
        return rsa;
    }
}
