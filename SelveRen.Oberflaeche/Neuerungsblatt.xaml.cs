using System.Windows;
using System.Windows.Controls;
using SelveRen.Lizenz.Contract;

namespace SelveRen.Oberflaeche;

/// <summary>
/// Das freistehende Darstellungsstück der Änderungsliste: je Version Überschrift,
/// Datum und Punkte, die installierte Version hervorgehoben.
/// </summary>
public partial class Neuerungsblatt
{
    /// <summary>
    /// Content is set only through Zeigen; until then the list stays empty.
    /// </summary>
    public Neuerungsblatt()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Ersetzt den Inhalt. <paramref name="abschnitte"/> kommen neueste zuerst, wie
    /// das Änderungsverzeichnis sie führt; der Abschnitt <paramref name="installiert"/> erhält
    /// seine Hervorhebung. Ist <paramref name="installiert"/> <c>null</c>, hebt sich
    /// keiner ab.
    /// </summary>
    public void Zeigen(IEnumerable<Versionsabschnitt> abschnitte, Version? installiert = null)
    {
        // Fehlende Teile der Fassung zählen als 0, damit der Vergleich mit den
        // Abschnitten trifft.
        var jetzt = installiert is null
            ? null
            : new Version(installiert.Major, installiert.Minor, Math.Max(installiert.Build, 0), Math.Max(installiert.Revision, 0));

        // ToList builds the entries once, so the sequence is enumerated a single time and later
        // changes to it do not reach the display.
        Versionen.ItemsSource = abschnitte.Select(a => new Eintrag(
            a.Version is null ? "Nächste Version" : $"Version {a.Version}",
            a.Datum is { } d ? $"{d:dd.MM.yyyy}" : "",
            jetzt is not null && a.Nummer == jetzt,
            a.Punkte)).ToList();
    }

    /// <summary>
    /// The properties are public because WPF data binding reads them by reflection.
    /// </summary>
    internal sealed record Eintrag(string Ueberschrift, string Datum, bool Installiert, IReadOnlyList<string> Punkte)
    {
        /// <summary>
        /// DatumSichtbar and InstalliertSichtbar give the template ready Visibility values, so no
        /// converter is needed.
        /// </summary>
        public Visibility DatumSichtbar => Datum.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility InstalliertSichtbar => Installiert ? Visibility.Visible : Visibility.Collapsed;
    }
}
