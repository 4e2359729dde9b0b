/*
 * Shows a finished report as a grid table and offers printing, PDF saving and CSV export from it.
 * The constructor fills the header texts, and Aufbauen then builds the grid: one star-width column
 * per report column, the header at row 0 and each report row at the row after it, with horizontal
 * rules added as Border elements. PDF and CSV saving both go through Speichern, which takes its
 * default file name from Dateiname, writes through the supplied delegate, and then opens the file
 * with the program the shell has registered for it.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EAManager.Reporting;
using EAManager.Reporting.Berichte;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Border = System.Windows.Controls.Border;
using TextBlock = System.Windows.Controls.TextBlock;

namespace EAManager.Oberflaeche;

/// <summary>
/// Zeigt eine fertige Auswertung als Tabelle. Von hier aus wird sie
/// gedruckt, als PDF gespeichert oder als Daten ausgegeben.
/// </summary>
public partial class Auswertungsfenster : FluentWindow
{
    /// <summary>
    /// Kept for printing, export and file names after the constructor has finished.
    /// </summary>
    private readonly Bericht _bericht;

    private Auswertungsfenster(Bericht bericht)
    {
        InitializeComponent();
        _bericht = bericht;
        Title = bericht.Titel + " – " + bericht.Zeitraum;
        Titelleiste.Title = Title;
        BerichtTitel.Text = bericht.Titel;
        BerichtName.Text = bericht.Name;
        BerichtZeitraum.Text = bericht.Zeitraum;
        // The data button is made visible only when the report carries a Datenblatt; DatenGeklickt
        // checks the same condition again.
        if (bericht.Daten is not null)
            DatenSchalter.Visibility = Visibility.Visible;
        Aufbauen(bericht);
    }

    /// <summary>Zeigt das Ergebnis eines Berichts in einem eigenen Fenster.</summary>
    public static void Zeigen(Window besitzer, Bericht bericht)
    {
        // Modal, so the caller waits until this window is closed.
        new Auswertungsfenster(bericht) { Owner = besitzer }.ShowDialog();
    }

    /// <summary>
    /// Escape closes the window and marks the key as handled, but the base handler is still called
    /// afterwards.
    /// </summary>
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

    private void DruckenGeklickt(object sender, RoutedEventArgs e)
    {
        Druckvorschaufenster.Zeigen(this, _bericht);
    }

    private void PdfGeklickt(object sender, RoutedEventArgs e)
    {
        // sofortOeffnen: the PDF opens right after it is written, without the question that
        // Speichern otherwise asks.
        Speichern("Auswertung als PDF speichern", "PDF-Datei (*.pdf)|*.pdf", ".pdf",
            pfad => File.WriteAllBytes(pfad, Berichtsdrucker.AlsPdf(_bericht)), sofortOeffnen: true);
    }

    private async void DatenGeklickt(object sender, RoutedEventArgs e)
    {
        if (_bericht.Daten is not { } daten)
            return;
        var frage = new Wpf.Ui.Controls.MessageBox
        {
            Title = "Daten exportieren",
            Content = "Die Auswertung wird als CSV ausgegeben - flach, ohne Gruppen und Zwischensummen.",
            PrimaryButtonText = "In Excel öffnen",
            SecondaryButtonText = "Als Datei speichern",
            CloseButtonText = "Abbrechen",
            Owner = this,
        };
        // Abbrechen, or closing the box any other way, matches neither case, so nothing is
        // exported.
        switch (await frage.ShowDialogAsync())
        {
            case Wpf.Ui.Controls.MessageBoxResult.Primary:
                InExcel(daten);
                break;
            case Wpf.Ui.Controls.MessageBoxResult.Secondary:
                Speichern("Auswertung als Daten speichern", "CSV-Datei (*.csv)|*.csv", ".csv",
                    pfad => File.WriteAllText(pfad, Datenexport.AlsCsv(daten), Datenexport.Kodierung));
                break;
        }
    }

    // Die CSV-Datei wird im Temp-Ordner abgelegt und mit dem dafür
    // eingestellten Programm geöffnet.
    private void InExcel(Datenblatt daten)
    {
        // The temp path depends only on title and period, so exporting the same report again
        // overwrites the earlier temp file.
        var pfad = Path.Combine(Path.GetTempPath(), Dateiname(".csv"));
        try
        {
            File.WriteAllText(pfad, Datenexport.AlsCsv(daten), Datenexport.Kodierung);
            // UseShellExecute makes the shell open the CSV with its associated program instead of
            // trying to run the path as an executable.
            Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Die Daten konnten nicht geöffnet werden.\n\n" + ex.Message,
                "EA-Manager", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Order of steps: choose a path, write, report a failure and stop, then open the file either
    /// at once or only after the user answers Yes.
    /// </summary>
    private void Speichern(string titel, string filter, string endung, Action<string> schreiben, bool sofortOeffnen = false)
    {
        var dialog = new SaveFileDialog
        {
            Title = titel,
            Filter = filter,
            DefaultExt = endung,
            FileName = Dateiname(endung),
        };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            schreiben(dialog.FileName);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Die Datei konnte nicht geschrieben werden.\n\n" + ex.Message,
                "EA-Manager", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Without sofortOeffnen, any answer other than Yes ends here and the saved file stays
        // closed.
        if (!sofortOeffnen && System.Windows.MessageBox.Show(
                "Gespeichert unter\n" + dialog.FileName + "\n\nJetzt öffnen?",
                "EA-Manager", MessageBoxButton.YesNo, MessageBoxImage.Information) != System.Windows.MessageBoxResult.Yes)
            return;
        try
        {
            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Die Datei wurde gespeichert, ließ sich aber nicht öffnen.\n\n" + ex.Message,
                "EA-Manager", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private string Dateiname(string endung)
    {
        // Every character that is not allowed in a file name becomes '-'; for example, title "A/B"
        // and period "Q1" give "A-B Q1".
        var basis = new string((_bericht.Titel + " " + _bericht.Zeitraum)
            .Select(z => Path.GetInvalidFileNameChars().Contains(z) ? '-' : z)
            .ToArray());
        // Trim removes the space left over when title or period is empty.
        return basis.Trim() + endung;
    }

    private void Aufbauen(Bericht bericht)
    {
        foreach (var spalte in bericht.Spalten)
        {
            // Star widths split the table by Breite; widths 2 and 1 give the columns two thirds
            // and one third.
            Tabelle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(spalte.Breite, GridUnitType.Star) });
        }
        Kopfzeile(bericht);
        for (var i = 0; i < bericht.Zeilen.Count; i++)
        {
            // Data rows start at grid row 1 because row 0 holds the header.
            Datenzeile(bericht, bericht.Zeilen[i], i + 1);
        }
    }

    private void Kopfzeile(Bericht bericht)
    {
        Tabelle.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < bericht.Spalten.Count; i++)
        {
            var spalte = bericht.Spalten[i];
            var kopf = new TextBlock
            {
                Text = spalte.Kopf,
                FontSize = 12,
                Opacity = 0.7,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(6, 0, 6, 6),
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = spalte.Rechtsbuendig ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            };
            Grid.SetRow(kopf, 0);
            Grid.SetColumn(kopf, i);
            Tabelle.Children.Add(kopf);
        }
        // A thickness of 2 gives the rule the stronger opacity in Trennlinie.
        Trennlinie(0, bericht.Spalten.Count, 2);
    }

    private void Datenzeile(Bericht bericht, Berichtszeile zeile, int zeilennummer)
    {
        Tabelle.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Bounded by both counts: cells beyond the column count are dropped, and a row with fewer
        // cells leaves its last columns empty.
        for (var i = 0; i < bericht.Spalten.Count && i < zeile.Zellen.Count; i++)
        {
            var spalte = bericht.Spalten[i];
            var zelle = new TextBlock
            {
                Text = zeile.Zellen[i],
                FontSize = 13,
                Margin = new Thickness(6, 3, 6, 3),
                HorizontalAlignment = spalte.Rechtsbuendig ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                FontWeight = zeile.Art switch
                {
                    Zeilenart.Gruppe or Zeilenart.Ergebnis => FontWeights.SemiBold,
                    Zeilenart.Zwischensumme => FontWeights.SemiBold,
                    _ => FontWeights.Normal,
                },
                FontStyle = zeile.Art == Zeilenart.Zwischensumme ? FontStyles.Italic : FontStyles.Normal,
            };
            Grid.SetRow(zelle, zeilennummer);
            Grid.SetColumn(zelle, i);
            Tabelle.Children.Add(zelle);
        }
        // A rule at the top of the row separates subtotals (thickness 1) and results (thickness 2)
        // from the rows above them.
        if (zeile.Art is Zeilenart.Zwischensumme or Zeilenart.Ergebnis)
            Trennlinie(zeilennummer, bericht.Spalten.Count, zeile.Art == Zeilenart.Ergebnis ? 2 : 1);
    }

    /// <summary>
    /// The rule spans all columns of the given row and sits on that row's top edge.
    /// </summary>
    private void Trennlinie(int zeile, int spalten, double staerke)
    {
        var linie = new Border
        {
            BorderThickness = new Thickness(0, staerke, 0, 0),
            BorderBrush = (Brush)FindResource("TextFillColorPrimaryBrush"),
            Opacity = staerke > 1 ? 0.55 : 0.25,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -1, 0, 0),
        };
        Grid.SetRow(linie, zeile);
        Grid.SetColumn(linie, 0);
        Grid.SetColumnSpan(linie, spalten);
        Tabelle.Children.Add(linie);
    }
}
