using EAManager.Core.Repositories;

namespace EAManager.Lizenz;

/// <summary>
/// Hält in T_Grundlagen die Kennung dieser Installation und die letzte Auskunft des Lizenzservers.
/// </summary>
public sealed class Grundlagenablage(GrundlagenRepository grundlagen)
{
    private const string KennungSchluessel = "Lizenz.Kennung";
    private const string AuskunftSchluessel = "Lizenz.Auskunft";

    /// <summary>Die Kennung der Installation; beim ersten Lesen wird sie vergeben und bleibt dann.</summary>
    public Guid Kennung
    {
        get
        {
            if (Guid.TryParse(grundlagen.Lies(KennungSchluessel), out var kennung))
                return kennung;
            kennung = Guid.NewGuid();
            grundlagen.Schreibe(KennungSchluessel, kennung.ToString("D"));
            return kennung;
        }
    }

    /// <summary>Die zuletzt erhaltene Auskunft als JSON, oder <c>null</c>.</summary>
    public string? Auskunft
    {
        get => grundlagen.Lies(AuskunftSchluessel);
        set => grundlagen.Schreibe(AuskunftSchluessel, value);
    }
}
