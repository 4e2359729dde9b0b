/*
 * Immutable records holding the content of an opened client package: its identity, master data and
 * lists of periods, posting circles, postings, account movements and bases. Properties are
 * init-only. Each list and Stammdaten start as empty instances rather than null, so an initializer
 * that leaves them out still yields a package that can be iterated.
 */
namespace EAManager.Core.Austausch;

/// <summary>
/// Der Inhalt eines geöffneten Mandantenpakets: Mandant, Zeiträume, Buchungskreise, Buchungen,
/// Kontenbewegungen und Grundlagen.
/// </summary>
public sealed record Mandantenpaket
{
    public string Bezeichnung { get; init; } = string.Empty;
    public Guid Kennung { get; init; }
    public Paketstammdaten Stammdaten { get; init; } = new();
    /// <summary>
    /// Nullable, so a package can carry no set year at all.
    /// </summary>
    public long? EingestelltesJahr { get; init; }
    public IReadOnlyList<Paketzeitraum> Zeitraeume { get; init; } = Array.Empty<Paketzeitraum>();
    public IReadOnlyList<Paketbuchungskreis> Buchungskreise { get; init; } = Array.Empty<Paketbuchungskreis>();
    public IReadOnlyList<Paketbuchung> Buchungen { get; init; } = Array.Empty<Paketbuchung>();
    public IReadOnlyList<Paketkontenbewegung> Kontenbewegungen { get; init; } = Array.Empty<Paketkontenbewegung>();
    public IReadOnlyList<Paketgrundlage> Grundlagen { get; init; } = Array.Empty<Paketgrundlage>();
}

/// <summary>
/// Die Stammdaten des Mandanten, so wie sie im Paket mitgeliefert werden.
/// </summary>
public sealed record Paketstammdaten
{
    /// <summary>
    /// Every text field here is nullable, so readers must cope with each one missing.
    /// </summary>
    public string? GanzerName { get; init; }
    public string? Adresse { get; init; }
    public string? PlzOrt { get; init; }
    public string? Telefon { get; init; }
    public string? Steuernummer { get; init; }
    public string? Referat { get; init; }
    public string? Bemerkung { get; init; }
    public long? AktuellerZeitraum { get; init; }
    /// <summary>
    /// Stays false unless the package sets it.
    /// </summary>
    public bool SteuerDE { get; init; }
}
