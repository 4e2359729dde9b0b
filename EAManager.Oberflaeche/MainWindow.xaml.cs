/*
 * Code-behind for the main window: it receives its services through the constructor, binds the
 * view model and turns menu clicks, key presses and double clicks into dialogs for vouchers,
 * reports, backup and restore, licensing and master data. Most changing actions first test the
 * write permission through ImLesemodus or Buchen's own check, then need the view model's Rahmen
 * (client Guid, fiscal-year id, start year). After a dialog reports success they call
 * _modell.Laden so lists and sums are rebuilt. Reports pass through MitZeitraum or
 * MitBuchungskreis, which collect a period or a booking circle and hand it to a builder lambda.
 * OnClosing may offer a backup, unless a restore has set _wirdEingespielt.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Input;
using SelveRen.Oberflaeche;
using EAManager.Core;
using EAManager.Core.Auswertungen;
using EAManager.Core.Buchen;
using EAManager.Core.Repositories;
using EAManager.Core.Sicherung;
using EAManager.Lizenz;
using EAManager.ViewModels;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace EAManager.Oberflaeche;

/// <summary>Das Hauptfenster der Anwendung.</summary>
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Binding source of the window; its nullable Rahmen tuple decides whether booking and reports
    /// can run, and Laden refreshes everything shown.
    /// </summary>
    private readonly HauptfensterViewModel _modell;
    private readonly Belegbuchung _buchung;
    private readonly Buchungsvorgaben _vorgaben;
    private readonly StammRepository _stamm;
    private readonly BuchungskreisRepository _kreise;
    private readonly Darstellung _darstellung;
    private readonly Kreisanzeige _kreisanzeige;
    /// <summary>
    /// The open SQLite connection, passed straight to the report calculators, the backup dialog and
    /// the client dialogs.
    /// </summary>
    private readonly SqliteConnection _db;
    private readonly ISchreibrecht _schreibrecht;
    private readonly Sicherungseinstellungen _sicherung;
    /// <summary>
    /// Change tracker; its Geaendert flag is one of the conditions for the backup question when
    /// closing.
    /// </summary>
    private readonly Aenderungsmerker _merker;
    private readonly GrundlagenRepository _grundlagen;

    // Gesetzt, sobald eine Sicherung eingespielt wird.
    // Dann soll beim Beenden nichts mehr gefragt werden.
    private bool _wirdEingespielt;
    /// <summary>
    /// Only read when the About dialog is built, as a snapshot of the licence state.
    /// </summary>
    private readonly Lizenzlage _lizenz;

    public MainWindow(
        HauptfensterViewModel modell,
        Belegbuchung buchung,
        Buchungsvorgaben vorgaben,
        StammRepository stamm,
        BuchungskreisRepository kreise,
        Darstellung darstellung,
        Kreisanzeige kreisanzeige,
        SqliteConnection db,
        ISchreibrecht schreibrecht,
        Lizenzlage lizenz,
        Sicherungseinstellungen sicherung,
        Aenderungsmerker merker,
        GrundlagenRepository grundlagen)
    {
        // Creates the named XAML elements such as Titelleiste and the menu items; every line
        // touching them must come after this call.
        InitializeComponent();
        _modell = modell;
        _buchung = buchung;
        _vorgaben = vorgaben;
        _stamm = stamm;
        _kreise = kreise;
        _darstellung = darstellung;
        _kreisanzeige = kreisanzeige;
        _db = db;
        _schreibrecht = schreibrecht;
        _lizenz = lizenz;
        _sicherung = sicherung;
        _merker = merker;
        _grundlagen = grundlagen;

        // The view model becomes the binding source and is filled by Laden before the window is
        // shown.
        DataContext = modell;
        modell.Laden();

        // Im Lesemodus steht es im Titel.
        if (!schreibrecht.DarfSchreiben)
            Titelleiste.Title = "EA-Manager – Lesemodus";

        // Das Häkchen am Darstellungsmodus muss auch in den Menüs selbst stehen, nicht nur
        // beim allerersten Öffnen. Weil das Design schon beim Programmstart gewählt wird,
        // VOR dem Anzeigen des Fensters, kann eine Markierung, die erst beim Klicken gesetzt
        // wird, im ersten geöffneten Menü noch fehlen.
        Loaded += (_, _) => HaekchenSetzen();
    }

    // Enter öffnet ein neues Belegfenster – außer, die Menüzeile hat den Tastaturfokus.
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Enter without modifiers opens a new voucher, but not while the menu bar holds the
        // keyboard focus, so Enter can still open menu entries there; as a preview event this runs
        // before the focused control sees the key.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None
            && !Menuezeile.IsKeyboardFocusWithin)
        {
            Buchen();
            e.Handled = true;
        }
        // Entf löscht die Zeile, die in einer der beiden Listen den Fokus hat.
        else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None
            && e.OriginalSource is System.Windows.FrameworkElement { DataContext: Core.Modell.Buchungszeile zeile })
        {
            // The row is taken from the DataContext of the element that received the key, so
            // Delete only acts when that element is bound to a Buchungszeile; other keys and
            // targets pass through unchanged.
            Loeschen(zeile);
            e.Handled = true;
        }
        // The base handler runs in every case, also after Handled has been set.
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Same as pressing Enter: Buchen without an id opens an empty voucher.
    /// </summary>
    private void NeuGeklickt(object sender, System.Windows.RoutedEventArgs e) => Buchen();

    /// <summary>
    /// Meldet, wenn gerade nicht geschrieben werden darf. Dann wird am Eingang ausgestiegen.
    /// </summary>
    private bool ImLesemodus(string vorgang)
    {
        // Returns false when writing is allowed so the caller carries on; otherwise the message
        // names the blocked action through vorgang, and the true result makes the caller return at
        // once.
        if (_schreibrecht.DarfSchreiben)
            return false;
        System.Windows.MessageBox.Show(this,
            "Der EA-Manager läuft im Lesemodus – " + vorgang + " ist nicht möglich.\n\n"
            + "Auswerten und Drucken bleibt möglich. Wenden Sie sich für eine Lizenz an SelveRen.",
            "EA-Manager", System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// Passing the row's Id to Buchen opens that voucher for editing instead of a new one.
    /// </summary>
    private void ZeileDoppelklick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The row is the one under the mouse, in whichever list; a double click on the header or
        // on empty space hits no row.
        if (e.OriginalSource is System.Windows.FrameworkElement { DataContext: Core.Modell.Buchungszeile ausgewaehlt })
            Buchen(ausgewaehlt.Id);
    }

    /// <summary>Löscht den Beleg einer Zeile nach einer Rückfrage und lädt Listen und Summen neu.</summary>
    private void Loeschen(Core.Modell.Buchungszeile zeile)
    {
        // The positional pattern fails when Rahmen is null, so without a client the method returns
        // silently, unlike Rahmen(), which shows a message; only the client is needed for
        // deleting.
        if (ImLesemodus("das Löschen einer Buchung") || _modell.Rahmen is not var (mandant, _, _))
            return;
        // The question repeats number, date, text and amount with two decimals; any answer other
        // than Yes leaves the data untouched.
        if (System.Windows.MessageBox.Show(this,
                $"Beleg {zeile.Belegnummer} vom {zeile.Buchungsdatum:dd.MM.yyyy} \"{zeile.Text}\" über {zeile.Betrag:N2} € löschen?",
                "EA-Manager", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.Yes)
            return;
        // Deletes by client and row Id, then reloads so both lists and the sums drop the voucher.
        _buchung.Loeschen(mandant, zeile.Id);
        _modell.Laden();
    }

    /// <summary>
    /// MitZeitraum supplies client, fiscal year and the chosen period; the lambda computes the VAT
    /// reconciliation for Von to Bis and uses the period's Bezeichnung as subtitle.
    /// </summary>
    private void VerprobungGeklickt(object sender, System.Windows.RoutedEventArgs e) =>
        MitZeitraum("UST-Verprobung", (rahmen, bereich) =>
            Reporting.Berichte.Berichtsbau.Verprobung(
                Verprobung.Rechne(_db, rahmen.Mandant, rahmen.Wirtschaftsjahr, bereich.Von, bereich.Bis),
                Berichtsname(rahmen), bereich.Bezeichnung));

    /// <summary>
    /// Same path as the VAT reconciliation, only with the journal calculator and report layout.
    /// </summary>
    private void JournalGeklickt(object sender, System.Windows.RoutedEventArgs e) =>
        MitZeitraum("Journal", (rahmen, bereich) =>
            Reporting.Berichte.Berichtsbau.Journal(
                Journal.Rechne(_db, rahmen.Mandant, rahmen.Wirtschaftsjahr, bereich.Von, bereich.Bis),
                Berichtsname(rahmen), bereich.Bezeichnung));

    /// <summary>
    /// MitBuchungskreis supplies the circle id, null standing for all circles, and the finished
    /// subtitle.
    /// </summary>
    private void KreisauswertungGeklickt(object sender, System.Windows.RoutedEventArgs e) =>
        MitBuchungskreis("Buchungskreis-Auswertung", (rahmen, kreis, bezeichnung) =>
            Reporting.Berichte.Berichtsbau.Kreisauswertung(
                Buchungskreisauswertung.Rechne(_db, rahmen.Mandant, rahmen.Wirtschaftsjahr, kreis),
                Berichtsname(rahmen), bezeichnung));

    /// <summary>
    /// Same path as the circle evaluation, with the detail calculator and layout.
    /// </summary>
    private void DetailsGeklickt(object sender, System.Windows.RoutedEventArgs e) =>
        MitBuchungskreis("Buchungskreis-Details", (rahmen, kreis, bezeichnung) =>
            Reporting.Berichte.Berichtsbau.Details(
                Buchungskreisdetails.Rechne(_db, rahmen.Mandant, rahmen.Wirtschaftsjahr, kreis),
                Berichtsname(rahmen), bezeichnung));

    private void FinanzamtGeklickt(object sender, System.Windows.RoutedEventArgs e)
    {
        // Not routed through MitZeitraum because the start of the range is fixed; only the end is
        // asked for.
        if (Rahmen() is not var (mandant, wirtschaftsjahr, jahr))
            return;
        // The dialog's Von value is not used below; a cancelled dialog returns null and nothing is
        // shown.
        var bereich = Zeitraumfenster.Waehlen(this, "Export Finanzamt – Zeitraum bis", jahr);
        if (bereich is null)
            return;
        // Der Export beginnt stets am 1.1. des Jahres; erhoben wird nur das Ende.
        var von = new DateOnly(jahr, 1, 1);
        // The range runs from 1 January of the start year to the chosen end, and the subtitle
        // shows both ends as dd.MM.yyyy.
        var bericht = Reporting.Berichte.Berichtsbau.Finanzamt(
            Finanzamtexport.Rechne(_db, mandant, wirtschaftsjahr, von, bereich.Bis),
            Berichtsname((mandant, wirtschaftsjahr, jahr)), $"{von:dd.MM.yyyy} bis {bereich.Bis:dd.MM.yyyy}");
        Auswertungsfenster.Zeigen(this, bericht);
    }

    /// <summary>
    /// Asks for no period: the calculation takes the whole fiscal year and the subtitle is "Jahr"
    /// plus the start year.
    /// </summary>
    private void PlusMinusGeklickt(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Rahmen() is not var (mandant, wirtschaftsjahr, jahr))
            return;
        var bericht = Reporting.Berichte.Berichtsbau.PlusMinus(
            PlusMinus.Rechne(_db, mandant, wirtschaftsjahr),
            Berichtsname((mandant, wirtschaftsjahr, jahr)), $"Jahr {jahr}");
        Auswertungsfenster.Zeigen(this, bericht);
    }

    /// <summary>Nimmt den Zeitraum für die jahresbezogenen Auswertungen ab und baut den Bericht.</summary>
    private void MitZeitraum(string titel,
        System.Func<(System.Guid Mandant, long Wirtschaftsjahr, int VonJahr),
            Core.Auswertungen.Zeitraumbereich, Reporting.Berichte.Bericht> bauen)
    {
        // Rahmen() has already shown a message when no client exists, so this only returns.
        if (Rahmen() is not var (mandant, wirtschaftsjahr, jahr))
            return;
        // The dialog title is the report title followed by " – Zeitraum"; cancelling yields null
        // and no report is built.
        var bereich = Zeitraumfenster.Waehlen(this, titel + " – Zeitraum", jahr);
        if (bereich is null)
            return;
        // The builder receives the tuple and the period, and its report is shown in the evaluation
        // window.
        Auswertungsfenster.Zeigen(this, bauen((mandant, wirtschaftsjahr, jahr), bereich));
    }

    /// <summary>Nimmt den Buchungskreis (oder alle) für die Kreisauswertungen ab.</summary>
    private void MitBuchungskreis(string titel,
        System.Func<(System.Guid Mandant, long Wirtschaftsjahr, int VonJahr), long?, string, Reporting.Berichte.Bericht> bauen)
    {
        if (Rahmen() is not var (mandant, wirtschaftsjahr, jahr))
            return;
        // The circles come in the order given by the KuerzelZuerst setting and are mapped to
        // Kreiswahl so the dialog can show their labels.
        var kreise = _buchung.Buchungskreise(mandant, _kreisanzeige.KuerzelZuerst)
            .Select(k => new Kreiswahl(k.Id, k.Anzeige)).ToList();
        // The last argument labels the extra choice that stands for all circles; a cancelled
        // dialog returns null.
        var wahl = Auswahlfenster.Waehlen(this, titel + " – Buchungskreis", kreise,
            k => k.Bezeichnung, "alle Buchungskreise");
        if (wahl is null)
            return;
        // Choosing all gives a null entry and thus a null id to the calculator; for start year J
        // and circle K the subtitle reads "Jahr J – K", otherwise just "Jahr J".
        var eintrag = wahl.Alle ? null : wahl.Eintrag;
        var bezeichnung = eintrag is null ? $"Jahr {jahr}" : $"Jahr {jahr} – {eintrag.Bezeichnung}";
        Auswertungsfenster.Zeigen(this, bauen((mandant, wirtschaftsjahr, jahr), eintrag?.Id, bezeichnung));
    }

    /// <summary>
    /// Der Name des Mandanten, der auf der Auswertung steht.
    /// </summary>
    private string Berichtsname((System.Guid Mandant, long Wirtschaftsjahr, int VonJahr) rahmen)
    {
        // A null or empty name is replaced by a fixed hint text so the report header is never
        // blank.
        string? name = _stamm.GanzerName(rahmen.Mandant);
        return string.IsNullOrEmpty(name) ? "In den Stammdaten wurde noch kein Name eingetragen" : name;
    }

    /// <summary>Der jetzt gewählte Mandant mit Wirtschaftsjahr – sonst ein Hinweis, und null.</summary>
    private (System.Guid Mandant, long Wirtschaftsjahr, int VonJahr)? Rahmen()
    {
        // Returns the view model's tuple unchanged; when it is null the message is shown without
        // an owner window and null is returned.
        if (_modell.Rahmen is { } r)
            return r;
        System.Windows.MessageBox.Show("Es ist noch kein Mandant mit Wirtschaftsjahr eingerichtet.",
            "EA-Manager", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        return null;
    }

    /// <summary>
    /// Close runs OnClosing, so the backup question applies here as well.
    /// </summary>
    private void BeendenGeklickt(object sender, System.Windows.RoutedEventArgs e) => Close();

    // ---- Datei -------------------------------------------------------------

    private void DatensicherungGeklickt(object sender, System.Windows.RoutedEventArgs e) =>
        Sicherungsfenster.Zeigen(this, _db, _sicherung, _merker);

    /// <summary>
    /// Eine Sicherung wieder einspielen.
    ///
    /// Die Datei wird gewählt und geprüft, der jetzige Stand gesichert – und dann übernimmt
    /// <see cref="App.SicherungEinspielen"/>.
    /// </summary>
    private void EinspielenGeklickt(object sender, System.Windows.RoutedEventArgs e)
    {
        // Restoring overwrites the data, so read-only mode stops it before any dialog opens.
        if (ImLesemodus("das Einspielen einer Sicherung"))
            return;

        // The file dialog starts in the configured backup folder and only offers zip files that
        // exist.
        var dialog = new OpenFileDialog
        {
            Title = "Sicherung wählen",
            Filter = "EA-Manager-Sicherung (*.zip)|*.zip",
            CheckFileExists = true,
            InitialDirectory = _sicherung.Ziel,
        };
        // ShowDialog returns a nullable bool; both false and null count as cancelled.
        if (dialog.ShowDialog(this) != true)
            return;

        Sicherungsumschlag umschlag;
        try
        {
            // Lesen reads and checks the archive; a Sicherungsfehler is shown as a warning and
            // ends the restore, other exception types are not caught here.
            umschlag = Datensicherung.Lesen(dialog.FileName);
        }
        catch (Sicherungsfehler fehler)
        {
            Sicherungsfenster.Melden(this, fehler.Message, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The confirmation shows the backup's creation time; only Yes continues.
        if (!EinspielenBestaetigt(umschlag))
            return;

        // Jetzigen Stand erst sichern – sonst ist die Buchung seit der letzten Sicherung fort.
        if (Sicherungsfenster.Sofort(this, _db, _sicherung, _merker) is null
            && !TrotzdemEinspielen())
            return;

        // Set before handing over to the application so that OnClosing, reached when the program
        // shuts down for the restart, asks no backup question.
        _wirdEingespielt = true;
        ((App)System.Windows.Application.Current).SicherungEinspielen(dialog.FileName);
    }

    /// <summary>
    /// Formats the creation time of the envelope as date and as hours and minutes; only the Yes
    /// button returns true.
    /// </summary>
    private bool EinspielenBestaetigt(Sicherungsumschlag umschlag) =>
        System.Windows.MessageBox.Show(this,
            $"Die Sicherung vom {umschlag.Erzeugt:dd.MM.yyyy} um {umschlag.Erzeugt:HH:mm} Uhr "
            + "wird eingespielt.\n\n"
            + "Alles, was seither gebucht oder geändert wurde, geht dabei verloren. "
            + "Vom jetzigen Stand wird deshalb zuerst eine Sicherung angelegt.\n\n"
            + "Der EA-Manager beendet sich danach und startet neu.\n\n"
            + "Fortfahren?",
            "EA-Manager – Sicherung einspielen",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
        == System.Windows.MessageBoxResult.Yes;

    // ---- Lizenz ------------------------------------------------------------

    private void LizenzanforderungGeklickt(object sender, System.Windows.RoutedEventArgs e)
    {
        // The suggested file name contains the machine name, so request files from several
        // computers can be told apart.
        var datei = new SaveFileDialog
        {
            Title = "Lizenzanforderung speichern",
            FileName = "Lizenzanforderung " + System.Environment.MachineName + ".txt",
            Filter = "Textdatei (*.txt)|*.txt",
            DefaultExt = ".txt",
            AddExtension = true,
        };
        // Cancelling the save dialog ends the method without writing anything.
        if (datei.ShowDialog(this) != true)
            return;

        try
        {
            // The request text comes from an Offlinelizenz over a fresh store; any exception while
            // building or writing it is reported and skips the success message.
            System.IO.File.WriteAllText(datei.FileName, new Lizenz.Offlinelizenz(Lizenzablage()).Anforderung());
        }
        catch (System.Exception fehler)
        {
            Sicherungsfenster.Melden(this, "Die Anforderung konnte nicht gespeichert werden.\n\n" + fehler.Message,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Only reached after a successful write; it shows the full path of the saved file.
        System.Windows.MessageBox.Show(this,
            "Die Anforderung wurde gespeichert:\n\n    " + datei.FileName + "\n\n"
            + "Bitte senden Sie diese Datei an SelveRen. Zurück kommt eine Lizenzdatei, "
            + "die Sie unter Datei – Lizenzdatei einlesen übernehmen.",
            "EA-Manager – Lizenzanforderung", System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    private void LizenzdateiGeklickt(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only existing files with the .lizenz extension can be chosen.
        var datei = new OpenFileDialog
        {
            Title = "Lizenzdatei wählen",
            Filter = "Lizenzdatei (*.lizenz)|*.lizenz",
            CheckFileExists = true,
        };
        if (datei.ShowDialog(this) != true)
            return;

        string inhalt;
        // Any read error is reported and ends the method before the licence logic is touched.
        try { inhalt = System.IO.File.ReadAllText(datei.FileName); }
        catch (System.Exception fehler)
        {
            Sicherungsfenster.Melden(this, "Die Lizenzdatei konnte nicht gelesen werden.\n\n" + fehler.Message,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The result carries the message text and a success flag; the flag only chooses the icon,
        // Information on success and Warning otherwise.
        var ergebnis = new Lizenz.Offlinelizenz(Lizenzablage()).Einlesen(inhalt);
        System.Windows.MessageBox.Show(this, ergebnis.Meldung, "EA-Manager – Lizenzdatei",
            System.Windows.MessageBoxButton.OK,
            ergebnis.Gelungen ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
    }

    /// <summary>
    /// Builds a new store wrapper over the same repository on each call, so both licence actions
    /// work on the same stored data.
    /// </summary>
    private Lizenz.Grundlagenablage Lizenzablage() => new Lizenz.Grundlagenablage(_grundlagen);

    /// <summary>Sichern ist daneben gegangen. Einspielen trotzdem – wirklich?</summary>
    private bool TrotzdemEinspielen() =>
        System.Windows.MessageBox.Show(this,
            "Vom jetzigen Stand konnte keine Sicherung angelegt werden.\n\n"
            + "Wird jetzt trotzdem eingespielt, ist der jetzige Stand unwiederbringlich verloren.\n\n"
            + "Trotzdem einspielen?",
            "EA-Manager – Sicherung einspielen",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No)
        == System.Windows.MessageBoxResult.Yes;

    // ---- Sicherung beim Beenden --------------------------------------------

    /// <summary>
    /// Fragt beim Beenden, ob noch gesichert werden soll – und nur dann, wenn seit der letzten
    /// Sicherung etwas geändert wurde und heute noch nicht gefragt wurde.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The base call goes first so handlers attached to Closing can cancel; a cancelled close,
        // a running restore or no need to ask ends the method and lets the window close.
        base.OnClosing(e);
        if (e.Cancel || _wirdEingespielt || !SollFragen())
            return;

        // Recorded before anything is shown, so even a declined question or an unreachable folder
        // prevents a second question on the same day.
        _sicherung.ZuletztGefragt = DateOnly.FromDateTime(DateTime.Now);

        // With the folder unreachable only a warning appears and closing goes on.
        if (!Zielerreichbar())
        {
            Sicherungsfenster.Melden(this,
                "Seit der letzten Datensicherung wurde gebucht, aber der Sicherungsordner ist nicht "
                + "erreichbar:\n\n" + _sicherung.Ziel + "\n\n"
                + "Bitte sichern Sie über „Datei – Datensicherung“, sobald er wieder da ist.",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // On Yes a backup is made; its result is not checked and the window closes either way.
        if (System.Windows.MessageBox.Show(this,
            "Seit der letzten Datensicherung wurde gebucht.\n\nJetzt sichern?",
            "EA-Manager – Datensicherung",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            == System.Windows.MessageBoxResult.Yes)
        {
            Sicherungsfenster.Sofort(this, _db, _sicherung, _merker);
        }
    }

    /// <summary>
    /// All four must hold: writing allowed, changes since the last backup, the option switched on,
    /// and not yet asked today; a question earlier today makes ZuletztGefragt equal today and the
    /// result false.
    /// </summary>
    private bool SollFragen() =>
        _schreibrecht.DarfSchreiben
        && _merker.Geaendert
        && _sicherung.BeimBeendenFragen
        && _sicherung.ZuletztGefragt != DateOnly.FromDateTime(DateTime.Now);

    // Ein leeres Ziel gilt als erreichbar. Sonst muss der Ordner selbst oder der Ordner
    // darüber vorhanden sein.
    private bool Zielerreichbar()
    {
        // An empty target counts as reachable, so no warning is raised for it.
        if (_sicherung.Ziel.Length == 0)
            return true;
        try
        {
            // The folder itself or its parent must exist; for a target D:\Sicherung\EA that does
            // not exist yet, an existing D:\Sicherung is enough.
            return Directory.Exists(_sicherung.Ziel)
                || Directory.Exists(Path.GetDirectoryName(_sicherung.Ziel));
        }
        catch (Exception)
        {
            // Any exception while checking the path counts as unreachable.
            return false;
        }
    }

    private void StammdatenGeklickt(object sender, System.Windows.RoutedEventArgs e)
    {
        // Uses AktiverMandant instead of Rahmen, so master data can be edited before a fiscal year
        // exists.
        if (ImLesemodus("das Bearbeiten der Stammdaten"))
            return;
        Core.Repositories.Mandant? mandant = _stamm.AktiverMandant();
        if (mandant is null)
        {
            System.Windows.MessageBox.Show("Es ist noch kein Mandant eingerichtet.",
                "EA-Manager", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        var modell = new StammdatenViewModel(_stamm, mandant.Id, mandant.Bezeichnung);
        // Reloads only when the dialog reports a change, since the name under the title may have
        // changed.
        if (Stammdatenfenster.Zeigen(this, modell))
            _modell.Laden();  // Der Name unter dem Fenstertitel kann sich geändert haben.
    }

    private void MandantenGeklickt(object sender, System.Windows.RoutedEventArgs e)
    {
        if (ImLesemodus("die Mandantenverwaltung"))
            return;
        // The client dialog gets the connection and the write permission in addition to the
        // repository.
        var modell = new MandantenViewModel(_stamm, _db, _schreibrecht);
        if (Mandantenfenster.Zeigen(this, modell))
            _modell.Laden();  // Ein anderer Mandant kann der einzige sein – Wirtschaftsjahr und Name ziehen nach.
    }

    // ---- Mandantenimport ----------------------------------------------------

    private void ImportGeklickt(object sender, System.Windows.RoutedEventArgs e) => Importieren();

    /// <summary>
    /// Übernimmt einen Mandanten aus der gewählten Datenbank. Ohne Angabe fragt das Fenster selbst.
    /// </summary>
    internal void Importieren(string? quelle = null)
    {
        // Callable from elsewhere in the assembly; with a null source the import window asks for
        // the database itself.
        if (ImLesemodus("der Mandantenimport"))
            return;
        // The change tracker is passed on, so an import counts as a change for the backup question
        // when closing.
        var modell = new MandantenimportViewModel(_db, _stamm, _schreibrecht, _merker);
        // Reloads only after a completed import.
        if (Importfenster.Zeigen(this, modell, quelle))
            _modell.Laden();
    }

    // ---- Wirtschaftsjahre ---------------------------------------------------

    private void WirtschaftsjahreGeklickt(object sender, System.Windows.RoutedEventArgs e)
    {
        // Same pattern as the master data: active client instead of Rahmen, because fiscal years
        // are created here.
        if (ImLesemodus("das Bearbeiten der Wirtschaftsjahre"))
            return;
        Core.Repositories.Mandant? mandant = _stamm.AktiverMandant();
        if (mandant is null)
        {
            System.Windows.MessageBox.Show("Es ist noch kein Mandant eingerichtet. Wirtschaftsjahre hängen am Mandanten.",
                "EA-Manager", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // The dialog works on the active client's id and shows its label.
        var modell = new WirtschaftsjahreViewModel(_stamm, mandant.Id, mandant.Bezeichnung);
        if (Wirtschaftsjahrfenster.Zeigen(this, modell))
            _modell.Laden();  // Das Wirtschaftsjahr-Feld unter dem Titel zieht nach.
    }

    // ---- Buchungskreise -----------------------------------------------------

    private void BuchungskreiseGeklickt(object sender, System.Windows.RoutedEventArgs e)
    {
        if (ImLesemodus("das Bearbeiten der Buchungskreise"))
            return;
        Core.Repositories.Mandant? mandant = _stamm.AktiverMandant();
        if (mandant is null)
        {
            System.Windows.MessageBox.Show("Es ist noch kein Mandant eingerichtet. Buchungskreise hängen am Mandanten.",
                "EA-Manager", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // The circle dialog gets the display order setting, so labels appear in the same order as
        // elsewhere.
        var modell = new BuchungskreiseViewModel(
            _kreise, mandant.Id, mandant.Bezeichnung, _kreisanzeige.KuerzelZuerst);
        if (Buchungskreisfenster.Zeigen(this, modell))
            _modell.Laden();
    }

    // ---- Darstellung und Anzeige -------------------------------------------

    private void DarstellungGeklickt(object sender, System.Windows.RoutedEventArgs e)
    {
        // The clicked menu item's Tag must hold the name of a Darstellungsart member, such as
        // "Dunkel"; another sender, a missing tag or a name that fails to parse changes nothing.
        if (sender is System.Windows.Controls.MenuItem eintrag
            && eintrag.Tag is string name
            && Enum.TryParse(name, out Darstellungsart art))
        {
            // The mode is applied first so that HaekchenSetzen reads the new value.
            _darstellung.Waehlen(art);
            HaekchenSetzen();
        }
    }

    private void KuerzelZuerstGeklickt(object sender, System.Windows.RoutedEventArgs e)
    {
        // The setting takes the menu item's current IsChecked state, and the marks are then set
        // again from the setting.
        _kreisanzeige.KuerzelZuerst = KuerzelZuerstPunkt.IsChecked;
        HaekchenSetzen();
    }

    /// <summary>
    /// Die Häkchen in den Menüs nachziehen. WPF setzt namensgleiche Auswahlgruppen nicht von
    /// selbst ab: alle aus, das gewählte ein.
    /// </summary>
    private void HaekchenSetzen()
    {
        // Each of the three items is set on its own, so exactly the one matching the chosen mode
        // shows a check mark.
        DarstellungSystem.IsChecked = _darstellung.Gewaehlt == Darstellungsart.System;
        DarstellungHell.IsChecked = _darstellung.Gewaehlt == Darstellungsart.Hell;
        DarstellungDunkel.IsChecked = _darstellung.Gewaehlt == Darstellungsart.Dunkel;
        // Mirrors the setting back onto its menu item, which keeps both in step after startup too.
        KuerzelZuerstPunkt.IsChecked = _kreisanzeige.KuerzelZuerst;
    }

    /// <summary>
    /// Program data and licence data are built separately and shown together in one dialog.
    /// </summary>
    private void UeberGeklickt(object sender, System.Windows.RoutedEventArgs e) =>
        Infofenster.Zeigen(this, Programmangaben(), Lizenzangaben());

    /// <summary>Name, Fassung, Beschreibung – der gehört zum Programm, nicht zur Lizenz.</summary>
    private Programminfo Programmangaben() => new()
    {
        Name = "EA-Manager",
        Beschreibung = "Einnahmen-Ausgaben-Rechnung",
        // Die eigene Fassung, nicht die des Laufzeitpakets.
        Fassung = Programminfo.FassungVon(GetType().Assembly),
        Symbol = Programminfo.SymbolLaden(new System.Uri("pack://application:,,,/ea-manager.ico"), 128),
    };

    /// <summary>
    /// Copies the licence state as it is at the time of the call.
    /// </summary>
    private Lizenzanzeige Lizenzangaben() => new()
    {
        Zustand = _lizenz.Zustand,
        Lizenznummer = _lizenz.Lizenznummer,
        Lizenzart = _lizenz.Lizenzart,
        GueltigBis = _lizenz.GueltigBis,
        AusZwischenspeicher = _lizenz.AusZwischenspeicher,
        Kennung = _lizenz.Kennung,
        Registrierungsadresse = _lizenz.Registrierungsadresse,
    };

    // ---- Neuerungsmeldung ---------------------------------------------------

    private void NeuerungenGeklickt(object sender, System.Windows.RoutedEventArgs e)
    {
        // Opening the news also hides the notice bar.
        Neuerungsleiste.Visibility = System.Windows.Visibility.Collapsed;
        // The news come from an embedded file and are shown for the installed version.
        Neuerungsfenster.Zeigen(this, "EA-Manager", Neuerungsdatei.Eingebettet(), Versionsnummer.Installiert());
    }

    private void NeuerungsleisteSchliessen(object sender, System.Windows.RoutedEventArgs e) =>
        Neuerungsleiste.Visibility = System.Windows.Visibility.Collapsed;

    internal void NeuerungsleisteOeffnen()
    {
        // The title names the installed version in its display form; the bar stays visible until
        // closed or opened.
        Neuerungstitel.Text = "Der EA-Manager wurde auf Version "
            + Versionsnummer.Anzeige(Versionsnummer.Installiert()) + " aktualisiert.";
        Neuerungsleiste.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// A null bearbeiten opens a new voucher; otherwise it is the Id of the booking to edit.
    /// </summary>
    private void Buchen(long? bearbeiten = null)
    {
        // Im Lesemodus werden gar keine Belegfenster aufgemacht.
        if (!_schreibrecht.DarfSchreiben)
        {
            System.Windows.MessageBox.Show(this,
                "Der EA-Manager läuft im Lesemodus – es können keine Belege erfasst oder geändert werden.\n\n"
                + "Auswerten und Drucken bleibt möglich. Wenden Sie sich für eine Lizenz an SelveRen.",
                "EA-Manager", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        // Unlike Loeschen, a missing client or fiscal year is reported here.
        if (_modell.Rahmen is not var (mandant, wirtschaftsjahr, vonJahr))
        {
            System.Windows.MessageBox.Show("Es ist noch kein Mandant mit Wirtschaftsjahr eingerichtet.",
                "EA-Manager", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // Only existence matters, so the display order argument is irrelevant; with no circle a
        // voucher could not be booked.
        if (!_buchung.Buchungskreise(mandant, false).Any())
        {
            System.Windows.MessageBox.Show("Für diesen Mandanten ist noch kein Buchungskreis angelegt. "
                + "Ohne Buchungskreis lässt sich nicht buchen.",
                "EA-Manager", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // The voucher dialog is modal and owned by the main window; it gets the services, the full
        // Rahmen, the id to edit and the display order.
        var fenster = new Belegfenster(new BelegViewModel(
            _buchung, _vorgaben, _stamm, mandant, wirtschaftsjahr, vonJahr, bearbeiten, _kreisanzeige.KuerzelZuerst))
        {
            Owner = this,
        };
        fenster.ShowDialog();

        // Reloads only when something was booked, so a cancelled voucher causes no reload.
        if (fenster.WurdeGebucht)
            _modell.Laden();
    }

    /// <summary>
    /// Pairs a circle's id with its display label for the selection dialog.
    /// </summary>
    private sealed record Kreiswahl(long Id, string Bezeichnung);
}
