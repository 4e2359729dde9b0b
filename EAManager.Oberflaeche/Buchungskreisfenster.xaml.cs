/*
 * Manages the list of Buchungskreise in a modal window. The constructor loads the view model's
 * data. Create and edit both go through Kreismaske.Fragen, which checks the entered name and short
 * name against the view model's Beanstandung before anything is applied. A delete is first checked
 * by LoeschenNichtMoeglich and then confirmed by the user. Zeigen reports the model's change flag
 * once the window has closed.
 */
using System.Windows;
using System.Windows.Input;
using EAManager.Core.Modell;
using EAManager.ViewModels;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace EAManager.Oberflaeche;

/// <summary>
/// Das Fenster der Buchungskreise: Liste, Neuanlage, Bearbeiten und Löschen.
/// </summary>
public partial class Buchungskreisfenster : FluentWindow
{
    private readonly BuchungskreiseViewModel _modell;

    private Buchungskreisfenster(BuchungskreiseViewModel modell)
    {
        InitializeComponent();

        _modell = modell;
        DataContext = modell;
        // The data is loaded before the window is shown, so the list already has its rows when
        // Loaded sets the focus on it.
        modell.Laden();

        Loaded += (_, _) => Liste.Focus();
    }

    /// <summary>
    /// Öffnet das Fenster als Dialog; der Aufrufer lädt seine Auswahllisten neu,
    /// wenn <c>true</c> zurückkommt.
    /// </summary>
    public static bool Zeigen(Window besitzer, BuchungskreiseViewModel modell)
    {
        // ShowDialog blocks until the window closes, so the flag read next covers every change
        // made while it was open.
        new Buchungskreisfenster(modell) { Owner = besitzer }.ShowDialog();
        return modell.WurdeGeaendert;
    }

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

    private void AnlegenGeklickt(object sender, RoutedEventArgs e)
    {
        (string Name, string Kurz)? eingabe = Kreismaske.Fragen(
            this,
            "Neuer Buchungskreis",
            (name, kurz) => _modell.Beanstandung(name, kurz),
            "",
            "");
        // A null result from the mask (cancelled) matches no pattern, so nothing is created.
        if (eingabe is var (name, kurz))
            _modell.Anlegen(name, kurz);
    }

    private void AendernGeklickt(object sender, RoutedEventArgs e) => Bearbeiten();

    private void ZeileDoppelklick(object sender, MouseButtonEventArgs e) => Bearbeiten();

    private void Bearbeiten()
    {
        // Markiert has already shown its hint when nothing is selected, so editing, double-click
        // and delete just return.
        if (Markiert() is not { } kreis)
            return;

        (string Name, string Kurz)? eingabe = Kreismaske.Fragen(
            this,
            "Buchungskreis bearbeiten",
            (name, kurz) => _modell.Beanstandung(name, kurz, kreis.Id),
            kreis.BKName,
            kreis.BKKurz);
        // The edit check is given the circle's Id as well, unlike the check for a new entry.
        if (eingabe is var (name, kurz))
            _modell.Aendern(kreis, name, kurz);
    }

    private void LoeschenGeklickt(object sender, RoutedEventArgs e)
    {
        if (Markiert() is not { } kreis)
            return;

        // A non-null reason blocks the delete outright and is only shown; the Yes/No question
        // follows only when the reason is null.
        string? weil = _modell.LoeschenNichtMoeglich(kreis);
        if (weil != null)
        {
            MessageBox.Show(
                weil,
                "EA-Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        MessageBoxResult entscheidung = MessageBox.Show(
            $"Soll der Buchungskreis\n\n{kreis.Anzeige}\n\nwirklich gelöscht werden?",
            "EA-Manager",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (entscheidung == MessageBoxResult.Yes)
            _modell.Loeschen(kreis);
    }

    private Buchungskreis? Markiert()
    {
        if (_modell.Ausgewaehlt is not { } kreis)
        {
            MessageBox.Show(
                "Bitte zuerst einen Buchungskreis in der Liste markieren.",
                "EA-Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return null;
        }
        return kreis;
    }
}
