/*
 * Modal window for the list of Wirtschaftsjahre, with actions to create a year from typed text, to
 * switch to a marked year and to delete one. Zeigen builds the window around the given model,
 * which loads its rows in the constructor. After the dialog closes, Zeigen returns the model's
 * WurdeGeaendert flag. Every action first reads the selection through Markiert and then hands the
 * real work to the model. The window itself only asks questions and shows messages.
 */
using System;
using EAManager.ViewModels;
using Wpf.Ui.Controls;
namespace EAManager.Oberflaeche
{
    /// <summary>
    /// Wirtschaftsjahre: das Fenster mit der Liste. Ob ein Jahr gelöscht
    /// werden darf, entscheidet das Modell; das Fenster zeigt nur den Grund
    /// an und fragt vor dem Löschen zweimal nach.<para/>
    /// Escape schließt das Fenster.
    /// </summary>
    public partial class Wirtschaftsjahrfenster : FluentWindow
    {
        private readonly WirtschaftsjahreViewModel _modell;

        private Wirtschaftsjahrfenster(WirtschaftsjahreViewModel modell)
        {
            InitializeComponent();
            _modell = modell;
            DataContext = modell;
            // Loading happens before the dialog is shown, so the list is already filled on first
            // display.
            modell.Laden();
            // Focus is set once the window has loaded, so keyboard input goes to the list straight
            // away.
            Loaded += (_, _) => Liste.Focus();
        }

        /// <summary>
        /// Zeigt die Wirtschaftsjahre und gibt danach
        /// <c>WurdeGeaendert</c> des Modells zurück.
        /// </summary>
        public static bool Zeigen(System.Windows.Window besitzer, WirtschaftsjahreViewModel modell)
        {
            new Wirtschaftsjahrfenster(modell) { Owner = besitzer }.ShowDialog();
            // The flag is read however the window was closed, because the dialog itself carries no
            // result.
            return modell.WurdeGeaendert;
        }

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Escape is caught in the preview phase, so it closes the window even when the focused
            // control would otherwise use the key.
            if (e.Key == System.Windows.Input.Key.Escape) { Close(); e.Handled = true; }
            base.OnPreviewKeyDown(e);
        }

        private void SchliessenGeklickt(object sender, System.Windows.RoutedEventArgs e) => Close();

        private void AnlegenGeklickt(object sender, System.Windows.RoutedEventArgs e)
        {
            string? eingabe = Eingabefenster.Fragen(this, "Neues Wirtschaftsjahr",
                "Jahreszahl (zum Beispiel 2012)", DateTime.Today.Year.ToString(), "Anlegen",
                _modell.Beanstandung);
            // A null answer means the input was cancelled, and nothing is created.
            if (eingabe == null) return;
            _modell.Anlegen(eingabe);
        }

        private void EinstellenGeklickt(object sender, System.Windows.RoutedEventArgs e) => Wechseln();

        private void ZeileDoppelklick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Wechseln();

        private void Wechseln()
        {
            Jahreszeile? zeile = Markiert();
            // If the marked row is already the Eingestellt one, nothing happens, so a double click
            // on the current year does nothing.
            if (zeile == null || zeile.Eingestellt) return;
            _modell.Einstellen(zeile);
        }

        private void LoeschenGeklickt(object sender, System.Windows.RoutedEventArgs e)
        {
            Jahreszeile? zeile = Markiert();
            if (zeile == null) return;
            // A non-null text is the reason deletion is refused. It is shown as information and
            // nothing is deleted.
            string? hindernis = _modell.LoeschenNichtMoeglich(zeile);
            if (hindernis != null)
            {
                System.Windows.MessageBox.Show(hindernis, "EA-Manager", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            if (!Nachgefragt($"Soll das Wirtschaftsjahr {zeile.Jahr} wirklich gelöscht werden?"))
                return;
            // The number of Buchungen picks the wording of the second question. For example, 0
            // gives the no-bookings sentence, 1 the singular one and 5 gives "Alle 5 Buchungen
            // darin gehen verloren.".
            int zahl = _modell.Buchungen(zeile);
            string buchungen = zahl == 0 ? "Es sind keine Buchungen darin."
                : zahl == 1 ? "Die eine Buchung darin geht verloren."
                : "Alle " + zahl + " Buchungen darin gehen verloren.";
            if (!Nachgefragt($"Wirtschaftsjahr {zeile.Jahr}\n\n{buchungen}\n\n" +
                "Es gibt kein Zurück. Wirklich endgültig löschen?"))
                return;
            _modell.Loeschen(zeile);
        }

        /// <summary>
        /// Only the Yes button counts as consent; any other result aborts the caller.
        /// </summary>
        private static bool Nachgefragt(string frage) =>
            System.Windows.MessageBox.Show(frage, "EA-Manager", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;

        /// <summary>
        /// The model's selection is used. If nothing is marked, a hint is shown and null is
        /// returned, so each caller simply stops.
        /// </summary>
        private Jahreszeile? Markiert()
        {
            if (_modell.Ausgewaehlt != null) return _modell.Ausgewaehlt;
            System.Windows.MessageBox.Show("Bitte zuerst ein Wirtschaftsjahr in der Liste markieren.",
                "EA-Manager", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return null;
        }
    }
}
