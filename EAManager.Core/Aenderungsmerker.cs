namespace EAManager.Core;

/// <summary>
/// Hält fest, ob seit dem Laden oder Leeren des Journals eine Buchung
/// dazugekommen ist.
/// </summary>
public interface IAenderungsmerker
{
    /// <summary>Ob seit dem letzten Zurücksetzen gebucht worden ist.</summary>
    bool Geaendert { get; }

    /// <summary>Hält ein Geschehnis als festgestellt fest.</summary>
    void Vermerken();

    /// <summary>Stellt das Anfangsgeschehnis wieder her.</summary>
    void Zuruecksetzen();
}

/// <summary>
/// Die schlichteste Fassung.
/// </summary>
public sealed class Aenderungsmerker : IAenderungsmerker
{
    /// <inheritdoc/>
    public bool Geaendert { get; private set; }

    /// <inheritdoc/>
    public void Vermerken() => Geaendert = true;

    /// <inheritdoc/>
    public void Zuruecksetzen() => Geaendert = false;
}
