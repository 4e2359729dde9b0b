using System.Windows;
using SelveRen.Lizenz.Contract;

namespace SelveRen.Oberflaeche;

/// <summary>
/// Das freistehende Dialogfenster „Neuerungen“ – Titelleiste, Standzeile und das
/// Darstellungsstück <see cref="Neuerungsblatt"/>.
/// </summary>
public partial class Neuerungsfenster
{
    /// <summary>
    /// installiert must not be null; its Major and Minor are read directly.
    /// </summary>
    private Neuerungsfenster(string programmname, Neuerungsliste liste, Version installiert)
    {
        InitializeComponent();

        Title = $"{programmname} – Neuerungen";
        Titelleiste.Title = Title;

        var jetzt = new Version(
            installiert.Major, installiert.Minor,
            Math.Max(installiert.Build, 0), Math.Max(installiert.Revision, 0));
        string stand = jetzt.Revision > 0 ? jetzt.ToString(4) : jetzt.ToString(3);
        Stand.Text = $"Was sich in welcher Version geändert hat – installiert ist Version {stand}.";

        // The unnormalized version is passed on; Neuerungsblatt fills in missing parts the same
        // way itself.
        Blatt.Zeigen(liste.Abschnitte, installiert);

        // Der Rollbereich erhält nach dem Öffnen den Fokus, damit Pfeil- und
        // Bildtasten ihn sofort rollen.
        Loaded += (_, _) => Rollbereich.Focus();
    }

    /// <summary>
    /// Zeigt das Fenster über <paramref name="besitzer"/> und blockiert, bis es
    /// geschlossen ist.
    /// </summary>
    public static void Zeigen(Window? besitzer, string programmname, Neuerungsliste liste, Version installiert)
    {
        var fenster = new Neuerungsfenster(programmname, liste, installiert);
        if (besitzer is not null)
        {
            fenster.Owner = besitzer;
        }
        fenster.ShowDialog();
    }

    private void SchliessenGeklickt(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Die Eingabetaste schließt wie der Knopf „Schließen“.
    /// </summary>
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // This runs in the preview phase, so Enter closes the window even while a focused child
        // would handle the key.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            Close();
            e.Handled = true;
        }
        // The base call still raises PreviewKeyDown; when Handled is set, the handlers of other
        // elements no longer react.
        base.OnPreviewKeyDown(e);
    }
}
