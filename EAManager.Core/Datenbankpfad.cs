namespace EAManager.Core;

/// <summary>
/// Bestimmt den absoluten Pfad, unter dem wir die Datenbank ablegen.
/// Alle Programme und der Dienst verwenden bewusst denselben Ort:
/// neben der jeweils laufenden Datei, denn dieselbe 'ea.db' gehört
/// keiner einzelnen Anwendung. Ein Lauf ohne Datenbank neben dem Programm
/// fällt für jedermann auf denselben Gemeinschaftsordner zurück.
/// </summary>
public static class Datenbankpfad
{
    /// <summary>Dateiname der Datenbank.</summary>
    public const string Dateiname = "ea.db";

    /// <summary>Herstellerordner unter dem Gemeinschaftsordner für Programmdaten.</summary>
    private const string HerstellerOrdner = "SelveRen";

    /// <summary>Programmordner unter dem Herstellerordner.</summary>
    private const string ProduktOrdner = "EAManager";

    /// <summary>
    /// Liefert den absoluten Pfad der gemeinsamen Datenbank.
    /// Liegt die Datenbank neben dem Programm, wird sie dort weiter
    /// verwendet (bisheriges Verhalten und gewünschte Flexibilität);
    /// andernfalls ist der gemeinsame Programmdatenordner der Vorgabeort,
    /// damit das Programm zugleich für jedermann läuft.
    /// </summary>
    public static string Ermitteln()
    {
        // A database already lying next to the running program takes precedence, so such setups
        // keep working; only when it is absent does the shared program-data folder apply.
        var neben = Path.Combine(AppContext.BaseDirectory, Dateiname);
        if (File.Exists(neben)) return neben;
        var ordner = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            HerstellerOrdner, ProduktOrdner, "Data");
        // Creating the folder does nothing harmful when it already exists, and it ensures the
        // returned path always has an existing parent folder.
        Directory.CreateDirectory(ordner);
        return Path.Combine(ordner, Dateiname);
    }
}
