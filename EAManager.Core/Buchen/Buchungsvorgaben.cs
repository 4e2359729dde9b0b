using System.Text.Json;

namespace EAManager.Core.Buchen;

/// <summary>
/// Notiert, womit der Mandant das letzte Mal bucht — Buchungskreis,
/// Belegdatum, Art, Steuersatz und den zuletzt verwendeten Text.
///
/// Der Merkzettel liegt als JSON neben der Datenbank; geht er verloren,
/// fehlen nur die Vorgaben, nicht eine Buchung.
/// </summary>
public sealed class Buchungsvorgaben
{
    private readonly string _dateipfad;

    public Buchungsvorgaben(string dateipfad) => _dateipfad = dateipfad;

    public static Buchungsvorgaben NebenDerDatenbank()
    {
        // If the database path has no directory part, the file is placed in the program folder.
        string ordner = Path.GetDirectoryName(Datenbankpfad.Ermitteln()) ?? AppContext.BaseDirectory;
        return new Buchungsvorgaben(Path.Combine(ordner, "buchungsvorgaben.json"));
    }

    /// <summary>Die letzten Vorgaben des Mandanten, oder Standard.</summary>
    public Vorgabe Lesen(Guid mandant) =>
        Alle().TryGetValue(Datenbank.Guidbehandlung.AlsText(mandant), out var vorgabe) ? vorgabe : new Vorgabe();

    public void Schreiben(Guid mandant, Vorgabe vorgabe)
    {
        // The whole file is read, the one client's entry replaced and everything written back, so
        // other clients' defaults are kept.
        var alle = Alle();
        alle[Datenbank.Guidbehandlung.AlsText(mandant)] = vorgabe;
        try
        {
            // A failed write is swallowed; the defaults are lost but no booking is affected.
            File.WriteAllText(_dateipfad, JsonSerializer.Serialize(alle, Format));
        }
        catch (Exception)
        {
            // Nicht so wichtig; vielleicht ist Verzeichnis geschuetzt.
        }
    }

    private Dictionary<string, Vorgabe> Alle()
    {
        try
        {
            if (!File.Exists(_dateipfad)) return new Dictionary<string, Vorgabe>();
            // A missing, unreadable or malformed file yields an empty set of defaults instead of
            // an error.
            return JsonSerializer.Deserialize<Dictionary<string, Vorgabe>>(File.ReadAllText(_dateipfad)) ?? new();
        }
        catch (Exception)
        {
            return new Dictionary<string, Vorgabe>();
        }
    }

    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };
}
