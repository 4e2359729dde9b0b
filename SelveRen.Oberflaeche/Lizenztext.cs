using SelveRen.Lizenz.Contract;

namespace SelveRen.Oberflaeche;

/// <summary>
/// Wie das Infofenster den Lizenzstand in Worten zeigt: der Zustand mit der
/// Anzahl der Tage, bis er wechselt, und das Datum – und der Hinweis, ob die
/// Anzeige aus dem Zwischenspeicher stammt.
/// </summary>
/// <remarks>
/// Freistehende Helfer, die nur aus der <see cref="Lizenzanzeige"/> lesen: so lassen
/// sich die Zählung in Tagen, das Datum und das Wort prüfen, ohne ein Fenster
/// zu öffnen.
/// </remarks>
public static class Lizenztext
{
    /// <summary>
    /// Maps server states to display words; "Deaktiviert" shows as "Umgezogen", and an unknown
    /// state shows "Unklar" instead of throwing.
    /// </summary>
    public static string Zustand(Lizenzanzeige anzeige) => anzeige.Zustand switch
    {
        "Test" => "Demo",
        "Lizenziert" when anzeige.IstDemo => "Demo-Lizenz",
        "Lizenziert" => "Lizenziert",
        "Abgelaufen" => "Abgelaufen",
        "Umgezogen" or "Deaktiviert" => "Umgezogen",
        "Gesperrt" => "Gesperrt",
        _ => "Unklar"
    };

    public static string Gueltigkeit(Lizenzanzeige anzeige)
    {
        // States without a validity window, such as Abgelaufen or Gesperrt, show no validity row.
        if (anzeige.Zustand is not ("Test" or "Lizenziert"))
        {
            return "";
        }
        // A missing date on an active state means no end date, so it shows "unbefristet".
        if (anzeige.GueltigBis is not { } bis)
        {
            return "unbefristet";
        }
        // Fixed day.month.year pattern, e.g. "bis 31.12.2030"; the time part is dropped.
        return $"bis {bis:dd.MM.yyyy}";
    }

    /// <summary>Die Zählung in Tagen bis zum Ablauf; leer, wenn kein Datum vorliegt.</summary>
    public static string Restlaufzeit(Lizenzanzeige anzeige, DateTime? heute = null)
        => anzeige.Resttage(heute) switch
        {
            null => "",
            0 => "läuft heute ab",
            1 => "noch 1 Tag",
            var n => $"noch {n} Tage"
        };

    /// <summary>
    /// Der Lizenzstand in einer Zeile: Zustand, Lizenznummer und Gültigkeit.
    /// </summary>
    public static string Einzeiler(Lizenzanzeige anzeige, DateTime? heute = null)
    {
        // Without a number the summary starts with the state word alone, e.g. "Demo".
        string nummer = anzeige.HatLizenznummer ? $"{Zustand(anzeige)} {anzeige.Lizenznummer}" : Zustand(anzeige);
        string gueltigkeit = Gueltigkeit(anzeige);
        string laufzeit = Restlaufzeit(anzeige, heute);

        // Bei einer Demo steht die Restlaufzeit vorn, das Datum in Klammern dahinter.
        string zeitangabe = anzeige.IstDemo && laufzeit.Length > 0
            ? gueltigkeit.Length > 0 ? $"{laufzeit} ({gueltigkeit})" : laufzeit
            : gueltigkeit;
        // Example: "Demo – noch 3 Tage (bis 10.05.2030)"; with no time text the en dash is left
        // out.
        return zeitangabe.Length > 0 ? $"{nummer} – {zeitangabe}" : nummer;
    }

    public static string Zwischenspeicherhinweis(Lizenzanzeige anzeige) => anzeige.AusZwischenspeicher
        ? "Der Lizenzserver war zuletzt nicht erreichbar. Angezeigt wird die zuletzt erhaltene Auskunft."
        : "";
}
