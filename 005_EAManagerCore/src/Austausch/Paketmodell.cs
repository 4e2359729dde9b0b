namespace EAManager.Core.Austausch;

/// <summary>
/// Outer wrapper of a package file; only Format is checked when reading, the other fields are
/// carried along.
/// </summary>
public sealed record Paketumschlag
{
    /// <summary>
    /// Defaults to the current format, so a file lacking this field reads as current.
    /// </summary>
    public int Format { get; init; } = Paketdatei.Format;
    public int Schemastand { get; init; }
    public DateTime Erzeugt { get; init; }

    public string Anwendung { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty package, so a missing client object reaches the empty-name check in
    /// reading instead of a null.
    /// </summary>
    public Mandantenpaket Mandant { get; init; } = new();
}

// Alles für EINEN Mandanten, wie es ihm zusteht
public sealed record Mandantenpaket
{
    public string Bezeichnung { get; init; } = string.Empty;
    public Guid Kennung { get; init; }
    public Paketstammdaten Stammdaten { get; init; } = new();
    public long? EingestelltesJahr { get; init; }
    public IReadOnlyList<Paketzeitraum> Zeitraeume { get; init; } = [];
    public IReadOnlyList<Paketbuchungskreis> Buchungskreise { get; init; } = [];
    public IReadOnlyList<Paketbuchung> Buchungen { get; init; } = [];
    public IReadOnlyList<Paketkontenbewegung> Kontenbewegungen { get; init; } = [];
    public IReadOnlyList<Paketgrundlage> Grundlagen { get; init; } = [];
}

public sealed record Paketstammdaten
{
    public string GanzerName { get; init; } = string.Empty;
    public string Adresse { get; init; } = string.Empty;
    public string PlzOrt { get; init; } = string.Empty;
    public string Telefon { get; init; } = string.Empty;
    public string Steuernummer { get; init; } = string.Empty;
    public string Referat { get; init; } = string.Empty;
    public string Bemerkung { get; init; } = string.Empty;
    public long? AktuellerZeitraum { get; init; }
    public bool SteuerDE { get; init; }
}

/// <summary>
/// Mirrors a T_Zeitraum row; Id is the source row id.
/// </summary>
public sealed record Paketzeitraum(long Id, long Jahr, bool Abgeschlossen);

public sealed record Paketbuchungskreis(long Id, string BKName, string? BKKurz);

/// <summary>
/// Flag columns stay long as read from the database; only SteuerDE in the master data is mapped to
/// bool.
/// </summary>
public sealed record Paketbuchung(
    long Id,
    long Wirtschaftsjahr,
    string? Buchungsdatum,
    string? Belegnummer,
    long Steuersatz,
    double? Betrag,
    string? Text,
    string? BK,
    long IstEU,
    long IstDrittland,
    long IstEinnahme,
    long IstKFZ,
    long IstGebaeude);

public sealed record Paketkontenbewegung(long Id, long BuchungenId, long KontenNr, double StBetrag);

public sealed record Paketgrundlage(long Schluessel, string Wert);
