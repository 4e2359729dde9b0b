/*
 * Imports clients from a JSON export file, from an Access database or from another SQLite database
 * into the target connection. Oeffnen first closes any earlier source, then builds one Importzeile
 * per client found. Each row is marked selected and checked against the target's existing clients.
 * Edits to a row's name, selection or replace flag re-run Nachpruefen through the PropertyChanged
 * handler. Beanstandung gates the import and Einlesen carries it out. Schliessen and Dispose
 * release the source connection and the temporary Access working file.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using EAManager.Core;
using EAManager.Core.Austausch;
using EAManager.Core.Datenbank;
using EAManager.Core.Repositories;

namespace EAManager.ViewModels;

/// <summary>
/// Eine Zeile der Übernahmeliste.
/// </summary>
public sealed class Importzeile : ObservableObject
{
    /// <summary>Die Bezeichnung, unter der der Mandant in der geöffneten Datei steht.</summary>
    public string Ursprungsname { get; init; } = string.Empty;
    public Guid Kennung { get; init; }
    public int Buchungen { get; init; }
    public int Jahre { get; init; }

    /// <summary>
    /// Der Hinweis auf einen Mandanten mit dieser Kennung, der schon in der Datenbank steht, oder <c>null</c> bei
    /// einem neuen Mandanten.
    /// </summary>
    public string? Bestand { get; init; }

    /// <summary>
    /// Bestand is filled only when the target already holds a client with the same Kennung, so this
    /// flag drives the replace-or-copy choice.
    /// </summary>
    public bool IstBekannt => Bestand is not null;

    public bool Ersetzen
    {
        get => _ersetzen;
        set => SetProperty(ref _ersetzen, value);
    }
    /// <summary>
    /// Starts as true, so a client that already exists is overwritten unless the user unchecks
    /// this.
    /// </summary>
    private bool _ersetzen = true;

    public bool Gewaehlt
    {
        get => _gewaehlt;
        set => SetProperty(ref _gewaehlt, value);
    }
    private bool _gewaehlt;

    public string Bezeichnung
    {
        get => _bezeichnung;
        set => SetProperty(ref _bezeichnung, value);
    }
    private string _bezeichnung = string.Empty;

    public string? Konflikt
    {
        get => _konflikt;
        set => SetProperty(ref _konflikt, value);
    }
    private string? _konflikt;

    /// <summary>
    /// For example, Jahre 1 and Buchungen 3 yield "1 Jahr, 3 Buchungen".
    /// </summary>
    public string Umfang => $"{Jahre} {(Jahre == 1 ? "Jahr" : "Jahre")}, {Buchungen} {(Buchungen == 1 ? "Buchung" : "Buchungen")}";
}

/// <summary>
/// Übernimmt Mandanten aus einer Exportdatei, einer Access-Datenbank oder einer anderen Datenbank.
/// </summary>
public sealed class MandantenimportViewModel : ObservableObject, IDisposable
{
    private readonly SqliteConnection _ziel;
    private readonly StammRepository _stamm;
    private readonly ISchreibrecht? _schreibrecht;
    private readonly IAenderungsmerker? _merker;

    /// <summary>
    /// Only one source kind is active at a time: _quelle for a database, _einzelpaket for an export
    /// file. _aufzuraeumen holds the Access working file that has to be removed afterwards.
    /// </summary>
    private SqliteConnection? _quelle;
    private string? _aufzuraeumen;
    private Mandantenpaket? _einzelpaket;

    public MandantenimportViewModel(
        SqliteConnection ziel,
        StammRepository stamm,
        ISchreibrecht? schreibrecht = null,
        IAenderungsmerker? merker = null)
    {
        _ziel = ziel;
        _stamm = stamm;
        _schreibrecht = schreibrecht;
        _merker = merker;
        Zeilen = new ObservableCollection<Importzeile>();
    }

    public ObservableCollection<Importzeile> Zeilen { get; }

    public string Quelle
    {
        get => _quellpfad;
        set => SetProperty(ref _quellpfad, value);
    }
    private string _quellpfad = "Noch keine Datei gewählt";

    public bool IstGeoeffnet
    {
        get => _istGeoeffnet;
        set => SetProperty(ref _istGeoeffnet, value);
    }
    private bool _istGeoeffnet;

    /// <summary>
    /// Öffnet eine Exportdatei, eine Access-Datenbank oder eine Datenbank und listet ihre Mandanten auf.
    /// </summary>
    public void Oeffnen(string pfad, Action<string>? melden = null)
    {
        // Resets the rows and the open flag first. If a reader below throws, IstGeoeffnet stays
        // false and Quelle keeps its previous text.
        Schliessen();

        // The extension is compared case-insensitively, so "daten.JSON" also counts as an export
        // file.
        if (Ist(Path.GetExtension(pfad), ".json"))
        {
            AusExportdatei(pfad);
        }
        else if (Accessquelle.IstAccessdatei(pfad))
        {
            AusAccess(pfad, melden);
        }
        else
        {
            AusDatenbank(pfad);
        }

        Quelle = pfad;
        IstGeoeffnet = true;
        Nachpruefen();
    }

    private static bool Ist(string endung, string erwartet)
        => endung.Equals(erwartet, StringComparison.OrdinalIgnoreCase);

    private void AusExportdatei(string pfad)
    {
        var paket = Paketdatei.Lesen(pfad);
        _einzelpaket = paket; // wird beim Einlesen unverändert übernommen
        // An export file always yields exactly one row, which is why Einlesen can reuse
        // _einzelpaket for every selected row.
        ZeileHinzufuegen(paket.Kennung, paket.Bezeichnung, paket.Buchungen.Count, paket.Zeitraeume.Count);
    }

    private void AusAccess(string pfad, Action<string>? melden)
    {
        var arbeitsdatei = Accessquelle.Wandeln(pfad, melden);
        // The converted file is stored before it is opened, so Schliessen can clean it up even
        // when opening it fails.
        _aufzuraeumen = arbeitsdatei;
        AusDatenbank(arbeitsdatei);
    }

    private void AusDatenbank(string pfad)
    {
        if (!File.Exists(pfad))
        {
            throw new InvalidOperationException("Die Datei wurde nicht gefunden: " + pfad);
        }

        _quelle = Datenbank.Oeffnen(pfad);
        foreach (var kennzeichen in Paketausleser.Mandanten(_quelle))
        {
            ZeileHinzufuegen(kennzeichen.Id, kennzeichen.Bezeichnung, kennzeichen.Buchungen, kennzeichen.Jahre);
        }

        // A database without clients is rejected here. An export file always has exactly one row
        // and so never reaches this case.
        if (Zeilen.Count == 0)
        {
            throw new InvalidOperationException("In dieser Datenbank steht kein Mandant.");
        }
    }

    private Importzeile ZeileHinzufuegen(Guid kennung, string name, int buchungen, int jahre)
    {
        // Looks up the Kennung in the target, not the name, so a renamed client is still
        // recognized as existing.
        var vorhanden = Paketausleser.Bestand(_ziel, kennung);
        var zeile = new Importzeile
        {
            Kennung = kennung,
            Ursprungsname = name,
            Buchungen = buchungen,
            Jahre = jahre,
            Bezeichnung = name,
            Bestand = vorhanden is null
                ? null
                : $"Dieser Mandant ist bereits vorhanden: \"{vorhanden.Bezeichnung}\" " +
                  $"mit {vorhanden.Jahre} {(vorhanden.Jahre == 1 ? "Jahr" : "Jahren")} " +
                  $"und {vorhanden.Buchungen} {(vorhanden.Buchungen == 1 ? "Buchung" : "Buchungen")}."
        };
        // Selected before the handler is attached, so building the rows does not trigger a check
        // each time. Oeffnen checks once at the end.
        zeile.Gewaehlt = true;
        zeile.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(Importzeile.Bezeichnung) or nameof(Importzeile.Gewaehlt) or nameof(Importzeile.Ersetzen))
            {
                Nachpruefen();
            }
        };
        Zeilen.Add(zeile);
        return zeile;
    }

    /// <summary>Prüft die Auswahl und die Bezeichnungen und meldet je Zeile eine Beanstandung.</summary>
    public void Nachpruefen()
    {
        // Reads the target's clients once per pass and compares every row against this same list.
        IReadOnlyList<Mandant> vorhandene = _stamm.AlleMandanten();

        foreach (var zeile in Zeilen)
        {
            if (!zeile.Gewaehlt)
            {
                zeile.Konflikt = null;
                continue;
            }

            var name = zeile.Bezeichnung.Trim();
            if (name.Length == 0)
            {
                zeile.Konflikt = "Bitte eine Bezeichnung angeben.";
                continue;
            }

            // A client that will be replaced does not count against its own name. If "Müller"
            // exists with this Kennung and Ersetzen is on, "Müller" is accepted. With Ersetzen
            // off, the same name conflicts and must be changed.
            var ersetzt = zeile.IstBekannt && zeile.Ersetzen ? zeile.Kennung : (Guid?)null;
            var vergeben = vorhandene.Any(m => m.Id != ersetzt && m.Bezeichnung.Equals(name, StringComparison.OrdinalIgnoreCase));

            // Conflicts with the database take priority. After that, two selected rows whose
            // trimmed names match case-insensitively both get the duplicate message.
            zeile.Konflikt = vergeben
                ? "Diese Bezeichnung ist bereits vergeben."
                : Zeilen.Any(a => !ReferenceEquals(a, zeile) && a.Gewaehlt &&
                                  a.Bezeichnung.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                    ? "Diese Bezeichnung kommt in der Auswahl doppelt vor."
                    : null;
        }
    }

    /// <summary>Die gewählten Zeilen, deren Mandant beim Einlesen ersetzt wird.</summary>
    public IReadOnlyList<Importzeile> WerdenErsetzt()
        => Zeilen.Where(z => z.Gewaehlt && z.IstBekannt && z.Ersetzen).ToList();

    /// <summary>Der Hinweis, der dem Anwender zeigt, warum noch nicht übernommen werden kann.</summary>
    public string? Beanstandung()
    {
        if (!IstGeoeffnet)
        {
            return "Bitte zuerst eine Datei wählen.";
        }
        if (!Zeilen.Any(z => z.Gewaehlt))
        {
            return "Bitte mindestens einen Mandanten auswählen.";
        }

        // Re-checks first so that rows edited without a property change notice are still current.
        // Only the first conflicting row, shown under its original name, is reported.
        Nachpruefen();
        var erste = Zeilen.FirstOrDefault(z => z.Gewaehlt && z.Konflikt is not null);
        return erste is null ? null : $"{erste.Ursprungsname}: {erste.Konflikt}";
    }

    /// <summary>
    /// Liest die Auswahl ein. Ein bereits vorhandener Mandant, der nicht ersetzt wird, erhält dabei eine neue
    /// Kennung.
    /// </summary>
    public IReadOnlyList<Einlesebericht> Einlesen()
    {
        var berichte = new List<Einlesebericht>();

        foreach (var zeile in Zeilen.Where(z => z.Gewaehlt))
        {
            // For a database source each row's package is read by its Kennung. For an export file
            // the single package read on opening is used.
            var paket = _einzelpaket ?? Paketausleser.Lesen(_quelle!, zeile.Kennung, null);
            // A known client that is not replaced gets a fresh Kennung, so it is imported next to
            // the existing one. New clients keep theirs.
            var neueKennung = zeile.IstBekannt && !zeile.Ersetzen ? Mandantenkennung.Neu() : (Guid?)null;
            berichte.Add(Paketeinleser.Einlesen(_ziel, paket, zeile.Bezeichnung, neueKennung, zeile.IstBekannt && zeile.Ersetzen, _schreibrecht, _merker));
        }

        return berichte;
    }

    private void Schliessen()
    {
        Zeilen.Clear();
        _einzelpaket = null;
        IstGeoeffnet = false;

        // The reference is kept past Dispose because ClearPool needs it afterwards.
        var alt = _quelle;
        _quelle?.Dispose();
        _quelle = null;

        // The pool only has to be cleared when there is a working file, because
        // Microsoft.Data.Sqlite pooling can keep the file open after Dispose. Clearing it first
        // lets Accessquelle.Aufraeumen handle the file.
        if (_aufzuraeumen is null)
        {
            return;
        }
        if (alt is not null)
        {
            SqliteConnection.ClearPool(alt);
        }
        Accessquelle.Aufraeumen(_aufzuraeumen);
        _aufzuraeumen = null;
    }

    public void Dispose()
    {
        Schliessen();
        GC.SuppressFinalize(this);
    }
}
