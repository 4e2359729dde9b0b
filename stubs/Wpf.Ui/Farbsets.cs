// Stellvertreter für WPF-UI (Wpf.Ui.Markup): ein helles und ein dunkles Farbset mit den Pinseln, die
// die Fenster nachschlagen.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

/// <summary>Die Pinsel des gewählten Designs.</summary>
public class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme _theme;

    public ThemesDictionary() => Fuellen();

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            Fuellen();
        }
    }

    private void Fuellen()
    {
        bool dunkel = _theme == ApplicationTheme.Dark;
        Pinsel("ApplicationBackgroundBrush", dunkel ? "#202020" : "#F3F3F3");
        Pinsel("TextFillColorPrimaryBrush", dunkel ? "#FFFFFF" : "#1A1A1A");
        Pinsel("ControlElevationBorderBrush", dunkel ? "#3A3A3A" : "#D0D0D0");
        Pinsel("SystemAccentColorPrimaryBrush", dunkel ? "#60CDFF" : "#005FB8");
        Pinsel("SystemFillColorCautionBrush", dunkel ? "#FCE100" : "#9D5D00");
        Pinsel("SystemFillColorSuccessBrush", dunkel ? "#6CCB5F" : "#0F7B0F");
        Pinsel("SystemFillColorCriticalBrush", dunkel ? "#FF99A4" : "#C42B1C");
    }

    private void Pinsel(string schluessel, string farbe)
    {
        var pinsel = new SolidColorBrush((Color)ColorConverter.ConvertFromString(farbe));
        pinsel.Freeze();
        this[schluessel] = pinsel;
    }
}

/// <summary>
/// Die Stile der Steuerelemente; meist genügen die von WPF. CheckBox und RadioButton setzen aber die
/// Textfarbe des Systems und nehmen darum die des Designs.
/// </summary>
public class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary()
    {
        foreach (var art in new[] { typeof(CheckBox), typeof(RadioButton) })
        {
            var stil = new Style(art);
            stil.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextFillColorPrimaryBrush")));
            this[art] = stil;
        }
    }
}
