using System.Globalization;

namespace EAManager.Core.Modell;

/// <summary>
/// Ein Buchungskreis mit Name und Kurzbezeichnung.
/// </summary>
public sealed record Buchungskreis
{
    /// <summary>Die Sortierung "A bis Z" nach oesterreichischem Deutsch, ohne
    ///          Beachtung der Gross- und Kleinschreibung.</summary>
    private static readonly StringComparer Deutsch =
        StringComparer.Create(CultureInfo.GetCultureInfo("de-AT"), ignoreCase: true);

    /// <summary>
    /// Last sort key in Anordnen, so circles with the same name and short label still get a fixed
    /// order.
    /// </summary>
    public long Id { get; init; }

    /// <summary>
    /// Der Name des Buchungskreises.
    /// </summary>
    public string BKName { get; init; } = string.Empty;

    /// <summary>
    /// Die Kurzbezeichnung, etwa "F".
    /// </summary>
    public string BKKurz { get; init; } = string.Empty;

    /// <summary>
    /// Ob die Kurzbezeichnung zuerst angezeigt werden soll.
    /// </summary>
    public bool KuerzelZuerst { get; init; }

    /// <summary>
    /// Die Darstellung des Buchungskreises - etwa "Camping (F)" oder "F – Camping",
    /// ohne Kurzbezeichnung nur der Name.
    /// </summary>
    public string Anzeige
    {
        get
        {
            // Both parts are trimmed, so a short label of only spaces counts as missing and the
            // name is shown alone.
            var name = BKName.Trim();
            var kurz = BKKurz.Trim();
            if (kurz.Length == 0) return name;
            // Example: name "Camping", short label "F" gives "F – Camping" when the label comes
            // first, otherwise "Camping (F)".
            return KuerzelZuerst ? $"{kurz} – {name}" : $"{name} ({kurz})";
        }
    }

    /// <summary>
    /// Sortiert die Kreise und setzt bei jedem die gewuenschte Anzeigeform.
    /// </summary>
    /// <remarks>
    /// Mit Kurzbezeichnung zuerst stehen Kreise ohne Kurzbezeichnung am Ende, sortiert
    /// wird dann nach Kurzbezeichnung und Name; sonst nach Name und Kurzbezeichnung.
    /// Zuletzt entscheidet die Id.
    /// </remarks>
    public static IReadOnlyList<Buchungskreis> Anordnen(
        IEnumerable<Buchungskreis> kreise, bool kuerzelZuerst) =>
        (kuerzelZuerst
            ? kreise
                .OrderBy(k => string.IsNullOrWhiteSpace(k.BKKurz))
                .ThenBy(k => k.BKKurz.Trim(), Deutsch)
                .ThenBy(k => k.BKName.Trim(), Deutsch)
            : kreise
                .OrderBy(k => k.BKName.Trim(), Deutsch)
                .ThenBy(k => k.BKKurz.Trim(), Deutsch))
            .ThenBy(k => k.Id)
            .Select(k => k with { KuerzelZuerst = kuerzelZuerst })
            .ToList();
}
