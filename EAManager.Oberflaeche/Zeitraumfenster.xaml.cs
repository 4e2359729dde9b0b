/*
 * Modal picker for a period within one year: a month, a quarter or the whole year. The constructor
 * builds twelve month buttons and four quarter buttons in code. Each button is a radio button in
 * the group Zeitraum and carries its Zeitraumbereich in Tag. The year button is labelled, checked
 * and stored in _gewaehlt, so a choice exists from the start. Clicks overwrite _gewaehlt. Enter, a
 * double click or the show button close the dialog with DialogResult true, while Escape or cancel
 * close it with false. Waehlen hands back _gewaehlt only for a true result.
 */
using EAManager.Core.Auswertungen;
using Wpf.Ui.Controls;

namespace EAManager.Oberflaeche
{
    /// <summary>
    /// Der Zeitraum: ein Monat, ein Quartal oder das ganze Jahr. Eine Wahl,
    /// also siebzehn Schalter in einer Gruppe: <c>Zeitraumfenster.Waehlen</c>
    /// gibt den Bereich zurück, den <see cref="Zeitraumauswahl"/> dafür baut.<para/>
    /// Vorgewählt ist das Jahr; Enter zeigt an, Escape bricht ab.
    /// </summary>
    public partial class Zeitraumfenster : FluentWindow
    {
        /// <summary>
        /// Holds the range of the last clicked button. It starts as the year range, and clicks only
        /// ever replace it with a non-null range.
        /// </summary>
        private Zeitraumbereich? _gewaehlt;

        private Zeitraumfenster(string titel, int jahr)
        {
            InitializeComponent();
            Title = titel;
            // The title is set on both the window and the title bar control, so both show the same
            // text.
            Titelleiste.Title = titel;
            Monate(jahr);
            Quartale(jahr);
            Zeitraumbereich jahreszeitraum = Zeitraumauswahl.Jahr(jahr);
            // The year button takes its label and range from Zeitraumauswahl.Jahr, just as the
            // other buttons take theirs from Zeitraumauswahl.
            JahrSchalter.Content = jahreszeitraum.Bezeichnung;
            JahrSchalter.Tag = jahreszeitraum;
            JahrSchalter.IsChecked = true;
            _gewaehlt = jahreszeitraum;
            Loaded += (_, _) => JahrSchalter.Focus();
        }

        /// <summary>
        /// Fragt den Zeitraum. Gibt den gewählten Bereich zurück oder
        /// <c>null</c>, wenn abgebrochen wurde.
        /// </summary>
        public static Zeitraumbereich? Waehlen(System.Windows.Window besitzer, string titel, int jahr)
        {
            Zeitraumfenster fenster = new(titel, jahr) { Owner = besitzer };
            // A false or missing dialog result yields null, so a dialog closed without confirming
            // counts as cancelled.
            return fenster.ShowDialog() != true ? null : fenster._gewaehlt;
        }

        private void Monate(int jahr)
        {
            // A grid of four columns by three auto-height rows holds the months.
            for (int spalte = 0; spalte < 4; spalte++)
                Monatsgitter.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            for (int zeile = 0; zeile < 3; zeile++)
                Monatsgitter.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            for (int monat = 1; monat <= 12; monat++)
            {
                Zeitraumbereich bereich = Zeitraumauswahl.Monat(jahr, monat);
                // The label is the part of Bezeichnung before the first space, or the whole text
                // if it has no space.
                System.Windows.Controls.RadioButton schalter = Schalter(bereich, bereich.Bezeichnung.Split(' ')[0]);
                // Months fill the grid column by column, so each column is one quarter. For
                // example, month 5 lands in column (5-1)/3 = 1 and row (5-1)%3 = 1.
                System.Windows.Controls.Grid.SetColumn(schalter, (monat - 1) / 3);
                System.Windows.Controls.Grid.SetRow(schalter, (monat - 1) % 3);
                Monatsgitter.Children.Add(schalter);
            }
        }

        private void Quartale(int jahr)
        {
            for (int spalte = 0; spalte < 4; spalte++)
                Quartalsgitter.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            // One auto-height row is enough, because the quarters sit side by side: quarter 3 goes
            // to column 2.
            Quartalsgitter.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            for (int quartal = 1; quartal <= 4; quartal++)
            {
                Zeitraumbereich bereich = Zeitraumauswahl.Quartal(jahr, quartal);
                System.Windows.Controls.RadioButton schalter = Schalter(bereich, quartal + ". Quartal");
                System.Windows.Controls.Grid.SetColumn(schalter, quartal - 1);
                Quartalsgitter.Children.Add(schalter);
            }
        }

        private System.Windows.Controls.RadioButton Schalter(Zeitraumbereich bereich, string beschriftung)
        {
            System.Windows.Controls.RadioButton schalter = new()
            {
                Content = beschriftung,
                GroupName = "Zeitraum",
                Tag = bereich,
                Margin = new System.Windows.Thickness(0, 3, 12, 3)
            };
            // A single click only records the choice, while a double click also confirms it.
            schalter.Click += AuswahlGeklickt;
            schalter.MouseDoubleClick += AuswahlDoppelklick;
            return schalter;
        }

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Both keys are marked handled, so the focused control does not react to them as well.
            // Setting DialogResult on this modal window closes it.
            switch (e.Key)
            {
                case System.Windows.Input.Key.Escape:
                    DialogResult = false;
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.Enter:
                    Anzeigen();
                    e.Handled = true;
                    break;
            }
            base.OnPreviewKeyDown(e);
        }

        private void AuswahlGeklickt(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.RadioButton schalter
                && schalter.Tag is Zeitraumbereich bereich)
                _gewaehlt = bereich;
        }

        private void AuswahlDoppelklick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked button is recorded first, so the dialog closes with exactly that range.
            AuswahlGeklickt(sender, e);
            Anzeigen();
        }

        private void AnzeigenGeklickt(object sender, System.Windows.RoutedEventArgs e) => Anzeigen();

        private void AbbrechenGeklickt(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;

        private void Anzeigen()
        {
            // The dialog is confirmed only when a range is set; otherwise it stays open.
            if (_gewaehlt == null) return;
            DialogResult = true;
        }
    }
}
