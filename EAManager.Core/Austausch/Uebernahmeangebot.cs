using EAManager.Core.Repositories;

namespace EAManager.Core.Austausch;

/// <summary>
/// Die Frage, die sich die Oberflächen teilen: bietet sich jetzt eine Übernahme
/// an?
///
/// <para>
/// Der Suchlauf selbst heißt <see cref="Altbestand.Suchen"/>; hier geschieht
/// nur das Anbieten und das Abhaken.
/// </para>
/// </summary>
public sealed class Uebernahmeangebot
{
    /// <summary>
    /// Holds the tenants; any one of them suppresses the offer.
    /// </summary>
    private readonly StammRepository stamm;
    private readonly GrundlagenRepository grundlagen;

    /// <summary>
    /// Hält fest, dass das Angebot bereits gestellt wurde.
    /// </summary>
    private const string Schluessel = "Uebernahme.Gefragt";

    /// <param name="stamm">Liefert die vorhandenen Mandanten.</param>
    /// <param name="grundlagen">Merkt sich, ob das Angebot schon gestellt wurde.</param>
    public Uebernahmeangebot(StammRepository stamm, GrundlagenRepository grundlagen)
    {
        // Both repositories are required; Faellig and Abhaken use them directly.
        this.stamm = stamm;
        this.grundlagen = grundlagen;
    }

    /// <summary>
    /// Ob das Angebot jetzt vorgelegt wird: die Antwort lautet nie, sobald in
    /// der Datenbank ein Mandant steckt. Ein Vorgang bekommt den Vorschlag
    /// genau einmal angetragen, nicht jeden Abend neu.
    /// </summary>
    public bool Faellig() =>
        grundlagen.Lies(Schluessel) is null && stamm.AlleMandanten().Count == 0;

    /// <summary>
    /// Hält nach einem übernehmbaren Altbestand Ausschau.
    /// </summary>
    public Altfund? Suchen() => Altbestand.Suchen();

    /// <summary>
    /// Hält fest, dass der Vorschlag angetragen wurde.
    /// </summary>
    public void Abhaken() => grundlagen.Schreibe(Schluessel, "1");
}
