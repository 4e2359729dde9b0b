using System.Windows;
using System.Windows.Input;
using EAManager.ViewModels;
using Wpf.Ui.Controls;

namespace EAManager.Oberflaeche;

/// <summary>
/// Die Buchungsmaske für einen Beleg.
/// </summary>
public partial class Belegfenster : FluentWindow
{
    private readonly BelegViewModel _modell;

    /// <summary>
    /// Ist <c>true</c>, wenn mindestens eine Buchung gespeichert worden ist (auch über
    /// "Weiterbuchen").
    /// </summary>
    public bool WurdeGebucht { get; private set; }

    public Belegfenster(BelegViewModel modell)
    {
        InitializeComponent();

        _modell = modell;
        DataContext = modell;

        // The amount field gets the focus once the window is shown, so typing can start at once;
        // Weiterbuchen returns it there too.
        Loaded += (_, _) => BetragFeld.Focus();
    }

    /// <summary>
    /// Aufgeklappte Auswahllisten und der Kalender behalten die Tasten für sich;
    /// nur bei geschlossenen Feldern darf das Fenster speichern und schließen.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (EtwasAufgeklappt)
        {
            base.OnPreviewKeyDown(e);
            return;
        }

        switch (e.Key)
        {
            // Enter speichert und schließt, STRG+Enter bucht weiter.
            case Key.Enter:
                // Only exactly Ctrl counts; Shift+Enter or Alt+Enter fall through unhandled, so no
                // shortcut fires.
                if (Keyboard.Modifiers == ModifierKeys.Control)
                {
                    Weiterbuchen();
                    e.Handled = true;
                }
                else if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    SpeichernUndSchliessen();
                    e.Handled = true;
                }
                break;

            // Esc: das Fenster schließen, ohne zu speichern.
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
        }

        // The base handler always runs, also for handled keys, so WPF's own preview handling still
        // sees every key.
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Ist eine der Auswahllisten oder der Kalender aufgeklappt, regelt das Feld die Tasten.
    /// </summary>
    private bool EtwasAufgeklappt =>
        KreisFeld.IsDropDownOpen || TextFeld.IsDropDownOpen || SatzFeld.IsDropDownOpen
        || DatumFeld.IsDropDownOpen;

    private void SpeichernGeklickt(object sender, RoutedEventArgs e)
    {
        SpeichernUndSchliessen();
    }

    private void WeiterGeklickt(object sender, RoutedEventArgs e)
    {
        Weiterbuchen();
    }

    private void AbbrechenGeklickt(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Übernimmt erst noch die Eingabe des Feldes, das den Fokus hält, speichert dann
    /// und schließt das Fenster.
    /// </summary>
    private void SpeichernUndSchliessen()
    {
        // Without this step, a typed value still only in the focused text box would not reach the
        // model, and the save would use the old value.
        FokusAbgeben();
        // A false result leaves the window open and WurdeGebucht unchanged, so the user can
        // correct the input.
        if (!_modell.Speichern(weiterbuchen: false))
            return;

        WurdeGebucht = true;
        Close();
    }

    /// <summary>
    /// Speichert die laufende Buchung und bleibt mit derselben Maske offen.
    /// </summary>
    private void Weiterbuchen()
    {
        FokusAbgeben();
        if (!_modell.Speichern(weiterbuchen: true))
            return;

        WurdeGebucht = true;
        BetragFeld.Focus();
    }

    /// <summary>
    /// Only a focused element with a binding on TextBox.Text is pushed; any other focus does
    /// nothing.
    /// </summary>
    private static void FokusAbgeben()
    {
        (Keyboard.FocusedElement as FrameworkElement)
            ?.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
    }
}
