using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace EAManager.Oberflaeche;

/// <summary>
/// Fenster zum Wählen eines Eintrags aus einer Liste, wahlweise mit einer
/// Sammelwahl für alle Einträge.
/// </summary>
public partial class Auswahlfenster : FluentWindow
{
    /// <summary>
    /// Pairs each entry with its display text; ToString supplies what the ListBox shows, since no
    /// item template is set.
    /// </summary>
    private sealed record Eintrag(object Wert, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// Gibt dieses Fenster die Wahl für <paramref name="titel"/> her - mit
    /// den möglichen Einträgen, ihrer Anzeige und, wo das Programm für
    /// die Reihe etwas anbietet, einer Sammelwahl <paramref name="alle"/>.
    /// Gewählt ist entweder ein Eintrag oder die Sammelwahl; abgebrochen
    /// wird mit <see langword="null"/>.
    /// </summary>
    public static Wahl<T>? Waehlen<T>(
        Window besitzer,
        string titel,
        IReadOnlyList<T> eintraege,
        Func<T, string> anzeige,
        string? alle = null,
        int vorgabe = 0)
        where T : class
    {
        // Display texts are computed once here, so anzeige is called exactly once per entry.
        var fenster = new Auswahlfenster(titel, eintraege.Select(e => new Eintrag(e, anzeige(e))), alle, vorgabe)
        {
            Owner = besitzer,
        };

        if (fenster.ShowDialog() != true)
            return null;
        // The "all" choice wins over any list selection; Eintrag is then null, so callers must
        // check Alle first.
        if (fenster.AlleGewaehlt)
            return new Wahl<T>(default, Alle: true);
        // Falls back to null (treated as cancel) if the dialog closed without a selected entry.
        return fenster.Liste.SelectedItem is Eintrag eintrag
            ? new Wahl<T>((T?)eintrag.Wert, Alle: false)
            : null;
    }

    /// <summary>Was aus einer Reihe gewählt wurde: ein Eintrag oder die Sammelwahl.</summary>
    public sealed record Wahl<T>(T? Eintrag, bool Alle)
        where T : class;

    private Auswahlfenster(string titel, IEnumerable<Eintrag> eintraege, string? alle, int vorgabe)
    {
        InitializeComponent();
        Title = titel;
        Titelleiste.Title = titel;
        foreach (var eintrag in eintraege)
        {
            Liste.Items.Add(eintrag);
        }
        if (Liste.Items.Count > 0)
        {
            // vorgabe is clamped into range, e.g. 7 with three entries selects index 2 and a
            // negative value selects 0; an empty list leaves nothing selected.
            Liste.SelectedIndex = Math.Clamp(vorgabe, 0, Liste.Items.Count - 1);
            Liste.ScrollIntoView(Liste.SelectedItem);
        }

        if (alle is not null)
        {
            AlleKaestchen.Content = alle;
            AlleKaestchen.Visibility = Visibility.Visible;
            // With the "all" choice offered, it starts checked, so Enter right away returns Alle.
            AlleKaestchen.IsChecked = true;
        }

        // These handlers are attached after the initial selection and checkbox state, so setting
        // SelectedIndex above does not clear the "all" box.
        Liste.SelectionChanged += ListeAngefasst;
        // Preview mouse-down also catches a click on the already selected row, which raises no
        // SelectionChanged but should still drop the "all" choice.
        Liste.PreviewMouseLeftButtonDown += ListeAngefasst;
        Loaded += (_, _) => Liste.Focus();
    }

    private bool AlleGewaehlt => AlleKaestchen.IsChecked == true;

    // Enter übernimmt die Wahl, Esc bricht ab.
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                Uebernehmen();
                e.Handled = true;
                break;
            case Key.Escape:
                DialogResult = false;
                e.Handled = true;
                break;
        }
        // Runs after Handled is set, so base handling sees the key as already consumed.
        base.OnPreviewKeyDown(e);
    }

    private void ZeileDoppelklick(object sender, MouseButtonEventArgs e) => Uebernehmen();

    private void UebernehmenGeklickt(object sender, RoutedEventArgs e) => Uebernehmen();

    private void AbbrechenGeklickt(object sender, RoutedEventArgs e) => DialogResult = false;

    private void ListeAngefasst(object sender, RoutedEventArgs e)
    {
        AlleKaestchen.IsChecked = false;
    }

    private void AlleGeaendert(object sender, RoutedEventArgs e)
    {
        // The list stays usable but is dimmed while "all" is checked; touching it unchecks the box
        // again.
        Liste.Opacity = AlleGewaehlt ? 0.45 : 1.0;
    }

    private void Uebernehmen()
    {
        // Without "all" and without a selection, Enter or the button does nothing and the dialog
        // stays open.
        if (!AlleGewaehlt && Liste.SelectedItem is null)
            return;
        DialogResult = true;
    }
}
