namespace EAManager.Core;

/// <summary>
/// Erzeugt Kennungen für Mandanten.
/// </summary>
public static class Mandantenkennung
{
    /// <summary>Liefert eine neue, zeitlich geordnete Kennung.</summary>
    public static Guid Neu() => Guid.CreateVersion7();
}
