namespace EAManager.Core;

/// <summary>
/// Steuersätze werden in der Datenbank als Ganzzahl in tausendstel Prozent (19 % = 19000) geführt.
/// Im Programm und im Datenaustausch steht immer der Prozentsatz als Dezimalzahl wie 7, 19 oder 16.
/// </summary>
public static class Steuersatz
{
    /// <summary>Wandelt einen Prozentsatz wie 19 oder 16 in tausendstel Prozent.</summary>
    public static int ZuTausendstel(decimal prozent) => (int)decimal.Round(prozent * 1000m, 0, MidpointRounding.AwayFromZero);

    /// <summary>Wandelt tausendstel Prozent wie 19000 in den Prozentsatz 19.</summary>
    public static decimal ZuProzent(int tausendstel) => tausendstel / 1000m;

    /// <summary>Ob der Steuersatz mehr als drei Nachkommastellen hat. Dann muss der eingegebene Satz gerundet werden bevor er eingespielt wird.</summary>
    public static bool VerliertGenauigkeit(decimal prozent) => decimal.Round(prozent, 3, MidpointRounding.AwayFromZero) != prozent;


    /// <summary>
    /// Steuersätze, die dem Nutzer angeboten werden. Die Liste hängt vom Jahr ab und davon, ob die deutschen Sätze (7/19) dazugehören.
    /// </summary>
    public static IReadOnlyList<decimal> Angeboten(int jahr, bool steuerDE)
    {
        var liste = new List<decimal> { 0m, 4.9m, 10m, 20m };
        if (steuerDE)
        {
            liste.AddRange([7m, 19m]);
        }
        // Exactly one of 12 and 13 is offered, switching from 12 to 13 with the year 2016.
        liste.Add(jahr < 2016 ? 12m : 13m);
        // Sorting puts the appended rates in order, e.g. 2020 with German rates gives 0, 4.9, 7,
        // 10, 13, 19, 20.
        liste.Sort();
        return liste;
    }
}
