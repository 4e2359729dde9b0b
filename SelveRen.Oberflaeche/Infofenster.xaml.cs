using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace SelveRen.Oberflaeche;

/// <summary>
/// Das Dialogfenster „Über ...“: Programmsymbol, Name, Fassung, Hersteller,
/// Netzadresse und der Lizenzstand.
/// </summary>
/// <remarks>
/// Der Lizenzstand kommt als <see cref="Lizenzanzeige"/> von der aufrufenden
/// Anwendung – sei es aus dem Lizenzserver oder aus dem Zwischenspeicher.
/// </remarks>
public partial class Infofenster
{
    /// <summary>
    /// Only read by LizenzstandZeigen and LizenzGeklickt; it is set once in the constructor and
    /// never replaced.
    /// </summary>
    private readonly Lizenzanzeige _lizenz;

    private Infofenster(Programminfo programm, Lizenzanzeige lizenz)
    {
        // InitializeComponent must run first, because the named elements below stay null until the
        // XAML is loaded.
        InitializeComponent();
        _lizenz = lizenz;

        Title = $"Über {programm.Name}";
        // The TitleBar from WPF UI draws its own caption, so the window title is copied into it.
        Titelleiste.Title = Title;

        Programmsymbol.Source = programm.Symbol;
        Programmsymbol.Visibility = programm.Symbol is null ? Visibility.Collapsed : Visibility.Visible;
        Programmname.Text = programm.Name;
        Programmbeschreibung.Text = programm.Beschreibung;
        // Empty Fassung or Hersteller still leaves the separator, e.g. "Fassung  · SelveRen".
        Programmfassung.Text = $"Fassung {programm.Fassung} · {programm.Hersteller}";
        Netzadresse.Text = programm.Netzadresse;
        // Sichtbar expects a non-null string; an empty Netzadresse hides the whole link line.
        Netzzeile.Visibility = Sichtbar(programm.Netzadresse);

        // Runs last, after every field is filled, so the license area is built from a complete
        // state.
        LizenzstandZeigen();
    }

    /// <summary>
    /// Öffnet das Infofenster über <paramref name="besitzer"/> und blockiert, bis es
    /// geschlossen ist.
    /// </summary>
    /// <param name="besitzer">
    /// Das Fenster, über dem der Dialog erscheint. Darf <c>null</c> sein.
    /// </param>
    public static void Zeigen(Window? besitzer, Programminfo programm, Lizenzanzeige lizenz)
    {
        var fenster = new Infofenster(programm, lizenz);
        // Without an owner, CenterOwner has nothing to center on and the dialog opens at the
        // default position.
        if (besitzer is not null)
        {
            fenster.Owner = besitzer;
        }
        // ShowDialog blocks the caller until the window closes.
        fenster.ShowDialog();
    }

    private void LizenzstandZeigen()
    {
        Zustandsname.Text = Lizenztext.Zustand(_lizenz);
        Zustandsabzeichen.Background = Abzeichenfarbe();

        // Ohne Zeitstempel wäre hier nichts zu zählen; die Zeile entfällt dann.
        Restlaufzeit.Text = _lizenz.IstDemo ? Lizenztext.Restlaufzeit(_lizenz) : "";
        // Non-demo states always get an empty text here, so the remaining-time line is hidden for
        // them.
        Restlaufzeit.Visibility = Sichtbar(Restlaufzeit.Text);

        Lizenznummer.Text = _lizenz.Lizenznummer;
        // The label "Lizenznummer" is hidden together with the value when there is no number.
        Zeile(NummernBeschriftung, Lizenznummer);

        Gueltigkeit.Text = Lizenztext.Gueltigkeit(_lizenz);
        Zeile(GueltigkeitBeschriftung, Gueltigkeit);

        // Format "D" gives the hyphenated 36-character form; Guid.Empty counts as having no
        // identifier.
        Kennung.Text = _lizenz.Kennung == Guid.Empty ? "unbekannt" : _lizenz.Kennung.ToString("D");

        Zwischenspeicherhinweis.Text = Lizenztext.Zwischenspeicherhinweis(_lizenz);
        Zwischenspeicherhinweis.Visibility = Sichtbar(Zwischenspeicherhinweis.Text);

        // RegistrierungAnbieten is false when there is no address, so the button never opens an
        // empty target.
        Lizenzknopf.Visibility = _lizenz.RegistrierungAnbieten ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Legt eine Beschriftung zusammen mit ihrem Wert fest – beide erscheinen oder
    /// beide verschwinden.
    /// </summary>
    private static void Zeile(UIElement beschriftung, System.Windows.Controls.TextBlock wert)
    {
        // One visibility value for both elements, so a label never stands without its value.
        Visibility sichtbar = Sichtbar(wert.Text);
        beschriftung.Visibility = sichtbar;
        wert.Visibility = sichtbar;
    }

    /// <summary>
    /// Null is not handled: Length on a null text throws.
    /// </summary>
    private static Visibility Sichtbar(string text) => text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Die Stufen sind nicht Zierde, sondern Sicherheit: Ein abgelaufener Schlüssel
    /// darf nicht so aussehen wie ein gültiger.
    /// </summary>
    private Brush Abzeichenfarbe()
    {
        (string Schluessel, Color Rueckfall) stufe = _lizenz.Zustand switch
        {
            _ when _lizenz.IstDemo
                => ("SystemFillColorCautionBrush", Color.FromRgb(0x9D, 0x5D, 0x00)),
            "Lizenziert" => ("SystemFillColorSuccessBrush", Color.FromRgb(0x0F, 0x7B, 0x0F)),
            _ => ("SystemFillColorCriticalBrush", Color.FromRgb(0xC4, 0x2B, 0x1C))
        };

        // Die Farben kommen aus den Ressourcen von WPF UI und folgen so dem hellen
        // oder dunklen Design. Fehlen sie, gilt die feste Rückfallfarbe.
        return TryFindResource(stufe.Schluessel) as Brush
            ?? new SolidColorBrush(stufe.Rueckfall);
    }

    /// <summary>
    /// Only reachable while the button is visible, and that requires a non-empty
    /// Registrierungsadresse.
    /// </summary>
    private void LizenzGeklickt(object sender, RoutedEventArgs e)
        => ImBrowserOeffnen(_lizenz.Registrierungsadresse);

    private void NetzadresseGeklickt(object sender, RoutedEventArgs e)
    {
        // Takes the shown text, not Programminfo, because the Run holds the same value.
        string netz = Netzadresse.Text;
        if (netz.Length == 0)
        {
            return;
        }
        // Ohne Schema ließe sich die Adresse nicht im Browser öffnen.
        if (!netz.Contains("://"))
        {
            netz = "https://" + netz;
        }
        ImBrowserOeffnen(netz);
    }

    /// <summary>
    /// Öffnet die Adresse im Standardbrowser; gelingt das nicht, nennt ein Hinweis
    /// die Adresse zum Aufrufen von Hand.
    /// </summary>
    private void ImBrowserOeffnen(string adresse)
    {
        // Any failure to start, including a missing browser association, leads to the message
        // below.
        try
        {
            // UseShellExecute is needed on .NET Core and later, because without it the URL is
            // started as an executable and the call fails.
            Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The dialog is owned by this window so it stays in front of it, and the address is
            // shown in full for copying.
            MessageBox.Show(
                this,
                $"Der Browser ließ sich nicht öffnen. Bitte rufen Sie diese Adresse von Hand auf:\n\n{adresse}\n\n{ex.Message}",
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void SchliessenGeklickt(object sender, RoutedEventArgs e) => Close();
}
