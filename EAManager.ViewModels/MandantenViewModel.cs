/*
 * Keeps a bindable list of clients read from StammRepository and passes create, rename, activate
 * and delete on to that repository. Every write then goes through Geaendert, which sets
 * WurdeGeaendert and calls Laden, so the list, the active name and the selection are rebuilt from
 * the repository after each change. Anlegen, Umbenennen and Loeschen do no checks of their own;
 * Beanstandung and LoeschenNichtMoeglich return a message, or null when nothing stands in the way.
 * AlsPaket reads one client through Paketausleser on the raw connection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using EAManager.Core;
using EAManager.Core.Austausch;
using EAManager.Core.Repositories;
using Microsoft.Data.Sqlite;

namespace EAManager.ViewModels;

/// <summary>
/// Die Mandanten.
/// </summary>
public sealed partial class MandantenViewModel : ObservableObject
{
    private readonly StammRepository _stamm;
    private readonly SqliteConnection _db;
    private readonly ISchreibrecht? _schreibrecht;

    public MandantenViewModel(
        StammRepository stamm,
        SqliteConnection db,
        ISchreibrecht? schreibrecht = null)
    {
        _stamm = stamm;
        _db = db;
        _schreibrecht = schreibrecht;
        Mandanten = new ObservableCollection<Mandant>();
        Aktivername = "-";
    }

    public ObservableCollection<Mandant> Mandanten { get; }

    [ObservableProperty] private Mandant? ausgewaehlt;

    [ObservableProperty] private string aktivername;

    /// <summary>Ob hier etwas geändert wurde.</summary>
    public bool WurdeGeaendert { get; private set; }

    public void Laden()
    {
        // The old selection is kept by Id so it can be matched again once the list has been
        // refilled.
        var vorher = Ausgewaehlt?.Id;

        Mandanten.Clear();
        foreach (var m in _stamm.AlleMandanten())
        {
            Mandanten.Add(m);
        }

        // If no client is marked active, the text shows "keiner".
        Aktivername = Mandanten.FirstOrDefault(m => m.Aktiv)?.Bezeichnung ?? "keiner";

        // The selection falls back in this order: same Id as before, then the active client, then
        // the first one, and null on an empty list.
        Ausgewaehlt = Mandanten.FirstOrDefault(m => m.Id == vorher)
            ?? Mandanten.FirstOrDefault(m => m.Aktiv)
            ?? Mandanten.FirstOrDefault();
    }

    public string? Beanstandung(string bezeichnung, Guid? ausser = null)
    {
        if (string.IsNullOrWhiteSpace(bezeichnung))
        {
            return "Bitte eine Bezeichnung angeben.";
        }
        // The trimmed name is checked, so " A " and "A" count as the same; ausser lets one
        // client's Id be left out of the check.
        if (_stamm.BezeichnungVergeben(bezeichnung.Trim(), ausser))
        {
            return "Es gibt bereits einen Mandanten mit dieser Bezeichnung.";
        }
        return null;
    }

    public void Anlegen(string bezeichnung)
    {
        var neu = _stamm.LegeMandantAn(bezeichnung.Trim());
        Geaendert();
        // Geaendert has already reloaded the list, so the new Id can be found in it here.
        Ausgewaehlt = Mandanten.FirstOrDefault(m => m.Id == neu);
    }

    public void Umbenennen(Mandant mandant, string bezeichnung)
    {
        _stamm.BenenneMandantUm(mandant.Id, bezeichnung.Trim());
        Geaendert();
    }

    /// <summary>Liest einen Mandanten als Paket aus.</summary>
    public Mandantenpaket AlsPaket(Mandant mandant)
        => Paketausleser.Lesen(_db, mandant.Id, _schreibrecht);

    public void Aktivieren(Mandant mandant)
    {
        _stamm.SetzeAktivenMandanten(mandant.Id);
        Geaendert();
    }

    /// <summary>
    /// Ob sich der Mandant löschen lässt. Der aktive nicht - so bliebe keiner.
    /// </summary>
    public string? LoeschenNichtMoeglich(Mandant mandant)
    {
        if (!mandant.Aktiv)
        {
            return null;
        }
        return "Der aktive Mandant kann nicht gelöscht werden. Bitte zuerst auf einen anderen wechseln.";
    }

    public void Loeschen(Mandant mandant)
    {
        _stamm.LoescheMandant(mandant.Id);
        // With the selection cleared, Laden has no old Id to match and picks the active client
        // instead.
        Ausgewaehlt = null;
        Geaendert();
    }

    private void Geaendert()
    {
        WurdeGeaendert = true;
        Laden();
    }
}
