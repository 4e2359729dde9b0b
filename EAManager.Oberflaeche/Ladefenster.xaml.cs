namespace EAManager.Oberflaeche;

using System.Windows;

using EAManager.Core.Netz;

using Wpf.Ui.Controls;

using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;

/// <summary>
/// Ladefenster — zeigt eine Arbeit, während sie läuft: was gerade geschieht,
/// wie weit es ist und wie viel schon da ist. Die <c>Arbeit</c> meldet ihren
/// Stand über ein <see cref="IProgress{T}"/>, das Fenster hüllt sie in ein
/// <see cref="CancellationTokenSource"/> und beendet sich, wenn sie fertig ist.
///
/// <para>
/// Das Fenster ist der Ort, an dem Fehler der Arbeit gemeldet werden; ein
/// <see cref="EAManager.Core.Netz.Paketfehler"/> wird dabei eigens eingeordnet.
/// </para>
/// </summary>
public partial class Ladefenster : FluentWindow
{
	private readonly CancellationTokenSource _abbruch = new();

	private Ladefenster(string titel, string was)
	{
		InitializeComponent();
		Title = titel;
		Titelleiste.Title = titel;
		Was.Text = was;
		Menge.Text = "Verbindung wird aufgebaut …";
	}

	/// <summary>
	/// Lädt mit einem Fenster, das mitläuft. Das Ergebnis der <c>Arbeit</c>
	/// kommt zurück, wenn sie gelang; schlug sie fehl, wird der Fehler
	/// gemeldet und <c>null</c> geliefert, ebenso nach einem Abbruch.
	/// </summary>
	public static string? Laden(string titel, string was, string misslungen,
		string nachsatz,
		Func<IProgress<(long Bytes, long? Gesamt)>, CancellationToken, Task<string>> arbeit,
		Window? besitzer = null)
	{
		var fenster = new Ladefenster(titel, was);

		if (besitzer is not null)
		{
			fenster.Owner = besitzer;
			fenster.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}

		string? ergebnis = null;
		Exception? fehler = null;

		// Created on the UI thread, the Progress object posts Zeigen back to that thread, so the
		// controls may be touched there.
		var fortschritt = new Progress<(long Bytes, long? Gesamt)>(fenster.Zeigen);

		// The work starts in Loaded, so the window is visible first. ShowDialog blocks here until
		// the handler closes the window.
		fenster.Loaded += async (_, _) =>
		{
			try
			{
				// ConfigureAwait(true) keeps the continuation on the UI thread, which Close
				// requires.
				ergebnis = await arbeit(fortschritt, fenster._abbruch.Token).ConfigureAwait(true);
			}
			catch (OperationCanceledException)
			{
				// abgebrochen – kein Fehler, nur Ruhe
			}
			catch (Exception ex)
			{
				fehler = ex;
			}

			// Closing in every outcome ends ShowDialog. An error is reported only after the window
			// is gone.
			fenster.Close();
		};

		fenster.ShowDialog();

		if (fehler is not null)
		{
			Melden(fehler, titel, misslungen, nachsatz);
		}

		return ergebnis;
	}

	// Ein Paketfehler wird als Warnung gemeldet, jeder andere Fehler als Hinweis mit seinem Text.
	private static void Melden(Exception fehler, string titel, string misslungen, string nachsatz)
		=> MessageBox.Show(
			fehler is Paketfehler
				? fehler.Message + "\n\n" + nachsatz
				: $"{misslungen} {nachsatz}\n\n{fehler.Message}",
			titel, MessageBoxButton.OK,
			fehler is Paketfehler ? MessageBoxImage.Warning : MessageBoxImage.Information);

	private void Zeigen((long Bytes, long? Gesamt) stand)
	{
		// A missing or zero total would make the ratio meaningless, so the bar then shows only
		// activity.
		if (stand.Gesamt is long g && g > 0)
		{
			Balken.IsIndeterminate = false;
			// The bar runs from 0 to 1, so 5 MB of 20 MB gives 0.25.
			Balken.Value = (double)stand.Bytes / g;
			Menge.Text = $"{Mb(stand.Bytes)} von {Mb(g)} MB";
		}
		else
		{
			// ohne Längenangabe zeigt die Anzeige nur die bisher geholte Menge
			Balken.IsIndeterminate = true;
			Menge.Text = $"{Mb(stand.Bytes)} MB geladen";
		}
	}

	/// <summary>
	/// 1,048,576 bytes make one MB, so 3,670,016 bytes show as 3.5 with one decimal.
	/// </summary>
	private static string Mb(long bytes) => (bytes / 1_048_576d).ToString("N1");

	// Hält die noch laufende Arbeit an.
	private void AbbrechenGeklickt(object sender, RoutedEventArgs e)
	{
		Abbrechen.IsEnabled = false;
		Was.Text = "Wird abgebrochen …";
		_abbruch.Cancel();
	}

	protected override void OnClosed(EventArgs e)
	{
		// Closing through the title bar also cancels work that is still running.
		_abbruch.Cancel();
		_abbruch.Dispose();
		base.OnClosed(e);
	}
}
