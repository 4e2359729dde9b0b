/*
 * Runs the client import as a modal window over a view model that Zeigen disposes when the dialog
 * ends. A source is opened either from a preset path once the content has been drawn or from a
 * file dialog. Access files first need an import tool, which is downloaded after the user agrees.
 * Opening only reads the source and reports how many clients were found. Importing then checks the
 * model's objection, confirms any replacements, reads the data in, shows a summary and closes the
 * window.
 */
using System.Text;
using System.Windows;
using System.Windows.Input;
using EAManager.Core.Austausch;
using EAManager.ViewModels;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace EAManager.Oberflaeche;

/// <summary>
/// Das Fenster für den Mandantenaustausch: Prüfen dessen, was einzulesen ist, und das
/// Einlesen selbst.
/// </summary>
public partial class Importfenster : FluentWindow
{
    /// <summary>
    /// Time limit for downloading the import tool.
    /// </summary>
    private static readonly TimeSpan Zeitlimit = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Owned by the caller of Zeigen, which disposes it; the window does not.
    /// </summary>
    private readonly MandantenimportViewModel _modell;

    /// <summary>
    /// Ob beim Einlesen mindestens ein Mandant übernommen wurde.
    /// </summary>
    public bool WurdeImportiert { get; private set; }

    private Importfenster(MandantenimportViewModel modell)
    {
        InitializeComponent();
        _modell = modell;
        DataContext = modell;
    }

    /// <summary>
    /// Öffnet das Fenster als modales Fenster des Besitzers und räumt das Modell
    /// danach auf.
    ///
    /// <paramref name="vorgabe"/> wird als Quelle geöffnet, sobald der Inhalt des
    /// Fensters gezeichnet ist.
    /// </summary>
    public static bool Zeigen(Window besitzer, MandantenimportViewModel modell,
        string? vorgabe = null)
    {
        // The using block disposes the model after the dialog returns, even if showing it throws.
        using (modell)
        {
            // _vorgabe is private but can be set here because Zeigen is a member of the same
            // class.
            var fenster = new Importfenster(modell) { Owner = besitzer, _vorgabe = vorgabe };

            fenster.ShowDialog();
            // Stays false when the window was closed without a successful import.
            return fenster.WurdeImportiert;
        }
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        // Eine Vorgabe wird genau einmal geöffnet.
        var vorgabe = _vorgabe;

        if (vorgabe == null)
            return;

        // Cleared before opening, so that a later render event does not open the source again.
        _vorgabe = null;

        // Opening after the content has rendered lets the window appear before the wait cursor or
        // any message box.
        Oeffnen(vorgabe);
    }

