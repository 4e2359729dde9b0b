/*
 * Envelope record; when a file lacks Format, the initializer supplies Paketdatei.Format, so
 * reading treats it as current.
 */
namespace EAManager.Core.Austausch;

public sealed record Paketumschlag
{
    public int Format { get; init; } = Paketdatei.Format;
    public int Schemastand { get; init; }
    public DateTime Erzeugt { get; init; }

    public string Anwendung { get; init; } = string.Empty;

    public Mandantenpaket Mandant { get; init; } = new();
}
