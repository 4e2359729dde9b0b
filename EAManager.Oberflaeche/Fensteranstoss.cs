using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace EAManager.Oberflaeche;

/// <summary>
/// Verschiebt nach dem Laden jedes Fensters dessen Inhalt kurz um einen
/// Bruchteil eines Pixels und wieder zurück, damit er neu gezeichnet wird.
/// </summary>
internal static class Fensteranstoss
{
    private static bool _eingerichtet;

    public static void Einrichten()
    {
        // Class handlers cannot be removed, so registering twice would run the nudge twice per
        // window.
        if (_eingerichtet)
            return;

        _eingerichtet = true;

        // A class handler reaches every FluentWindow in the process, including those created
        // later.
        EventManager.RegisterClassHandler(typeof(FluentWindow), FrameworkElement.LoadedEvent,
            (RoutedEventHandler)Geladen);
    }

    private static void Geladen(object sender, RoutedEventArgs e)
    {
        if (sender is not Window fenster || fenster.Content is not UIElement inhalt)
            return;

        // Erst, wenn die Anwendung sonst nichts mehr zu tun hat.
        fenster.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() =>
        {
            var vorher = inhalt.RenderTransform;

            // A shift of 0.01 pixels is too small to see but changes the render transform and so
            // forces a redraw.
            inhalt.RenderTransform = new TranslateTransform(0.0, 0.01);

            // Queued again at ContextIdle so the original transform returns only after the shifted
            // frame has been processed.
            fenster.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,
                () => inhalt.RenderTransform = vorher);
        }));
    }
}
