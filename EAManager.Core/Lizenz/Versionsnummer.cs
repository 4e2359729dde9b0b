using System.Reflection;

namespace EAManager.Lizenz;

/// <summary>
/// Versionsnummern mit immer vier Teilen, damit sie sich vergleichen lassen: 1.2 gilt als 1.2.0.0.
/// </summary>
public static class Versionsnummer
{
    /// <summary>Die Version des laufenden Programms.</summary>
    public static Version Installiert() =>
        Vollstaendig((Assembly.GetEntryAssembly() ?? typeof(Versionsnummer).Assembly).GetName().Version ?? new Version(0, 0));

    /// <summary>Die Version aus einem Text wie „1.2.3“, oder <c>null</c>, wenn er keine ist.</summary>
    public static Version? Lesen(string? text) =>
        Version.TryParse(text?.Trim(), out var version) ? Vollstaendig(version) : null;

    /// <summary>Für die Anzeige: drei Teile, der vierte nur, wenn er nicht 0 ist.</summary>
    public static string Anzeige(Version version)
    {
        var voll = Vollstaendig(version);
        return voll.ToString(voll.Revision > 0 ? 4 : 3);
    }

    private static Version Vollstaendig(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
