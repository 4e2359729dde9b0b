using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using EAManager.Core;
using EAManager.Core.Buchen;
using EAManager.Core.Modell;
using EAManager.Core.Repositories;

namespace EAManager.ViewModels;

/// <summary>
/// Erfasst oder bearbeitet eine Buchung.
/// </summary>
public sealed partial class BelegViewModel : ObservableObject
{
    private readonly Belegbuchung _buchung;
    private readonly Buchungsvorgaben _vorgaben;
    private readonly Guid _mandant;
    private readonly long _zeitraum;
    private long _id;

    public BelegViewModel(
        Belegbuchung buchung,
        Buchungsvorgaben vorgaben,
        StammRepository stamm,
        Guid mandant,
        long zeitraum,
        int jahr,
        long? bearbeiten = null,
        bool kuerzelZuerst = false)
    {
        _buchung = buchung;
        _vorgaben = vorgaben;
        _mandant = mandant;
        _zeitraum = zeitraum;
        Jahr = jahr;
        // The allowed date range is the calendar year of jahr, checked in Beanstandung and used to
        // clamp dates in NeuBeginnen.
        FruehestesDatum = new DateOnly(jahr, 1, 1);
        SpaetestesDatum = new DateOnly(jahr, 12, 31);

        var deutsch = stamm.BuchtNachDeutschemRecht(mandant);
        foreach (var satz in EAManager.Core.Steuersatz.Angeboten(jahr, deutsch))
        {
            Steuersaetze.Add(satz);
        }

        foreach (var kreis in buchung.Buchungskreise(mandant, kuerzelZuerst))
        {
            Buchungskreise.Add(kreis);
        }

        foreach (var text in buchung.Buchungstexte(mandant, zeitraum))
        {
            Textvorschlaege.Add(text);
        }

        // Editing loads the stored entry with its id; otherwise a new entry starts from the saved
        // defaults. Both need the category list filled first.
        if (bearbeiten is { } id)
        {
            Uebernehmen(buchung.Laden(mandant, id));
        }
        else
        {
            NeuBeginnen(vorgaben.Lesen(mandant));
        }
    }

    /// <summary>Die als gültig erkannten Steuersätze des Jahres.</summary>
    public ObservableCollection<decimal> Steuersaetze { get; } = new();

    /// <summary>Die Buchungskreise.</summary>
    public ObservableCollection<Buchungskreis> Buchungskreise { get; } = new();

    /// <summary>Bereits verwendete Buchungstexte als Vorschlag.</summary>
    public ObservableCollection<string> Textvorschlaege { get; } = new();

    /// <summary>Wirtschaftsjahr, in dem die Buchung liegen wird.</summary>
    public int Jahr { get; }

    /// <summary>Frühestes zulässiges Datum.</summary>
    public DateOnly FruehestesDatum { get; }

    /// <summary>Spätestes zulässiges Datum.</summary>
    public DateOnly SpaetestesDatum { get; }

    /// <summary>
    /// Die Buchung ist noch nicht gespeichert.
    /// </summary>
    public bool IstNeu => _id == 0;

    /// <summary>Überschrift des Formulars.</summary>
    public string Titel => IstNeu ? "Neue Buchung" : "Buchung bearbeiten";

    /// <summary>Datum des Geschäftsvorfalls.</summary>
    [ObservableProperty]
    private DateOnly _buchungsdatum;

    /// <summary>Belegnummer innerhalb des Zeitraums.</summary>
    [ObservableProperty]
    private int _belegnummer;

    /// <summary>Bezeichnung des Vorfalls.</summary>
    [ObservableProperty]
    private string _text = string.Empty;

    /// <summary>Steuersatz in Prozent.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Steuervorschau))]
    private decimal _steuersatz;

    /// <summary>
    /// Buchungsbetrag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Steuervorschau))]
    private decimal? _betrag;

    /// <summary>Der Buchungskreis.</summary>
    [ObservableProperty]
    private Buchungskreis? _buchungskreis;

    /// <summary>Grund, warum die Eingabe nicht gespeichert wurde.</summary>
    [ObservableProperty]
    private string? _hinweis;

    /// <summary>Einnahme oder Ausgabe.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IstAusgabe))]
    [NotifyPropertyChangedFor(nameof(KennzeichenMoeglich))]
    [NotifyPropertyChangedFor(nameof(BetragBeschriftung))]
    [NotifyPropertyChangedFor(nameof(Steuervorschau))]
    private bool _istEinnahme = true;

