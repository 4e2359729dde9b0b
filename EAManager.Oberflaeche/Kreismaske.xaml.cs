namespace EAManager.Oberflaeche;

using System.Windows;
using System.Windows.Input;

using Wpf.Ui.Controls;

/// <summary>
/// Kreismaske — eine Eingabe mit Name und Kurzwort, die beim Übernehmen
/// geprüft wird. Liefert der Prüfer <c>null</c>, ist der Eintrag gültig
/// und der Dialog schließt sich von selbst.
///
/// <para>
/// Das Kürzel erzeugt sie nie selbst. Leer heißt eben leer.
/// </para>
/// </summary>
public partial class Kreismaske : FluentWindow
{
	private readonly Func<string, string, string?> _pruefen;

	private Kreismaske(string titel, string name, string kurz,
		Func<string, string, string?> pruefen)
	{
		InitializeComponent();

		Title = titel;
		Titelleiste.Title = titel;
		NameFeld.Text = name;
		KurzFeld.Text = kurz;
		_pruefen = pruefen;

		// Focus is set once the window has loaded. SelectAll lets typing replace a preset name.
		Loaded += (_, _) =>
		{
			NameFeld.Focus();
			NameFeld.SelectAll();
		};
	}

	/// <summary>
	/// Fragt eine Eingabe ab. Der Rückgabewert ist das Paar aus Name und
	/// Kürzel, jeweils ohne Leerraum am Rand – oder <c>null</c>, wenn
	/// abgebrochen wurde.
	/// </summary>
	public static (string Name, string Kurz)? Fragen(Window besitzer,
		string titel, Func<string, string, string?> pruefen,
		string name = "", string kurz = "")
	{
		var fenster = new Kreismaske(titel, name, kurz, pruefen) { Owner = besitzer };

		// Escape, Abbrechen and closing the window all leave DialogResult not true, so the caller
		// gets null.
		return fenster.ShowDialog() == true
			? (fenster.NameFeld.Text.Trim(), fenster.KurzFeld.Text.Trim())
			: null;
	}

	protected override void OnPreviewKeyDown(KeyEventArgs e)
	{
		// Enter übernimmt — aber nur, wenn die Eingabe gültig ist. So kommt
		// niemand um den Hinweis herum.
		switch (e.Key)
		{
			// Handling Enter in the preview phase stops it from reaching the text boxes or
			// buttons, so it always goes through the same check as the button.
			case Key.Enter:
				Abschliessen();
				e.Handled = true;
				break;

			case Key.Escape:
				DialogResult = false;
				e.Handled = true;
				break;
		}

		base.OnPreviewKeyDown(e);
	}

	private void UebernehmenGeklickt(object sender, RoutedEventArgs e) => Abschliessen();

	private void AbbrechenGeklickt(object sender, RoutedEventArgs e) => DialogResult = false;

	// Prüft und schließt — oder zeigt, warum noch nicht.
	private void Abschliessen()
	{
		// The validator gets the same trimmed values that Fragen returns, so what it approves is
		// exactly what the caller receives.
		var hinweis = _pruefen(NameFeld.Text.Trim(), KurzFeld.Text.Trim());

		Hinweis.Text = hinweis ?? string.Empty;
		Hinweis.Visibility = hinweis == null ? Visibility.Collapsed : Visibility.Visible;

		if (hinweis is null)
		{
			// Setting DialogResult closes the modal window. ShowDialog yields true only here, so
			// Fragen returns a pair only after the validator accepted it.
			DialogResult = true;
		}
	}
}
