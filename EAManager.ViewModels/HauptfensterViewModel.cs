/*
 * Shows the overview for the active client and its current financial year. Laden reads both from
 * StammRepository, then fills the income list, the expense list and the totals from
 * BuchungenRepository. It ends in one of three states: no client, a client without a year, or a
 * complete Rahmen with data.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EAManager.Core.Modell;
using EAManager.Core.Repositories;

namespace EAManager.ViewModels;

public sealed partial class HauptfensterViewModel : ObservableObject
{
    private readonly StammRepository _stamm;
    private readonly BuchungenRepository _buchungen;

    public HauptfensterViewModel(StammRepository stamm, BuchungenRepository buchungen)
    {
        _stamm = stamm;
        _buchungen = buchungen;
        Einnahmen = new ObservableCollection<Buchungszeile>();
        Ausgaben = new ObservableCollection<Buchungszeile>();
    }

    [ObservableProperty] private string _mandantname = "-";
    [ObservableProperty] private string _wirtschaftsjahr = "-";
    [ObservableProperty] private Uebersicht _summen = Uebersicht.Leer;
    [ObservableProperty] private bool _istEingerichtet;
    [ObservableProperty] private Buchungszeile? _ausgewaehlt;

    public ObservableCollection<Buchungszeile> Einnahmen { get; }
    public ObservableCollection<Buchungszeile> Ausgaben { get; }

    /// <summary>
    /// Der Mandant und das Wirtschaftsjahr, auf die sich die Übersicht bezieht, oder <c>null</c>, solange
    /// keines eingerichtet ist.
    /// </summary>
    public (Guid Mandant, long Wirtschaftsjahr, int Jahr)? Rahmen { get; private set; }

    /// <summary>
    /// The toolkit turns this method into a LadenCommand property, so the view can trigger a reload
    /// without code-behind.
    /// </summary>
    [RelayCommand]
    public void Laden()
    {
        var mandant = _stamm.AktiverMandant();
        // Without an active client, every displayed value is reset, so lists and totals from an
        // earlier load never stay visible.
        if (mandant is null)
        {
            IstEingerichtet = false;
            Rahmen = null;
            Mandantname = "Kein Mandant angelegt";
            Wirtschaftsjahr = "-";
            Einnahmen.Clear(); Ausgaben.Clear();
            Summen = Uebersicht.Leer;
            return;
        }

        var jahr = _stamm.AktuellesJahr(mandant.Id);
        // A client alone is not enough: the overview counts as set up only once a current year
        // exists.
        IstEingerichtet = jahr is not null;
        Mandantname = mandant.Bezeichnung;
        Wirtschaftsjahr = jahr is null ? "-" : jahr.Jahr.ToString();

        if (jahr is null)
        {
            Rahmen = null;
            Einnahmen.Clear(); Ausgaben.Clear();
            Summen = Uebersicht.Leer;
            return;
        }

        // Rahmen is set only in this fully set-up case. It holds the year's record Id, which the
        // repository queries use, next to its calendar number, which is for display.
        Rahmen = (mandant.Id, jahr.Id, jahr.Jahr);
        Fuellen(Einnahmen, _buchungen.Einnahmen(mandant.Id, jahr.Id));
        Fuellen(Ausgaben, _buchungen.Ausgaben(mandant.Id, jahr.Id));
        Summen = _buchungen.Summen(mandant.Id, jahr.Id);
    }

    /// <summary>
    /// Clears and refills the existing collection instead of replacing it, so the get-only
    /// Einnahmen and Ausgaben instances the view binds to stay the same.
    /// </summary>
    private static void Fuellen(ObservableCollection<Buchungszeile> ziel, IReadOnlyList<Buchungszeile> quelle)
    {
        ziel.Clear();
        foreach (var zeile in quelle)
        {
            ziel.Add(zeile);
        }
    }
}