    /// <summary>
    /// Two-way alias of IstEinnahme for a second radio button; setting it to false makes the entry
    /// income.
    /// </summary>
    public bool IstAusgabe
    {
        get => !IstEinnahme;
        set => IstEinnahme = !value;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BetragBeschriftung))]
    [NotifyPropertyChangedFor(nameof(Steuervorschau))]
    private bool _istEU;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BetragBeschriftung))]
    [NotifyPropertyChangedFor(nameof(Steuervorschau))]
    private bool _istDrittland;

    [ObservableProperty]
    private bool _istKfz;

    [ObservableProperty]
    private bool _istGebaeude;

    /// <summary>
    /// The EU, non-EU, vehicle and building flags only apply to expenses; OnIstEinnahmeChanged
    /// clears them when the entry turns into income.
    /// </summary>
    public bool KennzeichenMoeglich => !IstEinnahme;

    public string BetragBeschriftung =>
        Entwurf.BetragIstNetto ? "(Netto)" : "(Brutto)";

    /// <summary>Zeigt, welcher Steuerbetrag aus dem angegebenen Betrag hervorgeht.</summary>
    public string Steuervorschau
    {
        get
        {
            if (Betrag is not { } betrag)
            {
                return string.Empty;
            }

            // Arm order matters: the import-tax and intra-EU arms come before the zero-rate arm, so
            // they still show a figure at 0 %. Only ordinary income and expenses fall through to
            // "keine Steuer". For an intra-EU purchase the tax is added on top, for example 100 at
            // 20 % gives 20.00 for each of output and input tax.
            return Entwurf.Art switch
            {
                Buchungsart.Einfuhrumsatzsteuer =>
                    $"Einfuhrumsatzsteuer {betrag:N2} €",
                Buchungsart.Innergemeinschaftlich =>
                    $"USt und VSt je {Geld.AufCent(betrag * Steuersatz / 100):N2} €",
                _ when Steuersatz == 0m => "keine Steuer",
                Buchungsart.Einnahme =>
                    $"davon USt {Steuerrechner.EnthalteneSteuer(betrag, Steuersatz):N2} €",
                _ =>
                    $"davon VSt {Steuerrechner.EnthalteneSteuer(betrag, Steuersatz):N2} €",
            };
        }
    }

    /// <summary>
    /// Built fresh on every read, so it always mirrors the current field values; callers such as
    /// the preview and the label depend on that and must not cache it. A missing amount becomes 0
    /// and a missing category becomes id 0, which is why Speichern checks Beanstandung before
    /// saving this.
    /// </summary>
    private Beleg Entwurf => new()
    {
        Id = _id,
        Mandant = _mandant,
        Zeitraum = _zeitraum,
        Buchungsdatum = Buchungsdatum,
        Belegnummer = Belegnummer,
        Steuersatz = Steuersatz,
        Betrag = Betrag ?? 0m,
        Text = Text,
        Buchungskreis = Buchungskreis?.Id ?? 0,
        IstEinnahme = IstEinnahme,
        IstEU = IstEU,
        IstDrittland = IstDrittland,
        IstKfz = IstKfz,
        IstGebaeude = IstGebaeude,
    };

    /// <summary>Grund, warum die Eingabe so noch nicht gespeichert werden darf.</summary>
    public string? Beanstandung()
    {
        if (Betrag is null)
        {
            return "Bitte einen Betrag angeben.";
        }

        if (Buchungskreis is null)
        {
            return "Bitte einen Buchungskreis wählen. Bei Bedarf lässt sich ein neuer anlegen.";
        }

        if (Buchungsdatum < FruehestesDatum || Buchungsdatum > SpaetestesDatum)
        {
            return $"Das Buchungsdatum muss im Wirtschaftsjahr {Jahr} liegen.";
        }

        return null;
    }

    /// <summary>
    /// Speichert die Eingabe. Mit <paramref name="weiterbuchen"/> bleiben
    /// Steuersatz und Text für die nächste Buchung erhalten.
    /// </summary>
    public bool Speichern(bool weiterbuchen)
    {
        Hinweis = Beanstandung();
        if (Hinweis is not null)
        {
            return false;
        }

        // The entry is written before the defaults, so a failing save leaves the previous defaults
        // as they were.
        _buchung.Speichern(Entwurf);

        // Category, date and direction are always kept for the next entry. Tax rate and text are
        // only kept when continuing, otherwise null so NeuBeginnen falls back to 0 and empty text.
        _vorgaben.Schreiben(_mandant, new Vorgabe
        {
            Buchungskreis = Buchungskreis!.Id,
            Belegdatum = Buchungsdatum,
            Steuersatz = weiterbuchen ? Steuersatz : null,
            Text = weiterbuchen ? Text : null,
            IstEinnahme = IstEinnahme,
        });

        if (weiterbuchen)
        {
            // Reading the defaults back and rebuilding resets _id to 0, so the next save creates a
            // new entry instead of overwriting this one.
            NeuBeginnen(_vorgaben.Lesen(_mandant));
        }

        return true;
    }

    private void NeuBeginnen(Vorgabe vorgabe)
    {
        _id = 0;
        var datum = vorgabe.Belegdatum ?? DateOnly.FromDateTime(DateTime.Today);
        // A remembered date or today's date outside the fiscal year would fail Beanstandung, so it
        // is replaced with January 1 of that year.
        Buchungsdatum = datum < FruehestesDatum || datum > SpaetestesDatum
            ? FruehestesDatum
            : datum;
        Belegnummer = _buchung.NaechsteBelegnummer(_mandant, _zeitraum);

        // Setting income here runs OnIstEinnahmeChanged, which may clear the flags. The four lines
        // after it clear them in every case, including for expenses.
        IstEinnahme = vorgabe.IstEinnahme;
        IstEU = false;
        IstDrittland = false;
        IstKfz = false;
        IstGebaeude = false;
        Steuersatz = vorgabe.Steuersatz ?? 0;
        Text = vorgabe.Text ?? string.Empty;
        Betrag = null;
        // If the remembered category no longer exists, the first category is used; with an empty
        // list this stays null.
        Buchungskreis = Buchungskreise.FirstOrDefault(k => k.Id == vorgabe.Buchungskreis)
                        ?? Buchungskreise.FirstOrDefault();

        // These values come from _id or have no generated change notice of their own, so they are
        // raised by hand.
        OnPropertyChanged(nameof(IstNeu));
        OnPropertyChanged(nameof(Titel));
        OnPropertyChanged(nameof(KennzeichenMoeglich));
    }

    private void Uebernehmen(Beleg beleg)
    {
        _id = beleg.Id;
        Buchungsdatum = beleg.Buchungsdatum;
        Belegnummer = beleg.Belegnummer;
        Text = beleg.Text;
        Betrag = beleg.Betrag;
        IstEinnahme = beleg.IstEinnahme;
        IstEU = beleg.IstEU;
        IstDrittland = beleg.IstDrittland;
        IstKfz = beleg.IstKfz;
        IstGebaeude = beleg.IstGebaeude;
        // The rate comes after the flags, whose handlers set 20 or 0 and would overwrite it.
        Steuersatz = beleg.Steuersatz;
        // If the stored category is not in the list, this stays null and saving is refused until
        // one is chosen.
        Buchungskreis = Buchungskreise.FirstOrDefault(k => k.Id == beleg.Buchungskreis);

        OnPropertyChanged(nameof(IstNeu));
        OnPropertyChanged(nameof(Titel));
        OnPropertyChanged(nameof(KennzeichenMoeglich));
    }

    /// <summary>
    /// Only switching to income clears the flags. Switching to expense leaves them alone.
    /// </summary>
    partial void OnIstEinnahmeChanged(bool value)
    {
        if (!value)
        {
            return;
        }

        IstEU = false;
        IstDrittland = false;
        IstKfz = false;
        IstGebaeude = false;
    }

    /// <summary>
    /// EU and non-EU exclude each other, and either one clears vehicle and building. EU sets the
    /// rate to 20, non-EU sets it to 0. A loaded entry passes through these handlers too; Uebernehmen
    /// sets the stored rate after the flags, so it is kept.
    /// </summary>
    partial void OnIstEUChanged(bool value)
    {
        if (!value)
        {
            return;
        }

        IstDrittland = false;
        IstKfz = false;
        IstGebaeude = false;
        Steuersatz = 20m;
    }

    partial void OnIstDrittlandChanged(bool value)
    {
        if (!value)
        {
            return;
        }

        IstEU = false;
        IstKfz = false;
        IstGebaeude = false;
        Steuersatz = 0m;
    }

    /// <summary>
    /// Vehicle and building exclude each other; setting one to true clears the other.
    /// </summary>
    partial void OnIstKfzChanged(bool value)
    {
        if (value)
        {
            IstGebaeude = false;
        }
    }

    partial void OnIstGebaeudeChanged(bool value)
    {
        if (value)
        {
            IstKfz = false;
        }
    }
}
