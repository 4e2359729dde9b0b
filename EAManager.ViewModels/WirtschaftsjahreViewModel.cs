/*
 * Lists a client's fiscal years from StammRepository, marks the one that is set as current, and
 * passes create, set-current and delete on to the repository. Every write goes through Geaendert,
 * which sets WurdeGeaendert and rebuilds the list with Laden. Beanstandung accepts only a whole
 * number from FruehestesJahr up to five years after today's year that this client does not have
 * yet. Anlegen parses with int.Parse and does no checks of its own, so it throws on text that
 * Beanstandung would refuse as non-numeric. LoeschenNichtMoeglich refuses only the current year.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using EAManager.Core.Repositories;

namespace EAManager.ViewModels;

/// <summary>Ein Wirtschaftsjahr in der Liste, samt ob es eingestellt ist.</summary>
public sealed record Jahreszeile(long Id, int Jahr, bool Eingestellt);

/// <summary>
/// Das Wirtschaftsjahr - jede Auswertung steht unter dem eingestellten.
/// </summary>
public sealed partial class WirtschaftsjahreViewModel : ObservableObject
{
    private readonly StammRepository _stamm;
    private readonly Guid _mandant;

    /// <summary>Das früheste Jahr, das sich eintragen lässt.</summary>
    public const int FruehestesJahr = 1990;

    public WirtschaftsjahreViewModel(StammRepository stamm, Guid mandant, string mandantname)
    {
        _stamm = stamm;
        _mandant = mandant;

        Mandantname = mandantname;
        Jahre = new ObservableCollection<Jahreszeile>();
        Aktuellesjahr = "-";
    }

    /// <summary>Das späteste Jahr, das sich eintragen lässt.</summary>
    public static int SpaetestesJahr => DateTime.Today.Year + 5;

    public string Mandantname { get; }

    public ObservableCollection<Jahreszeile> Jahre { get; }

    [ObservableProperty] private Jahreszeile? ausgewaehlt;

    [ObservableProperty] private string aktuellesjahr;

    /// <summary>Ob hier etwas geändert wurde.</summary>
    public bool WurdeGeaendert { get; private set; }

    public void Laden()
    {
        // The old selection is kept by Id so it can be matched again after the rows have been
        // rebuilt.
        var vorher = Ausgewaehlt?.Id;

        var aktuell = _stamm.AktuellesJahr(_mandant);
        // When no year is set, the text shows "keines".
        Aktuellesjahr = aktuell is null ? "keines" : aktuell.Jahr.ToString();

        Jahre.Clear();
        foreach (var jahr in _stamm.AlleJahre(_mandant))
        {
            // A row is marked by comparing Ids; if aktuell is null, aktuell?.Id is null and no row
            // is marked.
            Jahre.Add(new Jahreszeile(jahr.Id, jahr.Jahr, jahr.Id == aktuell?.Id));
        }

        // Fallback: same Id as before, then the current year, then the first row, and null when
        // the list is empty.
        Ausgewaehlt = Jahre.FirstOrDefault(j => j.Id == vorher)
            ?? Jahre.FirstOrDefault(j => j.Eingestellt)
            ?? Jahre.FirstOrDefault();
    }

    public string? Beanstandung(string eingabe)
    {
        // Surrounding spaces are allowed: " 2012 " gives 2012, while "2012a" or "" fails.
        if (!int.TryParse(eingabe.Trim(), out var jahr))
        {
            return "Bitte eine Jahreszahl angeben, zum Beispiel 2012.";
        }
        // If today's year is Y, this accepts 1990 through Y+5 inclusive, and the upper limit moves
        // with the clock.
        if (jahr < FruehestesJahr || jahr > SpaetestesJahr)
        {
            return $"Die Jahreszahl muss zwischen {FruehestesJahr} und {SpaetestesJahr} liegen.";
        }
        if (_stamm.JahrVergeben(_mandant, jahr))
        {
            return $"Das Jahr {jahr} gibt es für diesen Mandanten bereits.";
        }
        return null;
    }

    public void Anlegen(string eingabe)
    {
        // int.Parse throws FormatException on text that is not a number.
        var jahr = int.Parse(eingabe.Trim());
        var neu = _stamm.LegeJahrAn(_mandant, jahr);
        Geaendert();
        // The list has just been reloaded, so the new Id is present.
        Ausgewaehlt = Jahre.FirstOrDefault(j => j.Id == neu);
    }

    public void Einstellen(Jahreszeile jahr)
    {
        _stamm.SetzeAktuellesJahr(_mandant, jahr.Id);
        Geaendert();
    }

    /// <summary>Wie viele Buchungen in einem Jahr stecken.</summary>
    public int Buchungen(Jahreszeile jahr) => _stamm.AnzahlBuchungen(_mandant, jahr.Id);

    /// <summary>
    /// Ob sich das Jahr löschen lässt. Das eingestellte nicht - sonst ist keines da.
    /// </summary>
    public string? LoeschenNichtMoeglich(Jahreszeile jahr)
    {
        if (!jahr.Eingestellt)
        {
            return null;
        }
        return "Das eingestellte Wirtschaftsjahr kann nicht gelöscht werden. Bitte zuerst auf ein anderes wechseln.";
    }

    public void Loeschen(Jahreszeile jahr)
    {
        _stamm.LoescheJahr(_mandant, jahr.Id);
        // With the selection cleared, Laden falls back to the current year.
        Ausgewaehlt = null;
        Geaendert();
    }

    private void Geaendert()
    {
        WurdeGeaendert = true;
        Laden();
    }
}
