namespace EAManager.Oberflaeche;

/// <summary>Was die Fenster über das Programm selbst sagen.</summary>
internal static class Oertliches
{
    /// <summary>Der Name in Titeln und Meldungen.</summary>
    public const string Programmname = "EA-Manager";
}
