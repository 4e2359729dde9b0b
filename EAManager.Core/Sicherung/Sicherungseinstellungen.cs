using EAManager.Core.Repositories;

namespace EAManager.Core.Sicherung;

/// <summary>
/// Die Angaben zu den Datensicherungen, abgelegt in den <c>Grundlagen</c>.
/// </summary>
public sealed class Sicherungseinstellungen(GrundlagenRepository grundlagen)
{
    private const string ZielSchluessel    = "Sicherung.Ziel";
    private const string ZuletztSchluessel = "Sicherung.Zuletzt";
    private const string FragenSchluessel  = "Sicherung.BeimBeendenFragen";
    private const string GefragtSchluessel = "Sicherung.ZuletztGefragt";

    /// <summary>Sortierbarer Zeitstempel.</summary>
    private const string Zeitform = "yyyy-MM-dd HH:mm:ss";
    private const string Tagform  = "yyyy-MM-dd";

    /// <summary>Der Zielordner - leer, solange noch keiner gewählt ist (<see cref="Sicherungsziel.Vorschlag"/>).</summary>
    public string Ziel
    {
        get => grundlagen.Lies(ZielSchluessel, string.Empty);
        // An empty string is stored as null, so the getter falls back to its empty default.
        set => grundlagen.Schreibe(ZielSchluessel, value.Length == 0 ? null : value);
    }

    /// <summary>Wann die letzte Sicherung wirklich angelegt wurde - nicht wann die Anwendung zuletzt lief.</summary>
    public DateTime? Zuletzt
    {
        // A missing or malformed value reads as null rather than throwing.
        get => Zeit(grundlagen.Lies(ZuletztSchluessel), Zeitform);
        set => grundlagen.Schreibe(ZuletztSchluessel,
            value?.ToString(Zeitform, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Ob beim Beenden gefragt wird, ob noch eine Datensicherung angelegt werden soll.</summary>
    public bool BeimBeendenFragen
    {
        // Fehlt der Schlüssel, wird gefragt.
        get => grundlagen.Lies(FragenSchluessel, "1") != "0";
        // Only "0" turns asking off; any other stored value, or none, means ask.
        set => grundlagen.Schreibe(FragenSchluessel, value ? "1" : "0");
    }

    /// <summary>Der Tag, an dem zuletzt gefragt wurde.</summary>
    public DateOnly? ZuletztGefragt
    {
        // Routed through the DateTime parser with the day-only form, then reduced to a date.
        get => Zeit(grundlagen.Lies(GefragtSchluessel), Tagform) is DateTime wert ? DateOnly.FromDateTime(wert) : null;
        set => grundlagen.Schreibe(GefragtSchluessel, value?.ToString(Tagform, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Liest einen Zeitpunkt in der festen Form <paramref name="form"/>; passt der Wert nicht oder fehlt er: <c>null</c>.
    /// </summary>
    private static DateTime? Zeit(string? wert, string form)
        => wert is not null
           && DateTime.TryParseExact(wert, form, System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.None, out DateTime stand)
           ? stand
           : null;
}
