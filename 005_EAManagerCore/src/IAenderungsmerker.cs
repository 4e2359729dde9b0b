namespace EAManager.Core;

/// <summary>
/// Nimmt zur Kenntnis, dass sich Daten geändert haben.
/// </summary>
public interface IAenderungsmerker
{
    /// <summary>
    /// Called after a change has been committed.
    /// </summary>
    void Vermerken();
}
