using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using EAManager.ViewModels;
using Wpf.Ui.Controls;

namespace EAManager.Oberflaeche;

/// <summary>
/// Stammdatenfenster: Stammdaten des geöffneten Mandanten ändern.
///
/// Das Fenster ist eine schmale XAML-Schicht über <see cref="StammdatenViewModel"/>.
/// </summary>
public partial class Stammdatenfenster : FluentWindow {
    private readonly StammdatenViewModel _modell;

    /// <summary>Ob gespeichert wurde.</summary>
    public bool WurdeGespeichert { get; private set; }

    private Stammdatenfenster(StammdatenViewModel modell) {
        InitializeComponent();
        _modell = modell;
        DataContext = modell;
        // Focus is set on Loaded because before that the field cannot take the keyboard focus.
        Loaded += (_, _) => NameFeld.Focus();
    }

    /// <summary>Zeigt das Fenster; liefert bei gelungenem Speichern <see langword="true"/>.</summary>
    public static bool Zeigen(Window? besitzer, StammdatenViewModel modell) {
        var fenster = new Stammdatenfenster(modell) { Owner = besitzer };
        fenster.ShowDialog();
        return fenster.WurdeGespeichert;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e) {
        switch (e.Key) {
            // Only a plain Enter saves; Enter with Shift or Ctrl passes on to the focused control.
            case Key.Enter when Keyboard.Modifiers == ModifierKeys.None:
                Speichern();
                e.Handled = true;
                break;
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
        }
        base.OnPreviewKeyDown(e);
    }

    private void SpeichernGeklickt(object sender, RoutedEventArgs e) => Speichern();
    private void AbbrechenGeklickt(object sender, RoutedEventArgs e) => Close();

    private void Speichern() {
        // If the model refuses to save, the window stays open so the input can be corrected.
        if (!_modell.Speichern()) return;
        // Set before Close so Zeigen reads true after ShowDialog returns.
        WurdeGespeichert = true;
        Close();
    }
}

/// <summary>
/// Ein Datum (<see cref="DateOnly"/>) als <see cref="DateTime"/> für ein Datumsfeld,
/// das <see cref="DateTime"/> erwartet.
/// </summary>
public sealed class DatumWandler : IValueConverter {
    public object? Convert(object? wert, Type ziel, object? p, CultureInfo kultur)
        => wert is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : null;

    public object? ConvertBack(object? wert, Type ziel, object? p, CultureInfo kultur)
        => wert is DateTime d ? DateOnly.FromDateTime(d) : null;
}

/// <summary>
/// Der Geldwert (<see cref="decimal"/>) als <see cref="double"/> für ein Zahlenfeld,
/// das <see cref="double"/> erwartet.
/// </summary>
public sealed class DezimalWandler : IValueConverter {
    public object? Convert(object? wert, Type ziel, object? p, CultureInfo kultur)
        => wert is decimal d ? (double)d : null;

    public object? ConvertBack(object? wert, Type ziel, object? p, CultureInfo kultur)
        => wert is double d ? (decimal)d : null;
}

/// <summary>
/// Eine Ganzzahl als <see cref="double"/>; was zurück keine Zahl ist, wird zu 0.
/// </summary>
public sealed class GanzzahlWandler : IValueConverter {
    public object? Convert(object? wert, Type ziel, object? p, CultureInfo kultur)
        => wert is int i ? (double)i : null;

    /// <summary>
    /// The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2. NaN and values beyond the int
    /// range give no fixed result.
    /// </summary>
    public object? ConvertBack(object? wert, Type ziel, object? p, CultureInfo kultur)
        => wert is double d ? (int)d : 0;
}

/// <summary>Wahrheitswert als Sichtbarkeit.</summary>
public sealed class WahrheitZuSichtbarkeit : IValueConverter {
    public object? Convert(object? wert, Type ziel, object? p, CultureInfo kultur)
        => wert is true
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    public object? ConvertBack(object? wert, Type ziel, object? p, CultureInfo kultur)
        => throw new NotSupportedException();
}

/// <summary>
/// Text als Sichtbarkeit – ohne Text ausgeblendet.
/// </summary>
public sealed class TextZuSichtbarkeit : IValueConverter {
    public object? Convert(object? wert, Type ziel, object? p, CultureInfo kultur)
        => string.IsNullOrWhiteSpace(wert as string)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;

    public object? ConvertBack(object? wert, Type ziel, object? p, CultureInfo kultur)
        => throw new NotSupportedException();
}
