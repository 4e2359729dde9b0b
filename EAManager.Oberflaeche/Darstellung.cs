using EAManager.Core.Repositories;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Window = System.Windows.Window;

namespace EAManager.Oberflaeche;

/// <summary>
/// Hält und setzt die Oberflächenfarbe. Die Wahl des Benutzers wird in den Grundlagen
/// gespeichert; ohne eine Wahl folgt die Oberfläche dem Design des Systems.
/// </summary>
public sealed class Darstellung
{
    private readonly GrundlagenRepository _grundlagen;
    private const string Schluessel = "Darstellung";

    /// <summary>Das Fenster, dessen Designwechsel verfolgt wird.</summary>
    private Window? _bewacht;
    private bool _wacht;

    public Darstellung(GrundlagenRepository grundlagen)
    {
        _grundlagen = grundlagen;
    }

    /// <summary>Die gerade eingestellte Farbe.</summary>
    public Darstellungsart Gewaehlt { get; private set; } = Darstellungsart.System;

    /// <summary>
    /// Setzt den gespeicherten Wunsch des Benutzers um und merkt sich das Fenster, das
    /// dem Designwechsel des Systems folgt.
    /// </summary>
    public void Anwenden(Window fenster)
    {
        _bewacht = fenster;
        // A missing or unknown stored value falls back to following the system theme.
        Gewaehlt = Enum.TryParse(_grundlagen.Lies(Schluessel), out Darstellungsart gewaehlt)
            ? gewaehlt
            : Darstellungsart.System;
        Umsetzen();
    }

    /// <summary>Wählt eine Darstellung und speichert sie.</summary>
    public void Waehlen(Darstellungsart art)
    {
        Gewaehlt = art;
        Umsetzen();
        // The choice is applied before it is saved, so the display changes even if the write
        // fails.
        _grundlagen.Schreibe(Schluessel, art.ToString());
    }

    private void Umsetzen()
    {
        if (Gewaehlt == Darstellungsart.System)
        {
            ApplicationThemeManager.ApplySystemTheme();
            // Dem Designwechsel des Betriebssystems folgen, das Fenster nur einmal anmelden.
            if (_bewacht is not null && !_wacht)
            {
                SystemThemeWatcher.Watch(_bewacht, WindowBackdropType.Mica, updateAccent: true);
                _wacht = true;
            }
        }
        else
        {
            // Eine feste Wahl soll dem Designwechsel des Systems nicht mehr folgen.
            if (_wacht && _bewacht is { IsLoaded: true })
            {
                SystemThemeWatcher.UnWatch(_bewacht);
                _wacht = false;
            }
            ApplicationThemeManager.Apply(
                Gewaehlt == Darstellungsart.Dunkel ? ApplicationTheme.Dark : ApplicationTheme.Light,
                WindowBackdropType.Mica,
                updateAccent: true);
        }
    }
}
