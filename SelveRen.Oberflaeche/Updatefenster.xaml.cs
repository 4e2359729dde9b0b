/*
 * Shows an update offer in a modal window and reports whether it should be installed. Fragen
 * builds the window, which sets its texts by whether the offer is an emergency update and shows a
 * hint and release-note sections only when present. Fragen then blocks on ShowDialog and
 * afterwards reads the private flag that only the install button sets.
 */
using System.Windows;
using SelveRen.Lizenz.Contract;

namespace SelveRen.Oberflaeche;

/// <summary>
/// Fenster zum Anbieten und Installieren eines Programm-Updates.
/// </summary>
public partial class Updatefenster : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Stays false unless the install button is clicked, so closing the window any other way counts
    /// as declining.
    /// </summary>
    private bool _installieren;

    private Updatefenster(string programmname, Updateangebot angebot, string? hinweis)
    {
        InitializeComponent();

        if (angebot.Sofort)
        {
            // Notfallupdate: kein Fragen, kein Aufschub – genau das ist «sofort».
            Title = programmname + " – Notfallupdate";
            Ueberschrift.Text = $"Dringendes Update auf {programmname} {angebot.Version}";
            Erklaerung.Text =
                "SelveRen hat diese Version als Notfallupdate freigegeben – sie wird deshalb jetzt "
                + $"ohne Rückfrage installiert. {programmname} wird dazu kurz beendet und startet "
                + "danach von selbst wieder.";
            // Leaves install as the only button; a close by other means is still turned into
            // installing by Fragen.
            SpaeterKnopf.Visibility = Visibility.Collapsed;
            InstallierenKnopf.Content = "Installieren";
        }
        else
        {
            Title = programmname + " – Update";
            Ueberschrift.Text = $"{programmname} {angebot.Version} steht bereit";
            Erklaerung.Text =
                "Möchten Sie die neue Version jetzt installieren? " + programmname
                + " wird dazu kurz beendet und startet danach von selbst wieder.";
        }
        Titelleiste.Title = Title;

        Hinweis.Text = hinweis ?? "";
        // A null, empty or whitespace-only hint hides the field instead of leaving an empty gap.
        Hinweis.Visibility = string.IsNullOrWhiteSpace(hinweis) ? Visibility.Collapsed : Visibility.Visible;

        // Matches only a non-null Neuerungen with at least one section; otherwise the whole notes
        // area is hidden.
        if (angebot.Neuerungen is { Abschnitte.Count: > 0 } neueliste)
            Blatt.Zeigen(neueliste.Abschnitte);
        else
            Neuerungsbereich.Visibility = Visibility.Collapsed;

        Loaded += (_, _) => InstallierenKnopf.Focus();
    }

    /// <summary>
    /// Zeigt das Updateangebot und fragt, ob es installiert werden soll.
    /// Ein Notfallupdate wird immer installiert.
    /// </summary>
    /// <param name="besitzer">Fenster, vor das dieses hier zentriert werden soll.</param>
    /// <returns>Ob das Update installiert werden soll.</returns>
    public static bool Fragen(Window? besitzer, string programmname, Updateangebot angebot, string? hinweis = null)
    {
        var dialog = new Updatefenster(programmname, angebot, hinweis);
        if (besitzer is not null)
            dialog.Owner = besitzer;
        dialog.ShowDialog();

        // Checked after the dialog has closed, so an emergency offer returns true even when the
        // window was closed without clicking install.
        if (angebot.Sofort)
            return true;

        return dialog._installieren;
    }

    private void InstallierenGeklickt(object sender, RoutedEventArgs e)
    {
        _installieren = true;
        Close();
    }

    /// <summary>
    /// Closes without touching _installieren, which keeps its default false.
    /// </summary>
    private void SpaeterGeklickt(object sender, RoutedEventArgs e) => Close();
}
