namespace EAManager.Core;

/// <summary>
/// Ein Programm kann die Datenbank nur lesen, wenn sie im Lesemodus geöffnet worden ist.
/// </summary>
public interface ISchreibrecht
{
    /// <summary>Ob zu schreiben bestimmungsgemäß geht.</summary>
    bool DarfSchreiben { get; }
}

/// <summary>
/// Wird geworfen, wenn im Lesemodus eine Änderung versucht wird.
/// </summary>
public sealed class Lesemodusfehler : InvalidOperationException
{
    /// <summary>Hält die abgewiesene Änderung fest, etwa „das Buchen“.</summary>
    public Lesemodusfehler(string vorgang)
        : base($"Im Lesemodus ist {vorgang} nicht möglich.")
    {
        Vorgang = vorgang;
    }

    /// <summary>Die Änderung, die abgewiesen worden ist.</summary>
    public string Vorgang { get; }
}

/// <summary>
/// Schreibrecht anderer Programme und des Dienstes.
/// </summary>
public static class Schreibrecht
{
    /// <summary>
    /// Stops the processing if writing is not allowed.
    /// </summary>
    public static void Pruefen(ISchreibrecht? recht, string vorgang)
    {
        // Without a right object nothing is checked and writing proceeds; only an explicit
        // DarfSchreiben of false stops it, with vorgang naming the rejected change.
        if (recht is not null && !recht.DarfSchreiben) throw new Lesemodusfehler(vorgang);
    }
}
