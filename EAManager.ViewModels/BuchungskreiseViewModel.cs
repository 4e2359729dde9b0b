using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using EAManager.Core.Modell;
using EAManager.Core.Repositories;

namespace EAManager.ViewModels;

/// <summary>
/// Pflegt die Buchungskreise eines Mandanten. Ein Buchungskreis hat eine Bezeichnung und ein <c>Kürzel</c> von
/// bis zu fünf Zeichen.
/// </summary>
public sealed partial class BuchungskreiseViewModel : ObservableObject
{
    private readonly BuchungskreisRepository _kreise;
    private readonly Guid _mandant;
    private readonly bool _kuerzelZuerst;

    public const int KurzHoechstens = 5;

    public BuchungskreiseViewModel(
        BuchungskreisRepository kreise,
        Guid mandant,
        string mandantname,
        bool kuerzelZuerst = false)
    {
        _kreise         = kreise;
        _mandant        = mandant;
        _kuerzelZuerst  = kuerzelZuerst;
        Mandantname     = mandantname;
        Kreise          = new ObservableCollection<Buchungskreis>();
    }

    public string                          Mandantname { get; }
    public ObservableCollection<Buchungskreis> Kreise      { get; }

    [ObservableProperty]
    private Buchungskreis? _ausgewaehlt;

    /// <summary>
    /// Ob in diesem Fenster ein Buchungskreis angelegt, geändert oder gelöscht wurde.
    /// </summary>
    public bool WurdeGeaendert { get; private set; }

    /// <summary>
    /// Lädt die Liste neu und wählt den bisherigen Eintrag wieder, wenn es ihn noch gibt, sonst den ersten.
    /// </summary>
    public void Laden()
    {
        // The id is saved before Clear because clearing the list can reset the bound selection.
        // The same id is then looked up among the freshly loaded objects.
        var vorher = Ausgewaehlt?.Id;
        Kreise.Clear();
        foreach (var kreis in _kreise.Alle(_mandant, _kuerzelZuerst))
        {
            Kreise.Add(kreis);
        }
        Ausgewaehlt = Kreise.FirstOrDefault(k => k.Id == vorher) ?? Kreise.FirstOrDefault();
    }

    /// <summary>
    /// Prüft eine Bezeichnung und ihr Kürzel. Liefert den Hinweis, der dem Anwender gezeigt wird, und ohne
    /// Beanstandung <c>null</c>.
    /// </summary>
    public string? Beanstandung(string name, string kurz, long? ausser = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Bitte eine Bezeichnung angeben.";
        }
        if (string.IsNullOrWhiteSpace(kurz))
        {
            return "Bitte ein Kürzel angeben.";
        }
        // Length counts only after trimming, so " ABCDE " passes with five characters. Anlegen and
        // Aendern also store the trimmed value.
        if (kurz.Trim().Length > KurzHoechstens)
        {
            return $"Das Kürzel darf höchstens {KurzHoechstens} Zeichen haben.";
        }
        // ausser leaves one id out of the name check, so an entry being edited does not clash with
        // its own name.
        if (_kreise.NameVergeben(_mandant, name.Trim(), ausser))
        {
            return "Es gibt bereits einen Buchungskreis mit dieser Bezeichnung.";
        }
        return null;
    }

    public void Anlegen(string name, string kurz)
    {
        var id = _kreise.Anlegen(_mandant, name.Trim(), kurz.Trim());
        Geaendert();
        // Geaendert has already reloaded Kreise, so the new entry is found by the id the
        // repository returned. If it is not found, the selection stays null.
        Ausgewaehlt = Kreise.FirstOrDefault(k => k.Id == id);
    }

    public void Aendern(Buchungskreis kreis, string name, string kurz)
    {
        _kreise.Aendern(_mandant, kreis.Id, name.Trim(), kurz.Trim());
        Geaendert();
    }

    public int Buchungen(Buchungskreis kreis) => _kreise.AnzahlBuchungen(_mandant, kreis.Id);

    /// <summary>
    /// Prüft, ob der Buchungskreis gelöscht werden kann. Liefert den Hinweis, wenn es nicht geht, sonst
    /// <c>null</c>.
    /// </summary>
    public string? LoeschenNichtMoeglich(Buchungskreis kreis)
    {
        var anzahl = Buchungen(kreis);
        // Deletion is allowed only with zero bookings. The message picks singular or plural from
        // the count.
        if (anzahl != 0)
        {
            return $"Auf diesen Buchungskreis wurde bereits gebucht " +
                   $"({anzahl} {(anzahl == 1 ? "Buchung" : "Buchungen")}). " +
                   "Er lässt sich deshalb nicht löschen.";
        }
        return null;
    }

    public void Loeschen(Buchungskreis kreis)
    {
        _kreise.Loeschen(_mandant, kreis.Id);
        // Clearing the selection first means Laden does not look for the deleted id. It falls back
        // to the first entry, or null on an empty list.
        Ausgewaehlt = null;
        Geaendert();
    }

    private void Geaendert()
    {
        WurdeGeaendert = true;
        Laden();
    }
}
