namespace EAManager.Core.Modell;

/// <summary>
/// Was eine Zeile des Journals als Ganzes bedeutet; daraus folgt, nach welcher Regel
/// die Steuer vom Betrag getrennt wird.
/// </summary>
public enum Buchungsart
{
    /// <remarks>Eine gewöhnliche Ausgabe.</remarks>
    Ausgabe,

    /// <remarks>Eine Einnahme.</remarks>
    Einnahme,

    /// <remarks>Ein Erwerb aus einem anderen EU-Staat.</remarks>
    Innergemeinschaftlich,

    /// <remarks>Eine Einfuhr aus einem Drittland.</remarks>
    Einfuhrumsatzsteuer,
}

/// <summary>Eine Buchung mit Betrag, Steuersatz und den Merkmalen, aus denen ihre Art folgt.</summary>
public sealed record Beleg
{
    public long Id { get; init; }
    public Guid Mandant { get; init; }
    public long Zeitraum { get; init; }
    public DateOnly Buchungsdatum { get; init; }
    public int Belegnummer { get; init; }
    public decimal Steuersatz { get; init; }
    public decimal Betrag { get; init; }
    public string Text { get; init; } = string.Empty;
    public long Buchungskreis { get; init; }
    public bool IstEinnahme { get; init; }
    public bool IstEU { get; init; }
    public bool IstDrittland { get; init; }
    /// <summary>
    /// New bookings default to the vehicle flag being set unless a value is given.
    /// </summary>
    public bool IstKfz { get; init; } = true;
    public bool IstGebaeude { get; init; }

    /// <summary>
    /// Die Art der Buchung aus ihren Merkmalen: eine Einnahme geht vor dem Drittland,
    /// das Drittland vor der EU; alles übrige ist eine Ausgabe.
    /// </summary>
    public Buchungsart Art
    {
        get
        {
            // The order decides when several flags are set. IstEinnahme together with IstDrittland
            // gives Einnahme, and IstDrittland together with IstEU gives Einfuhrumsatzsteuer.
            if (IstEinnahme) return Buchungsart.Einnahme;
            if (IstDrittland) return Buchungsart.Einfuhrumsatzsteuer;
            if (IstEU) return Buchungsart.Innergemeinschaftlich;
            // With all three flags false, the booking counts as an expense.
            return Buchungsart.Ausgabe;
        }
    }

    /// <summary>
    /// Ob der eingegebene Betrag netto ist; dann wird die Steuer auf ihn aufgeschlagen, sonst
    /// aus ihm herausgerechnet.
    /// </summary>
    public bool BetragIstNetto => Art == Buchungsart.Innergemeinschaftlich;
}
