/*
 * A data-backup window and a windowless backup call (Sofort) share one static Sichern routine.
 * That routine passes the SqliteConnection to Datensicherung.Sichern and, on success, stores the
 * folder as the target, records the time and resets the change marker. Wherever a target is
 * needed, the stored Ziel is used if it is non-empty and Sicherungsziel.Vorschlag() otherwise.
 * Errors are shown through Melden, with or without an owner window, and become a null result. The
 * window writes the target folder and the ask-on-exit choice straight into the settings object it
 * was given.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using SelveRen.Oberflaeche;
using EAManager.Core;
using EAManager.Core.Sicherung;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace EAManager.Oberflaeche;

/// <summary>
/// Die Datensicherung: das Ziel wählen, sofort sichern und das Beenden fragen lassen.
///
/// Das Fenster stellt die Schalter, <see cref="Datensicherung"/> erledigt den
/// Vorgang.
/// </summary>
public partial class Sicherungsfenster : FluentWindow {
    private readonly SqliteConnection _db;
    private readonly Sicherungseinstellungen _einstellungen;
    private readonly Aenderungsmerker _merker;

    private Sicherungsfenster(SqliteConnection db, Sicherungseinstellungen einstellungen,
                              Aenderungsmerker merker) {
        InitializeComponent();
        _db = db;
        _einstellungen = einstellungen;
        _merker = merker;
        // The check box starts from the setting, and FragenGeklickt writes each click straight
        // back.
        BeimBeendenFragen.IsChecked = einstellungen.BeimBeendenFragen;
        Aufbewahrung.Text = Aufbewahrungstext();
        Anzeigen();
        Loaded += (_, _) => SichernSchalter.Focus();
    }

    /// <summary>Zeigt das Fenster.</summary>
    public static void Zeigen(Window? besitzer, SqliteConnection db,
                              Sicherungseinstellungen einstellungen,
                              Aenderungsmerker merker) {
        new Sicherungsfenster(db, einstellungen, merker) { Owner = besitzer }.ShowDialog();
    }

    /// <summary>
    /// Die Sicherung ohne Fenster.
    /// Meldet Fehler mit dem Besitzer und liefert den Dateinamen oder nichts.
    /// </summary>
    public static string? Sofort(Window? besitzer, SqliteConnection db,
                                 Sicherungseinstellungen einstellungen,
                                 Aenderungsmerker merker) {
        // An empty Ziel falls back to the suggested folder; for example, with Ziel "" the backup
        // goes to Vorschlag().
        string ziel = einstellungen.Ziel.Length > 0 ? einstellungen.Ziel : Sicherungsziel.Vorschlag();
        return Sichern(besitzer, db, einstellungen, merker, ziel);
    }

    private static string? Sichern(Window? besitzer, SqliteConnection db,
                                   Sicherungseinstellungen einstellungen, Aenderungsmerker merker,
                                   string ordner) {
        try {
            // The settings and the marker are updated only after this call returns, so a failed
            // backup leaves Ziel, Zuletzt and the marker unchanged.
            string datei = Datensicherung.Sichern(db, ordner, Anwendungsname());
            // The folder is stored even when it came from the suggestion, so after the first
            // successful backup the suggestion becomes the saved target.
            einstellungen.Ziel = ordner;
            einstellungen.Zuletzt = DateTime.Now;
            merker.Zuruecksetzen(); // seit der Sicherung nichts geändert
            return datei;
        } catch (Exception e) {
            // Every exception is caught here and reported together with the target folder, so
            // callers only see a null result.
            Melden(besitzer,
                "Die Datensicherung ist nicht gelungen.\n\nZiel: " + ordner + "\n\n" + e.Message,
                MessageBoxImage.Warning);
            return null;
        }
    }

    private void Anzeigen() {
        string ziel = _einstellungen.Ziel.Length > 0
            ? _einstellungen.Ziel : Sicherungsziel.Vorschlag();
        Zielpfad.Text = ziel;
        // The hint text depends on whether Sicherungsziel.InDerWolke treats the folder as
        // synchronised with a cloud.
        Zielhinweis.Text = Sicherungsziel.InDerWolke(ziel)
            ? "Dieser Ordner wird mit der Wolke abgeglichen – die Sicherung liegt damit auch außerhalb dieses Rechners."
            : "Dieser Ordner liegt auf diesem Rechner. Ein Ordner in OneDrive oder Dropbox oder ein Stick trägt die Sicherung außer Haus.";
        // A null Zuletzt means no backup has been recorded yet.
        Letzterstand.Text = _einstellungen.Zuletzt is { } t
            ? $"Zuletzt gesichert am {t:dd.MM.yyyy} um {t:HH:mm} Uhr."
            : "Es wurde noch nie gesichert.";
    }

    /// <summary>
    /// Wählt einen anderen Ordner – etwa einen in der Wolke.
    /// </summary>
    private void ZielGeklickt(object sender, RoutedEventArgs e) {
        string vorhanden = _einstellungen.Ziel.Length > 0 ? _einstellungen.Ziel : Sicherungsziel.Vorschlag();
        var dialog = new OpenFolderDialog {
            Title = "Ordner für die Datensicherung wählen",
            InitialDirectory = Vorbereitet(vorhanden)
        };
        if (dialog.ShowDialog(this) != true) return;
        // Only the target setting changes here; no backup is taken until SichernGeklickt runs.
        _einstellungen.Ziel = dialog.FolderName;
        Anzeigen();
        Fusszeile.Text = "Ziel gemerkt.";
    }

    /// <summary>In den Explorer schlagen – nachsehen, was dort liegt.</summary>
    private void OeffnenGeklickt(object sender, RoutedEventArgs e) {
        string ordner = _einstellungen.Ziel.Length > 0 ? _einstellungen.Ziel : Sicherungsziel.Vorschlag();
        try {
            // The folder is created first so that opening it in Explorer works even before the
            // first backup. UseShellExecute lets the shell open a folder path.
            Directory.CreateDirectory(ordner);
            Process.Start(new ProcessStartInfo(ordner) { UseShellExecute = true });
        } catch (Exception ex) {
            Melden(this,
                "Der Sicherungsordner ließ sich nicht öffnen.\n\nOrdner: " + ordner + "\n\n" + ex.Message,
                MessageBoxImage.Warning);
        }
    }

    private void SichernGeklickt(object sender, RoutedEventArgs e) {
        string ordner = _einstellungen.Ziel.Length > 0 ? _einstellungen.Ziel : Sicherungsziel.Vorschlag();
        // The finally block restores the cursor even if Anzeigen throws; Sichern itself already
        // catches its own errors.
        Cursor = Cursors.Wait;
        Fusszeile.Text = "Wird gesichert …";
        try {
            string? datei = Sichern(this, _db, _einstellungen, _merker, ordner);
            // The display is refreshed after the backup so the last-backup line and the path show
            // the newly stored values.
            Anzeigen();
            Fusszeile.Text = datei is null
                ? "Es wurde nicht gesichert."
                : "Gesichert: " + Path.GetFileName(datei);
        } finally {
            Cursor = null;
        }
    }

    /// <summary>
    /// IsChecked is bool?, and comparing with true turns an undetermined state into false.
    /// </summary>
    private void FragenGeklickt(object sender, RoutedEventArgs e) =>
        _einstellungen.BeimBeendenFragen = BeimBeendenFragen.IsChecked == true;

    private void SchliessenGeklickt(object sender, RoutedEventArgs e) => Close();

    protected override void OnPreviewKeyDown(KeyEventArgs e) {
        if (e.Key == Key.Escape) {
            Close();
            e.Handled = true;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>Der Ordner, falls er sich anlegen lässt; sonst gar keiner.</summary>
    private static string Vorbereitet(string ordner) {
        // Any exception while creating the folder gives an empty string instead of a path.
        try { Directory.CreateDirectory(ordner); return ordner; } catch (Exception) { return ""; }
    }

    /// <summary>Sagt, wie viel der Ordner behält.</summary>
    private static string Aufbewahrungstext() =>
        "Es bleiben die " + Datensicherung.Behalten + " jüngsten Sicherungen erhalten, dazu " +
        "je Kalendermonat die jüngste der letzten " + Datensicherung.Monate + " Monate. Ältere " +
        "werden beim Sichern automatisch entfernt; andere Dateien im Ordner bleiben unberührt.";

    /// <summary>
    /// This name goes into every backup written by Sichern.
    /// </summary>
    internal static string Anwendungsname() => "EA-Manager " + Programminfo.FassungVon(typeof(App).Assembly);

    internal static void Melden(Window? besitzer, string text, MessageBoxImage art) {
        // With no owner the message box is shown without a parent window, as happens for the
        // windowless Sofort call.
        if (besitzer is null) {
            MessageBox.Show(text, "EA-Manager – Datensicherung", MessageBoxButton.OK, art);
        } else {
            MessageBox.Show(besitzer, text, "EA-Manager – Datensicherung", MessageBoxButton.OK, art);
        }
    }
}
