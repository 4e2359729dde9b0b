namespace EAManager.Core;

/// <summary>
/// Beträge werden intern als Ganzzahl in Tausendstel Euro geführt (exakt,
/// ohne Fließkommafehler). Im Programm und im Datenaustausch (im JSON und
/// im XML) aber steht immer der Euro-Betrag als Dezimalzahl — z. B. 12.53,
/// niemals 12530. Das ist das entscheidende Gegenstück zur Steuersatz-
/// Konvention (dort kommt ebenfalls die Ganzzahl-Umrechnung ins Spiel).
/// </summary>
public static class Geld
{
    /// <summary>Anzahl der Nachkommastellen, die wir aufzeichnen.</summary>
    public const int Nachkommastellen = 3;   // Tausendstel

    /// <summary>1 Euro = 1000 Tausendstel.</summary>
    private const decimal Skala = 1000m;

    /// <summary>Macht aus 123,456 → 123456 (Tausendstel). Kaufmännisch gerundet (AwayFromZero), nicht das Banker's Rounding von .NET.</summary>
    public static long ZuTausendstel(decimal betrag) => (long)decimal.Round(betrag * Skala, 0, MidpointRounding.AwayFromZero);

    /// <summary>Macht aus 123456 → 123,456 Euro.</summary>
    public static decimal ZuEuro(long tausendstel) => tausendstel / Skala;

    /// <summary>Kaufmännische Rundung einer Euro-Anzeige auf Cent (AwayFromZero, nicht die MidpointRounding-Falle).</summary>
    public static decimal AufCent(decimal betrag) => decimal.Round(betrag, 2, MidpointRounding.AwayFromZero);

    /// <summary>Ob der Betrag mehr Nachkommastellen hat, als aufgezeichnet werden, und beim Umrechnen gerundet würde.</summary>
    public static bool VerliertGenauigkeit(decimal betrag) => decimal.Round(betrag, Nachkommastellen, MidpointRounding.AwayFromZero) != betrag;
}
