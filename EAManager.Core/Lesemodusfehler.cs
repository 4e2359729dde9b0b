namespace EAManager.Core;

public sealed partial class Lesemodusfehler
{
    /// <summary>Hält die abgewiesene Änderung fest, etwa „das Buchen“.</summary>
    public Lesemodusfehler(string vorgang)
        : base($"Im Lesemodus ist {vorgang} nicht möglich.")
    {
        Vorgang = vorgang;
    }
}