    private string? _vorgabe;

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }

        base.OnPreviewKeyDown(e);
    }

    private void SchliessenGeklickt(object sender, RoutedEventArgs e) => Close();

    private void WaehlenGeklickt(object sender, RoutedEventArgs e)
    {
        // The first filter is the default; its *.json pattern accepts any JSON file, not only
        // client exports.
        var datei = new OpenFileDialog
        {
            Title = "Quelle für den Import wählen",
            Filter = "Alle lesbaren Dateien|*.db;*.mdb;*.accdb;*.json|" +
                "EA-Manager-Datenbank (*.db)|*.db|" +
                "Exportdatei (*.eamandant.json)|*.json|" +
                "Access-Datenbank (*.mdb;*.accdb)|*.mdb;*.accdb",
            CheckFileExists = true
        };

        if (datei.ShowDialog(this) != true)
            return;

        Oeffnen(datei.FileName);
    }

    /// <summary>
    /// Liest die Quelle, ohne sie schon zu übernehmen.
    /// </summary>
    private void Oeffnen(string pfad)
    {
        // Without the Access tool, the model is never asked to read the source.
        if (!WerkzeugBereit(pfad))
            return;

        Cursor = Cursors.Wait;
        Fusszeile.Text = "Quelle wird gelesen …";

        try
        {
            // Failures raised by the model clear the footer and are shown as an error, and the
            // finally block restores the cursor.
            _modell.Oeffnen(pfad);
            Fusszeile.Text = $"{_modell.Zeilen.Count} " +
                (_modell.Zeilen.Count == 1 ? "Mandant gefunden" : "Mandanten gefunden");
        }
        catch (Exception ex)
        {
            Fusszeile.Text = string.Empty;
            MessageBox.Show("Die Quelle konnte nicht gelesen werden.\n\n" + ex.Message,
                Oertliches.Programmname, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Cursor = Cursors.Arrow;
        }
    }

    /// <summary>
    /// Stellt fest, ob für Access-Dateien das Übernahmewerkzeug bereitsteht, und
    /// lädt es nach Rückfrage herunter.
    /// </summary>
    private bool WerkzeugBereit(string pfad)
    {
        // Files that are not Access files, and Access files whose tool is already present, need
        // nothing further.
        if (!Accessquelle.IstAccessdatei(pfad) || Accessquelle.Werkzeug() != null)
            return true;

        var angabe = Werkzeugbezug.Angabe();

        // Without source information nothing can be downloaded, so the user is told and the file
        // is not opened.
        if (angabe == null)
        {
            MessageBox.Show(this,
                "Für Access-Dateien wird das Übernahmewerkzeug gebraucht. Es steht nicht " +
                "bereit, und dieser Installation liegt keine Bezugsangabe bei.\n\n" +
                "Bitte den EA-Manager neu installieren oder SelveRen verständigen.",
                Oertliches.Programmname, MessageBoxButton.OK, MessageBoxImage.Warning);

            return false;
        }

        // Any answer other than OK, including closing the box, cancels opening the file.
        if (MessageBox.Show(this,
            "Der Importer für die alte EA-Manager-Datenbank wird heruntergeladen und " +
            "danach die Daten importiert.",
            Oertliches.Programmname, MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
        {
            return false;
        }

        // Laden returns null when the download fails or is cancelled, and that counts as the tool
        // not being ready.
        return Ladefenster.Laden(
            $"{Oertliches.Programmname} – Importer",
            "Der Importer wird geladen …",
            "Der Importer konnte nicht geladen werden.",
            "Die alte Datenbank lässt sich ohne den Importer nicht lesen.",
            async (fortschritt, abbruch) =>
            {
                // A new client for each download, disposed once the lambda completes; its Timeout
                // applies the 30-minute limit.
                using var http = new HttpClient { Timeout = Zeitlimit };

                // ConfigureAwait(true) resumes on the captured UI context after the download.
                return await Werkzeugbezug.HolenAsync(
                        http, angabe, fortschritt, abbruch: abbruch)
                    .ConfigureAwait(true);
            },
            this) != null;
    }

    private void ImportierenGeklickt(object sender, RoutedEventArgs e)
    {
        var hinweis = _modell.Beanstandung();

        // An objection from the model blocks the import and is shown only as information.
        if (hinweis != null)
        {
            MessageBox.Show(hinweis, Oertliches.Programmname,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!ErsetzenBestaetigt())
            return;

        Cursor = Cursors.Wait;

        IReadOnlyList<Einlesebericht> berichte;

        try
        {
            berichte = _modell.Einlesen();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Der Import ist gescheitert.\n\n" + ex.Message,
                Oertliches.Programmname, MessageBoxButton.OK, MessageBoxImage.Error);
            // The return in catch still runs the finally block, so the cursor is reset and the
            // window stays open for another attempt.
            return;
        }
        finally
        {
            Cursor = Cursors.Arrow;
        }

        // Only true if the model returned at least one report.
        WurdeImportiert = berichte.Count > 0;

        MessageBox.Show(Bericht(berichte), Oertliches.Programmname,
            MessageBoxButton.OK, MessageBoxImage.Information);

        Close();
    }

    private bool ErsetzenBestaetigt()
    {
        var ersetzen = _modell.WerdenErsetzt();

        // No existing client is replaced, so no confirmation is needed.
        if (ersetzen.Count == 0)
            return true;

        var text = new StringBuilder();

        text.AppendLine(ersetzen.Count == 1
            ? "Ein bestehender Mandant wird ersetzt:"
            : $"{ersetzen.Count} bestehende Mandanten werden ersetzt:");

        foreach (var zeile in ersetzen)
            text.AppendLine($"\n  {zeile.Bestand}");

        text.AppendLine("\nDer bisherige Stand geht dabei verloren. Es gibt kein Zurück.");
        text.AppendLine("\nFortfahren?");

        // Only Yes continues; No or closing the box leaves everything unchanged.
        return MessageBox.Show(text.ToString(), Oertliches.Programmname,
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Builds the summary text. Two reports, for example, give "2 Mandanten wurden eingelesen:" and
    /// then one block per client, with "(ersetzt)" on replaced clients. An empty list gives "0
    /// Mandanten wurden eingelesen:".
    /// </summary>
    private static string Bericht(IReadOnlyList<Einlesebericht> berichte)
    {
        var text = new StringBuilder();

        text.AppendLine(berichte.Count == 1
            ? "Ein Mandant wurde eingelesen:"
            : $"{berichte.Count} Mandanten wurden eingelesen:");

        foreach (var bericht in berichte)
        {
            text.AppendLine(
                $"\n  {bericht.Bezeichnung}{(bericht.Ersetzt ? "  (ersetzt)" : "")}\n" +
                $"    {bericht.Jahre} Wirtschaftsjahre, {bericht.Buchungskreise} Buchungskreise, " +
                $"{bericht.Buchungen} Buchungen");
        }

        // Hints collected from all reports are merged, and a hint repeated across clients is
        // listed only once.
        var hinweise = berichte.SelectMany(b => b.Hinweise).Distinct().ToList();

        // The Hinweise section appears only when at least one hint exists.
        if (hinweise.Count > 0)
        {
            text.AppendLine("\nHinweise:");

            foreach (var hinweis in hinweise)
                text.AppendLine("  • " + hinweis);
        }

        return text.ToString();
    }
}
