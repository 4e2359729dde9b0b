/*
 * Asks for one line of text in a modal dialog. Enter or the accept button trims the text and
 * passes it to the optional check. A non-null answer from the check is shown as a hint and the
 * dialog stays open, while null closes the dialog with the trimmed text. Escape or cancel closes
 * it, and Fragen returns null.
 */
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace EAManager.Oberflaeche;

/// <summary>
/// Fragt einen einzelnen Text ab und prüft ihn dabei.
/// </summary>
public partial class Eingabefenster : FluentWindow
{
    /// <summary>
    /// Returns a complaint to show, or null to accept the text.
    /// </summary>
    private readonly Func<string, string?>? _pruefen;

    private Eingabefenster(string titel, string frage, string vorgabe,
        string schalter, Func<string, string?>? pruefen)
    {
        InitializeComponent();

        Title = titel;
        Titelleiste.Title = titel;
        Frage.Text = frage;
        Feld.Text = vorgabe;
        Uebernehmen.Content = schalter;
        _pruefen = pruefen;

        // Focus and selection wait for Loaded, so typing replaces the default text straight away.
        Loaded += (_, _) =>
        {
            Feld.Focus();
            Feld.SelectAll();
        };
    }

    /// <summary>
    /// Der getrimmte Text, oder null, wenn verworfen wurde.
    /// </summary>
    public static string? Fragen(Window besitzer, string titel, string frage,
        string vorgabe = "", string schalter = "OK",
        Func<string, string?>? pruefen = null)
    {
        var fenster = new Eingabefenster(titel, frage, vorgabe, schalter, pruefen)
        {
            Owner = besitzer
        };

        // This is the same trimmed text the check accepted.
        return fenster.ShowDialog() == true
            ? fenster.Feld.Text.Trim()
            : null;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Enter is caught in the preview pass, so it completes the dialog even while the
                // text box has focus.
                Abschliessen();
                e.Handled = true;
                break;

            case Key.Escape:
                // Setting DialogResult closes the modal window, and ShowDialog then returns false.
                DialogResult = false;
                e.Handled = true;
                break;
        }

        base.OnPreviewKeyDown(e);
    }

    private void UebernehmenGeklickt(object sender, RoutedEventArgs e) => Abschliessen();

    private void AbbrechenGeklickt(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Abschliessen()
    {
        // Without a check every text is accepted, including an empty one.
        var beanstandung = _pruefen?.Invoke(Feld.Text.Trim());

        Hinweis.Text = beanstandung ?? string.Empty;
        Hinweis.Visibility = beanstandung == null ? Visibility.Collapsed : Visibility.Visible;

        // A rejected input keeps the dialog open until the text passes or the user cancels.
        if (beanstandung == null)
            DialogResult = true;
    }
}
