using EAManager.Core.Repositories;
using SelveRen.Lizenz.Contract;

namespace EAManager.Lizenz;

/// <summary>
/// Merkt sich, bis zu welcher Version die Neuerungen gesehen sind, und sagt, welche noch zu zeigen sind.
/// </summary>
public sealed class Neuerungshinweis(GrundlagenRepository grundlagen)
{
    private const string Schluessel = "Neuerungen.Gesehen";

    /// <summary>Die Abschnitte bis zur installierten Version, die noch nicht gesehen sind.</summary>
    public IReadOnlyList<Versionsabschnitt> Faellige(Neuerungsliste liste, Version installiert)
    {
        var gesehen = Versionsnummer.Lesen(grundlagen.Lies(Schluessel));
        return liste.Abschnitte
            .Where(a => a.Nummer is { } nummer && nummer <= installiert && (gesehen is null || nummer > gesehen))
            .ToList();
    }

    /// <summary>Die Neuerungen bis zu dieser Version gelten als gesehen.</summary>
    public void Abhaken(Version version) => grundlagen.Schreibe(Schluessel, version.ToString());
}
