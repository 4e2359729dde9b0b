/*
 * A dialog for managing Mandanten on top of a MandantenViewModel. Every action first fetches the
 * Mandant marked in the model, or shows a hint, and then asks the user through an input dialog or
 * message boxes. Only after that does it call the matching model method. The static Zeigen opens
 * the window modally and, once it closes, returns the model's own change flag. Export builds a
 * package from the model, writes it with Paketdatei and reports either the counts or the exception
 * message.
 */
using System.Windows;
using System.Windows.Input;
using EAManager.Core.Austausch;
using EAManager.Core.Repositories;
using EAManager.ViewModels;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace EAManager.Oberflaeche;

/// <summary>
/// Mandanten: anlegen, wechseln, umbenennen, löschen, exportieren.
/// </summary>
public partial class Mandantenfenster : FluentWindow {
    private readonly MandantenViewModel _modell;

    private Mandantenfenster(MandantenViewModel modell) {
        InitializeComponent();
        _modell = modell;
        DataContext = modell;
        // The list is loaded in the constructor, before ShowDialog, so the window opens already
        // filled.
        modell.Laden();
        Loaded += (_, _) => Liste.Focus();
    }

    /// <summary>Gibt zurück, ob etwas geändert wurde.</summary>
    public static bool Zeigen(Window? besitzer, MandantenViewModel modell) {
        new Mandantenfenster(modell) { Owner = besitzer }.ShowDialog();
        // The result comes from the model, not from the window, so it covers every change the
        // model recorded while the dialog was open.
        return modell.WurdeGeaendert;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e) {
        // Because this runs in the preview phase, Escape closes the window whichever control has
        // focus, and Handled stops the key from going further.
        if (e.Key == Key.Escape) {
            Close();
            e.Handled = true;
        }
        base.OnPreviewKeyDown(e);
    }
    private void SchliessenGeklickt(object sender, RoutedEventArgs e) => Close();

    private void AnlegenGeklickt(object sender, RoutedEventArgs e) {
        string? name = Eingabefenster.Fragen(this, "Neuer Mandant",
            "Bezeichnung des Mandanten", "", "Anlegen",
            text => _modell.Beanstandung(text, null));
        // A null answer ends the action with no change to the model.
        if (name is null) return;
        _modell.Anlegen(name);
    }

    private void UmbenennenGeklickt(object sender, RoutedEventArgs e) {
        Mandant? m = Markiert();
        if (m is null) return;
        string? name = Eingabefenster.Fragen(this, "Mandant umbenennen",
            "Bezeichnung des Mandanten", m.Bezeichnung, "Umbenennen",
            text => _modell.Beanstandung(text, m.Id));
        if (name is null) return;
        _modell.Umbenennen(m, name);
    }

    private void AktivierenGeklickt(object sender, RoutedEventArgs e) => Wechseln();
    private void ZeileDoppelklick(object sender, MouseButtonEventArgs e) => Wechseln();

    private void Wechseln() {
        Mandant? m = Markiert();
        // An already active Mandant is skipped, so double-clicking its row does nothing.
        if (m is null || m.Aktiv) return;
        _modell.Aktivieren(m);
    }

    private void LoeschenGeklickt(object sender, RoutedEventArgs e) {
        Mandant? m = Markiert();
        if (m is null) return;

        // A non-null text is the reason deletion is refused; it is shown as information and
        // nothing is deleted.
        string? nein = _modell.LoeschenNichtMoeglich(m);
        if (nein is not null) {
            MessageBox.Show(nein, "EA-Manager",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Two separate Yes/No questions guard the deletion, and No at either one stops it.
        if (!Nachgefragt($"Soll der Mandant\n\n{m.Bezeichnung}\n\nwirklich gelöscht werden?"))
            return;
        if (!Nachgefragt($"Mit dem Mandanten\n\n{m.Bezeichnung}\n\ngehen alle Buchungen, " +
            "Buchungskreise und Wirtschaftsjahre verloren.\n\nEs gibt kein Zurück. Wirklich endgültig löschen?"))
            return;
        _modell.Loeschen(m);
    }

    private void ExportierenGeklickt(object sender, RoutedEventArgs e) {
        Mandant? m = Markiert();
        if (m is null) return;
        var datei = new SaveFileDialog {
            Title = "Mandant exportieren",
            Filter = "Exportdatei (*.eamandant.json)|*.json",
            DefaultExt = ".json",
            FileName = Paketdatei.Dateiname(m.Bezeichnung)
        };
        // ShowDialog returns bool?, and only an explicit true goes on to the export.
        if (datei.ShowDialog(this) != true) return;
        try {
            // Building the package sits inside the try, so a failure while building or while
            // writing ends in the same error box.
            Mandantenpaket paket = _modell.AlsPaket(m);
            Paketdatei.Schreiben(datei.FileName, paket, Anwendungsname());
            MessageBox.Show(
                $"{m.Bezeichnung} wurde geschrieben:\n{datei.FileName}\n\n" +
                $"{paket.Zeitraeume.Count} Wirtschaftsjahre, " +
                $"{paket.Buchungskreise.Count} Buchungskreise, " +
                $"{paket.Buchungen.Count} Buchungen.",
                "EA-Manager", MessageBoxButton.OK, MessageBoxImage.Information);
        } catch (Exception exc) {
            MessageBox.Show("Der Export ist gescheitert.\n\n" + exc.Message,
                "EA-Manager", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Im Kopf eines übergebenen Paketes erkennbar.</summary>
    private static string Anwendungsname()
        => "EA-Manager " + (typeof(Mandantenfenster).Assembly.GetName().Version?.ToString() ?? "?");

    private static bool Nachgefragt(string frage)
        => MessageBox.Show(frage, "EA-Manager", MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;

    /// <summary>
    /// Returns the selected Mandant, or shows a hint and returns null, so callers only have to test
    /// for null.
    /// </summary>
    private Mandant? Markiert() {
        if (_modell.Ausgewaehlt is Mandant m) return m;
        MessageBox.Show("Bitte zuerst einen Mandanten in der Liste markieren.",
            "EA-Manager", MessageBoxButton.OK, MessageBoxImage.Information);
        return null;
    }
}
