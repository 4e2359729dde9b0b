namespace EAManager.Core.Sicherung;

/// <summary>
/// Beschreibt, was in einer Sicherung enthalten ist. Lässt sich prüfen, ohne die gesicherten Daten lesen zu müssen.
/// </summary>
public sealed record Sicherungsumschlag
{
    /// <summary>
    /// Format der Sicherung. Beginnt mit 1.
    /// </summary>
    public int Format { get; init; } = Datensicherung.Format;

    /// <summary>
    /// Schemastand der Datenbank, aus der die gesicherten Daten stammen.
    /// </summary>
    public int Schemastand { get; init; }

    /// <summary>Erzeugzeitpunkt der Sicherung.</summary>
    public required DateTime Erzeugt { get; init; }

    /// <summary>Welches Programm sie erzeugt hat.</summary>
    public string Anwendung { get; init; } = "";
}

/// <summary>
/// Fehler beim Umgang mit einer Sicherung.
/// </summary>
public sealed class Sicherungsfehler : Exception
{
    /// <summary>
    /// Initialisiert.
    /// </summary>
    /// <param name="meldung">Meldung.</param>
    public Sicherungsfehler(string meldung) : base(meldung) { }
}
