using System.Text.Json;

namespace EAManager.Lizenz;

/// <summary>
/// Wo der Lizenzserver steht, wie mit ihm gesprochen und wie lange auf ihn gewartet wird.
/// </summary>
public static class Lizenzeinstellungen
{
    /// <summary>Die Umgebungsvariable, die den Lizenzserver anderswohin zeigen lässt, etwa auf diesen Rechner.</summary>
    public const string Umgebungsvariable = "EAMANAGER_LIZENZSERVER";

    /// <summary>
    /// Wie Anfrage und Auskunft als JSON stehen, auch die gemerkte und die einer Lizenzdatei: nach Art des
    /// Webs (camelCase, Namen ohne Rücksicht auf Groß- und Kleinschreibung gelesen).
    /// </summary>
    public static JsonSerializerOptions Json => JsonSerializerOptions.Web;

    /// <summary>Wie lange die Prüfung beim Start höchstens dauert.</summary>
    public static TimeSpan ZeitlimitAnmeldung { get; } = TimeSpan.FromSeconds(10);

    /// <summary>Wie lange ein Update-Download höchstens dauert.</summary>
    public static TimeSpan ZeitlimitDownload { get; } = TimeSpan.FromMinutes(30);

    /// <summary>Wo eine Lizenz beantragt wird.</summary>
    public const string Registrierungsadresse = "https://www.selveren.at/ea-manager/lizenz";

    /// <summary>Die Adresse des Lizenzservers, mit Schrägstrich am Ende.</summary>
    public static Uri Serveradresse
    {
        get
        {
            var adresse = Environment.GetEnvironmentVariable(Umgebungsvariable);
            adresse = string.IsNullOrWhiteSpace(adresse) ? "https://lizenz.selveren.at/ea-manager/" : adresse.Trim();
            return new Uri(adresse.EndsWith('/') ? adresse : adresse + "/");
        }
    }
}
