/*
 * Shows a report paginated on an A4 sheet in the chosen orientation and prints it on one of the
 * local or connected print queues. The constructor fills the printer list and builds the preview,
 * and each orientation change rebuilds it. Printing paginates the report again, this time for the
 * printer's printable area. The print server and every queue found are held for the window's
 * lifetime and disposed when it closes.
 */
using System.Collections.Generic;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using EAManager.Reporting.Berichte;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace EAManager.Oberflaeche;

/// <summary>
/// Zeigt eine Auswertung im Papierformat und druckt sie auf den gewählten
/// Drucker, auf A4 in beiden Ausrichtungen.
/// </summary>
public partial class Druckvorschaufenster : FluentWindow
{
    /// <summary>
    /// DIN A4 in geräteunabhängigen Pixeln; ein Pixel ist 1/96 Zoll.
    /// </summary>
    private const double A4Kurz = 793.7007874015749;
    /// <summary>
    /// 210 mm ÷ 25.4 × 96 gives the short side above, and 297 mm gives this long side: 1122.52.
    /// </summary>
    private const double A4Lang = 1122.5196850393702;

    private readonly Bericht _bericht;
    private readonly LocalPrintServer _druckserver = new();
    /// <summary>
    /// Filled in the same order as the Drucker combo box, so the box's SelectedIndex indexes this
    /// list directly.
    /// </summary>
    private readonly List<PrintQueue> _drucker = [];

    private Druckvorschaufenster(Bericht bericht)
    {
        _bericht = bericht;
        // Named elements such as Titelleiste, Drucker and Viewer exist only after this call, so
        // every later step depends on it.
        InitializeComponent();

        Title = "Druckvorschau – " + bericht.Titel;
        Titelleiste.Title = Title;

        DruckerLaden();
        VorschauAktualisieren();
    }

    /// <summary>
    /// Öffnet die Vorschau als modales Fenster.
    /// </summary>
    public static void Zeigen(Window besitzer, Bericht bericht)
    {
        // ShowDialog blocks until the window is closed, and OnClosed then releases the print
        // queues.
        new Druckvorschaufenster(bericht) { Owner = besitzer }.ShowDialog();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Handled keeps the Escape key from being processed any further once the window is
            // closing.
            e.Handled = true;
        }

        base.OnPreviewKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        foreach (var queue in _drucker)
            queue.Dispose();
        _druckserver.Dispose();

        base.OnClosed(e);
    }

    /// <summary>
    /// Only index 1 means landscape, so any other index, including -1 with nothing selected, prints
    /// portrait.
    /// </summary>
    private bool Quer => Ausrichtung.SelectedIndex == 1;

    /// <summary>
    /// Landscape swaps the sides, which gives 1122.52 × 793.70.
    /// </summary>
    private static Size A4(bool quer) => quer
        ? new Size(A4Lang, A4Kurz)
        : new Size(A4Kurz, A4Lang);

    private void DruckerLaden()
    {
        try
        {
            _drucker.AddRange(_druckserver.GetPrintQueues([
                EnumeratedPrintQueueTypes.Local,
                EnumeratedPrintQueueTypes.Connections
            ]));

            foreach (var drucker in _drucker)
                Drucker.Items.Add(drucker.FullName);

            // Asked of the window's own print server; the queue is released right after.
            using var vorgabe = _druckserver.DefaultPrintQueue;
            var standard = vorgabe?.FullName;
            var voreinstellung = _drucker.FindIndex(d => d.FullName == standard);

            // Picks the system default printer if it is in the list, otherwise the first queue,
            // and -1 when there is none.
            Drucker.SelectedIndex = voreinstellung >= 0
                ? voreinstellung
                : _drucker.Count > 0 ? 0 : -1;
        }
        catch
        {
            // Ohne Druckspooler bleibt zumindest die Vorschau nutzbar.
        }

        // Also runs after a failed enumeration, so printing stays disabled when no queue could be
        // listed.
        DruckenKnopf.IsEnabled = _drucker.Count > 0;
    }

    private void AusrichtungGeaendert(object sender, SelectionChangedEventArgs e)
    {
        // A selection change raised while InitializeComponent is still wiring up the XAML finds
        // Viewer null and is skipped, because the constructor builds the preview afterwards.
        if (Viewer != null)
            VorschauAktualisieren();
    }

    private void VorschauAktualisieren()
    {
        // The preview always uses the full sheet, while Drucken uses the printer's printable area.
        var groesse = A4(Quer);
        var paginator = new Berichtspaginator(_bericht, groesse);

        var dokument = new FixedDocument();

        for (var i = 0; i < paginator.PageCount; i++)
        {
            var seite = paginator.GetPage(i);

            var fest = new FixedPage
            {
                Width = groesse.Width,
                Height = groesse.Height
            };

            // FixedPage.Children accepts only UIElements, but the paginator delivers a bare
            // Visual, so it is wrapped.
            fest.Children.Add(new Visualhuelle(seite.Visual, groesse));

            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(fest);

            dokument.Pages.Add(content);
        }

        // Replaces the whole document, so each orientation change rebuilds every page.
        Viewer.Document = dokument;
    }

    private void DruckenGeklickt(object sender, RoutedEventArgs e)
    {
        if (Drucker.SelectedIndex < 0)
            return;

        try
        {
            // Any failure while asking for capabilities or spooling is shown as an error message,
            // and the window stays open.
            Drucken(_drucker[Drucker.SelectedIndex]);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Die Auswertung konnte nicht gedruckt werden.\n\n" + ex.Message,
                Oertliches.Programmname, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Druckt die Seiten über den Paginator, aufgeteilt auf den bedruckbaren
    /// Bereich des Druckers.
    /// </summary>
    private void Drucken(PrintQueue drucker)
    {
        var ticket = new PrintTicket
        {
            PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4),
            PageOrientation = Quer ? PageOrientation.Landscape : PageOrientation.Portrait
        };

        // The printable area depends on the ticket, so the size and orientation must be set before
        // this query.
        var bedruckbar = drucker.GetPrintCapabilities(ticket).PageImageableArea;

        // Ohne Angabe des Druckers wird auf das volle A4-Blatt aufgeteilt.
        var groesse = bedruckbar != null
            ? new Size(bedruckbar.ExtentWidth, bedruckbar.ExtentHeight)
            : A4(Quer);

        // The dialog is never shown; it only sends the document to the preset queue with the
        // preset ticket.
        var auftrag = new PrintDialog
        {
            PrintQueue = drucker,
            PrintTicket = ticket
        };

        // A new paginator lays the report out for the printable size, which can be smaller than
        // the sheet used in the preview.
        auftrag.PrintDocument(new Berichtspaginator(_bericht, groesse), _bericht.Titel);
    }

    private void SchliessenGeklickt(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Hängt das Visual einer vom Paginator gelieferten Seite als einziges Kind
    /// in eine feste Seite ein.
    /// </summary>
    private sealed class Visualhuelle : FrameworkElement
    {
        private readonly Visual _visual;

        public Visualhuelle(Visual visual, Size groesse)
        {
            _visual = visual;
            Width = groesse.Width;
            Height = groesse.Height;

            // Registers the visual as this element's child, so it is measured, rendered and
            // printed with the page.
            AddVisualChild(visual);
        }

        protected override int VisualChildrenCount => 1;

        /// <summary>
        /// The index is ignored because there is only ever the one child.
        /// </summary>
        protected override Visual GetVisualChild(int index) => _visual;
    }
}
