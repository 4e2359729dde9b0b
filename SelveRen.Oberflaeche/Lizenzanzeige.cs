using SelveRen.Lizenz.Contract;

namespace SelveRen.Oberflaeche;

/// <summary>
/// Der Lizenzstand, wie ihn das Infofenster zeigt.
/// </summary>
/// <remarks>
/// Die Anwendung übersetzt die <see cref="Lizenzauskunft"/> des Lizenzservers mit
/// <see cref="Aus"/> in diese Form; das Fenster selbst kennt den Lizenzserver nicht.
/// </remarks>
public sealed class Lizenzanzeige
{
    /// <summary>
    /// Der Zustand, wie ihn der Lizenzserver meldet, etwa „Test“, „Lizenziert“ oder
    /// „Abgelaufen“.
    /// </summary>
    public string Zustand { get; init; } = "Abgelaufen";

    /// <summary>
    /// Empty means no number; HatLizenznummer and the visibility of that row depend on it.
    /// </summary>
    public string Lizenznummer { get; init; } = "";

    /// <summary>
    /// Die Lizenzart; sie sagt, ob es sich um eine Demo-Lizenz handelt.
    /// </summary>
    public string Lizenzart { get; init; } = "";

    /// <summary>Das Ende der Gültigkeit; ohne Datum gilt die Lizenz unbefristet.</summary>
    public DateTime? GueltigBis { get; init; }

    /// <summary>
    /// Die Kennung aus der Auskunft; ist sie leer, zeigt das Infofenster „unbekannt“.
    /// </summary>
    public Guid Kennung { get; init; }

    /// <summary>
    /// Die Adresse, die der Registrierungsknopf öffnet; leer blendet ihn aus.
    /// </summary>
    public string Registrierungsadresse { get; init; } = "";

    /// <summary>
    /// Only decides whether Lizenztext shows the cached-data notice.
    /// </summary>
    public bool AusZwischenspeicher { get; init; }

    /// <summary>
    /// Ob der Registrierungsknopf erscheint: eine Adresse liegt vor, und es läuft
    /// eine Demo, eine Demo-Lizenz oder die Lizenz ist abgelaufen.
    /// </summary>
    public bool RegistrierungAnbieten => Registrierungsadresse.Length > 0
        && (Zustand is "Test" or "Abgelaufen" || (Zustand == "Lizenziert" && SelveRen.Lizenz.Contract.Lizenzart.IstDemo(Lizenzart)));

    /// <summary>
    /// Einzeiler uses this to leave the number out of the one-line summary.
    /// </summary>
    public bool HatLizenznummer => Lizenznummer.Length > 0;

    /// <summary>
    /// A licensed state with a demo license type counts as a demo, the same as "Test"; every other
    /// state never does.
    /// </summary>
    public bool IstDemo => Zustand == "Test" || (Zustand == "Lizenziert" && SelveRen.Lizenz.Contract.Lizenzart.IstDemo(Lizenzart));

    /// <summary>
    /// Die verbleibenden Tage bis <see cref="GueltigBis"/>; <c>null</c>, wenn
    /// der Zustand kein Zeitfenster kennt oder das Datum fehlt.
    /// </summary>
    public int? Resttage(DateTime? heute = null) => GueltigBis is { } bis
        && Zustand is "Test" or "Lizenziert"
            ? Math.Max(0, (bis.Date - (heute?.Date ?? DateTime.Today)).Days)
            : null;

    /// <summary>
    /// Empty defaults keep the registration button hidden and leave out the cached-data notice.
    /// </summary>
    public static Lizenzanzeige Aus(
        Lizenzauskunft auskunft,
        string registrierungsadresse = "",
        bool ausZwischenspeicher = false) => new()
        {
            Zustand = auskunft.Zustand,
            Lizenznummer = auskunft.Lizenznummer,
            Lizenzart = auskunft.Lizenzart,
            GueltigBis = auskunft.LizenzBis,
            Kennung = auskunft.Kennung,
            AusZwischenspeicher = ausZwischenspeicher,
            Registrierungsadresse = registrierungsadresse
        };
}
