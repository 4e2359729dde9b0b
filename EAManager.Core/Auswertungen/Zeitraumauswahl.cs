using System.Globalization;


namespace EAManager.Core.Auswertungen;

/// <summary>
/// Ein wählbarer Zeitabschnitt. Bezeichnung, Anfang und Ende stehen zusammen,
/// damit die Anzeige nicht noch einmal ermitteln muss, welcher Abschnitt gilt.
/// </summary>
public sealed record Zeitraumbereich(string Bezeichnung, DateOnly Von, DateOnly Bis);

/// <summary>
/// Was man für ein Wirtschaftsjahr als sinnvolle Zeitabschnitte anbieten kann. Fest:
/// die zwölf Monate, die vier Quartale, das ganze Jahr - das ist die gewünschte Auswahl, keine freie
/// Eingabe. Sie bleibt unabhängig von Benutzeroberfläche und Datenzugriff.
/// </summary>
public static class Zeitraumauswahl
{
    /// <summary>
    /// Alle einem Wirtschaftsjahr zugehörigen Abschnitte: erst die Monate, dann die Quartale, zuletzt das
    /// ganze Jahr. Damit lässt sich aus festen Abschnitten wählen, statt einen
    /// Zeitraum von Hand eingeben zu müssen.
    /// </summary>
    public static IReadOnlyList<Zeitraumbereich> Moeglichkeiten(int jahr)
    {
        // The order matters to callers that show the list as is: twelve months, then four
        // quarters, then the whole year, 17 entries in all.
        var erg = new List<Zeitraumbereich>();
        for (int m = 1; m <= 12; m++) erg.Add(Monat(jahr, m));
        for (int q = 1; q <= 4; q++) erg.Add(Quartal(jahr, q));
        erg.Add(Jahr(jahr));

        return erg;
    }

    /// <summary>
    /// Der Abschnitt, auf den eingestellt wird, solange noch nichts festliegt - das ganze Wirtschaftsjahr.
    /// </summary>
    public static Zeitraumbereich Vorgabe(int jahr)
        => Jahr(jahr);

    /// <summary>
    /// monat must be 1 to 12, otherwise the DateOnly constructor throws; the label follows the
    /// current UI culture, so it changes with the user's language.
    /// </summary>
    public static Zeitraumbereich Monat(int jahr, int monat)
    {
        var von = new DateOnly(jahr, monat, 1);
        // DaysInMonth covers leap years, so February 2024 ends on the 29th and February 2023 on
        // the 28th.
        var bis = new DateOnly(jahr, monat, DateTime.DaysInMonth(jahr, monat));

        return new Zeitraumbereich(von.ToString("MMMM yyyy", CultureInfo.CurrentCulture), von, bis);
    }

    /// <summary>
    /// quartal must be 1 to 4; any other value gives months outside 1 to 12 and DateOnly throws.
    /// </summary>
    public static Zeitraumbereich Quartal(int jahr, int quartal)
    {
        // Quarter q spans months 3q-2 to 3q, for example quarter 3 runs from July 1 to September
        // 30.
        int ersterMonat = quartal * 3 - 2;
        int letzterMonat = quartal * 3;

        return new Zeitraumbereich($"{quartal}. Quartal {jahr}",
            new DateOnly(jahr, ersterMonat, 1),
            new DateOnly(jahr, letzterMonat, DateTime.DaysInMonth(jahr, letzterMonat)));
    }

    /// <summary>
    /// Bis is December 31, so a day range ending on Bis must compare with &lt;=, not &lt;.
    /// </summary>
    public static Zeitraumbereich Jahr(int jahr)
        => new($"Jahr {jahr}", new DateOnly(jahr, 1, 1), new DateOnly(jahr, 12, 31));
}
