namespace EAManager.Core;

/// <summary>
/// Gibt an, ob geschrieben werden darf.
/// </summary>
public interface ISchreibrecht
{
    /// <summary>
    /// Read before anything is written.
    /// </summary>
    bool DarfSchreiben { get; }
}
