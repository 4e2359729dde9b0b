namespace EAManager.Core.Modell;

/// <summary>
/// The numeric values are part of the stored data and must not shift.
/// </summary>
public enum Buchungsart
{
    Einnahme = 0,
    Ausgabe = 1,
    Innergemeinschaftlich = 2,
    Einfuhrumsatzsteuer = 3,
}
