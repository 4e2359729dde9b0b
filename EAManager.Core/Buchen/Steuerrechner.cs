using EAManager.Core.Modell;

namespace EAManager.Core.Buchen;

/// <summary>
/// Leitet aus erfasster Brutto-Netto-Steuer und Steuersatz die Seiten
/// ab, die zu buchen sind. ea-Manager rechnet immer von der erfassten
/// Seite des Satzes: der Steuersatz einer
/// Ausgabe mit 19% legt die Vorsteuer auf das 19%-Konto fest.
/// </summary>
public static class Steuerrechner
{
    /// <summary>Kontoarten des Kontenplans: 4 = USt, 3 = VSt.</summary>
    public const int KontoartUst = 4;
    public const int KontoartVst = 3;

    /// <summary>Feste Konten fuer innergemeinschaftliche Vorgaenge und die Einfuhrumsatzsteuer.</summary>
    public const int KontoUstInnergemeinschaftlich = 1021;
    public const int KontoVstInnergemeinschaftlich = 2021;
    public const int KontoEinfuhrumsatzsteuer = 3000;

    /// <summary>Liefert das Konto eines Steuersatzes und einer Kontoart, oder keines.</summary>
    public delegate int? Kontofinder(decimal steuersatz, int kontoart);

    /// <summary>
    /// Zerlegt einen Beleg in seine Kontenbewegungen.
    /// <paramref name="kontoFinden"/> liefert das Konto eines Steuersatzes
    /// aus dem Kontenplan; ohne Konto entsteht keine Bewegung.
    /// </summary>
    public static IReadOnlyList<Kontenbewegung> Bewegungen(
        Beleg beleg,
        Kontofinder kontoFinden)
    {
        switch (beleg.Art)
        {
            case Buchungsart.Einnahme:
            {
                int? ust = kontoFinden(beleg.Steuersatz, KontoartUst);
                // Without a matching account in the chart, an income produces no entry at all
                // rather than an error.
                return ust is null
                    ? []
                    : [new Kontenbewegung(ust.Value, EnthalteneSteuer(beleg.Betrag, beleg.Steuersatz))];
            }
            case Buchungsart.Ausgabe:
            {
                int? vst = kontoFinden(beleg.Steuersatz, KontoartVst);
                return vst is null
                    ? []
                    : [new Kontenbewegung(vst.Value, EnthalteneSteuer(beleg.Betrag, beleg.Steuersatz))];
            }
            case Buchungsart.Innergemeinschaftlich:
            {
                // Intra-community amounts are net, so the tax is added on top: 1000.00 at 19
                // percent gives 190.00, booked to both the output and input account so they cancel
                // out.
                decimal steuer = Geld.AufCent(beleg.Betrag * beleg.Steuersatz / 100m);
                return
                [
                    new Kontenbewegung(KontoUstInnergemeinschaftlich, steuer),
                    new Kontenbewegung(KontoVstInnergemeinschaftlich, steuer)
                ];
            }
            case Buchungsart.Einfuhrumsatzsteuer:
                // The full voucher amount is booked as import VAT, without any rate applied.
                return [new Kontenbewegung(KontoEinfuhrumsatzsteuer, beleg.Betrag)];
            default:
                // Any other voucher type produces no account entries.
                return [];
        }
    }

    /// <summary>
    /// Die in einem Brutto-Betrag enthaltene Steuer, auf Cent gerundet.
    /// Mit 0% ist nichts enthalten.
    /// </summary>
    public static decimal EnthalteneSteuer(decimal brutto, decimal steuersatz)
    {
        if (steuersatz == 0m) return 0m;
        // Tax is extracted from a gross amount: 119.00 at 19 percent gives 119.00 - 119.00/1.19 =
        // 19.00.
        return Geld.AufCent(brutto - brutto / ((steuersatz + 100m) / 100m));
    }
}
