/*
 * Turns finished evaluation results into printable reports. Each public method maps one result
 * type to a list of Berichtszeile rows (value, group, sum and result rows), a fixed set of
 * Berichtsspalte columns and a title, and passes name and period through unchanged. Journal,
 * Finanzamt and Details also attach a Datenblatt holding one plain string row per record. All
 * amounts and rates become strings here through Zahl and Prozent. The methods share no state and
 * can be called in any order.
 */
using System.Collections.Generic;
using System.Linq;
using EAManager.Core.Auswertungen;

namespace EAManager.Reporting.Berichte;

/// <summary>
/// Baut aus den Auswertungsergebnissen die fertigen <see cref="Bericht">Berichte</see> —
/// Titel, Name, Spalten, Zeilen.
/// </summary>
public static class Berichtsbau
{
    /// <summary>
    /// "N2" formats with two decimals and group separators of the current culture, so 1234.5
    /// becomes "1.234,50" under de-DE and "1,234.50" under the invariant culture.
    /// </summary>
    private static string Zahl(decimal wert) => wert.ToString("N2");

    /// <summary>
    /// Ein Steuerbetrag; fehlt er oder ist er 0, bleibt die Zelle leer.
    /// </summary>
    private static string ZahlOderLeer(decimal? wert) => wert is null or 0 ? string.Empty : Zahl(wert.Value);

    /// <summary>
    /// "0.###" keeps up to three decimals and drops trailing zeros, so 20 gives "20", 5.5 gives
    /// "5,5" under de-DE and 0 gives "0".
    /// </summary>
    private static string Prozent(decimal satz) => satz.ToString("0.###");

    /// <summary>
    /// Builds the VAT cross-check: one row per revenue entry in the order of Erloese, a fixed
    /// intra-community row, the total, then the input-tax rows and the closing balance.
    /// </summary>
    public static Bericht Verprobung(Verprobungsergebnis ergebnis, string name, string zeitraum)
    {
        var zeilen = new List<Berichtszeile>();
        foreach (var erloes in ergebnis.Erloese)
        {
            // The label carries the rate, so a 13 % entry is labelled "Erlöse 13%".
            zeilen.Add(Berichtszeile.Wert(
                $"Erlöse {Prozent(erloes.Steuersatz)}%", Zahl(erloes.Bemessung), Zahl(erloes.Umsatzsteuer)));
        }
        // The label text including its rate is fixed and is not derived from the data.
        zeilen.Add(Berichtszeile.Wert(
            "Umsatzsteuer aus innergem. Erwerb 20%",
            Zahl(ergebnis.BemessungInnergemeinschaftlich),
            Zahl(ergebnis.UstInnergemeinschaftlich)));
        zeilen.Add(Berichtszeile.Summe("Gesamtsumme", Zahl(ergebnis.BemessungGesamt), Zahl(ergebnis.UstGesamt)));

        // Input-tax rows have no base amount, so the middle cell stays empty and the amount lands
        // in the "Umsatzsteuer" column.
        zeilen.Add(Berichtszeile.Wert("Vorsteuer", string.Empty, Zahl(ergebnis.Vorsteuer)));
        zeilen.Add(Berichtszeile.Wert(
            "    davon Vorsteuer KFZ (KZ 027)", string.Empty, Zahl(ergebnis.VorsteuerKfz)));
        zeilen.Add(Berichtszeile.Wert(
            "    davon Vorsteuer Gebäude (KZ 028)", string.Empty, Zahl(ergebnis.VorsteuerGebaeude)));
        zeilen.Add(Berichtszeile.Wert("Einfuhrumsatzsteuer", string.Empty, Zahl(ergebnis.Einfuhrumsatzsteuer)));
        zeilen.Add(Berichtszeile.Wert(
            "Vorsteuer aus innergem. Erwerb 20%", string.Empty, Zahl(ergebnis.VorsteuerInnergemeinschaftlich)));
        // IstZahllast only picks the label; Finanzamt is printed as it comes, with its sign
        // unchanged.
        zeilen.Add(Berichtszeile.Ergebnis(
            ergebnis.IstZahllast ? "Zahllast" : "Gutschrift", string.Empty, Zahl(ergebnis.Finanzamt)));

        // Every row above passes a label and two cells, which line up with these three columns.
        var spalten = new[]
        {
            new Berichtsspalte(string.Empty, false, 3),
            new Berichtsspalte("Bemessungsgrundlage (netto)", true, 1.4),
            new Berichtsspalte("Umsatzsteuer", true, 1.2)
        };
        return new Bericht("Umsatzsteuerverprobung", name, zeitraum, spalten, zeilen);
    }

    public static Bericht Journal(
        IReadOnlyList<Journalzeile> zeilen, string name, string zeitraum)
    {
        var spalten = new[]
        {
            new Berichtsspalte("Datum", false, 1.0),
            new Berichtsspalte("Belegnummer", true, 1.4),
            new Berichtsspalte("Buchungstext", false, 3.0),
            new Berichtsspalte("Betrag", true, 1.2),
            new Berichtsspalte("Steuersatz", true, 1.0),
            new Berichtsspalte("VST", true, 1.2),
            new Berichtsspalte("UST", true, 1.2)
        };
        // On screen, a missing or zero input or output tax shows as an empty cell through
        // ZahlOderLeer.
        var berichtszeilen = zeilen.Select(z => Berichtszeile.Wert(
            z.Buchungsdatum.ToString("dd.MM.yyyy"), z.Belegnummer.ToString(), z.Text,
            Zahl(z.Betrag), Prozent(z.Steuersatz), ZahlOderLeer(z.Vorsteuer), ZahlOderLeer(z.Umsatzsteuer))).ToList();
        // The data sheet differs from the display: missing taxes become 0 and print as "0,00",
        // Steuersatz comes before Betrag, and Buchungskreis is added. The header list must stay in
        // the same order as the array built for each row.
        var daten = new Datenblatt(
            ["Datum", "Belegnummer", "Text", "Steuersatz", "Betrag", "VST", "UST", "Buchungskreis"],
            zeilen.Select(z => (IReadOnlyList<string>)new[]
            {
                z.Buchungsdatum.ToString("dd.MM.yyyy"), z.Belegnummer.ToString(), z.Text,
                Prozent(z.Steuersatz), Zahl(z.Betrag), Zahl(z.Vorsteuer ?? 0), Zahl(z.Umsatzsteuer ?? 0),
                z.Buchungskreis
            }).ToList());
        return new Bericht("Buchungsjournal", name, zeitraum, spalten, berichtszeilen, daten);
    }

    public static Bericht Finanzamt(
        IReadOnlyList<Finanzamtzeile> zeilen, string name, string zeitraum)
    {
        var spalten = new[]
        {
            new Berichtsspalte("Datum", false, 1.0),
            new Berichtsspalte("Belegnummer", true, 1.4),
            new Berichtsspalte("Buchungstext", false, 3.0),
            new Berichtsspalte("Bruttobetrag", true, 1.3),
            new Berichtsspalte("Steuersatz", true, 1.0),
            new Berichtsspalte("VST", true, 1.2),
            new Berichtsspalte("UST", true, 1.2)
        };
        // Vorsteuer and Umsatzsteuer are passed straight to Zahl in the data sheet, so here they
        // hold values. ZahlOderLeer still blanks zeros in the displayed rows.
        var berichtszeilen = zeilen.Select(z => Berichtszeile.Wert(
            z.Buchungsdatum.ToString("dd.MM.yyyy"), z.Belegnummer.ToString(), z.Text,
            Zahl(z.BruttoBetrag), Prozent(z.Steuersatz), ZahlOderLeer(z.Vorsteuer), ZahlOderLeer(z.Umsatzsteuer))).ToList();
        // Unlike the journal sheet, this one keeps the same column order as the display and has no
        // Buchungskreis column.
        var daten = new Datenblatt(
            ["Buchungsdatum", "Belegnummer", "Text", "BruttoBetrag", "Steuersatz", "VST", "UST"],
            zeilen.Select(z => (IReadOnlyList<string>)new[]
            {
                z.Buchungsdatum.ToString("dd.MM.yyyy"), z.Belegnummer.ToString(), z.Text,
                Zahl(z.BruttoBetrag), Prozent(z.Steuersatz), Zahl(z.Vorsteuer), Zahl(z.Umsatzsteuer)
            }).ToList());
        return new Bericht("Export Finanzamt", name, zeitraum, spalten, berichtszeilen, daten);
    }

    /// <summary>
    /// Both sections are always written with their group header and sum, even when they have no
    /// entries. This differs from Details.
    /// </summary>
    public static Bericht Kreisauswertung(Kreisauswertung ergebnis, string name, string zeitraum)
    {
        var zeilen = new List<Berichtszeile> { Berichtszeile.Gruppe("Einnahmen") };
        foreach (var zeile in ergebnis.Einnahmen)
        {
            // The four leading spaces indent each posting circle under its section header.
            zeilen.Add(Berichtszeile.Wert("    " + zeile.Buchungskreis, Zahl(zeile.Netto), Zahl(zeile.Brutto)));
        }
        zeilen.Add(Berichtszeile.Summe(
            "Summe Einnahmen", Zahl(ergebnis.SummeEinnahmenNetto), Zahl(ergebnis.SummeEinnahmenBrutto)));

        zeilen.Add(Berichtszeile.Gruppe("Ausgaben"));
        foreach (var zeile in ergebnis.Ausgaben)
        {
            zeilen.Add(Berichtszeile.Wert("    " + zeile.Buchungskreis, Zahl(zeile.Netto), Zahl(zeile.Brutto)));
        }
        zeilen.Add(Berichtszeile.Summe(
            "Summe Ausgaben", Zahl(ergebnis.SummeAusgabenNetto), Zahl(ergebnis.SummeAusgabenBrutto)));

        // The result row takes ErgebnisNetto and ErgebnisBrutto from the evaluation and is not
        // computed from the printed sums.
        zeilen.Add(Berichtszeile.Ergebnis(
            "Ergebnis", Zahl(ergebnis.ErgebnisNetto), Zahl(ergebnis.ErgebnisBrutto)));

        var spalten = new[]
        {
            new Berichtsspalte(string.Empty, false, 3),
            new Berichtsspalte("Netto", true, 1.2),
            new Berichtsspalte("Brutto", true, 1.2)
        };
        return new Bericht("Einnahmen - Ausgaben Rechnung", name, zeitraum, spalten, zeilen);
    }

    /// <summary>
    /// Die ausgeklappte Fassung der EAR-Abrechnung: statt der Zusammenfassung
    /// stehen hier alle Belege, gruppiert nach Buchungskreis; je Buchungskreis eine
    /// Zwischensumme, je Abschnitt eine Summe und am Ende das Ergebnis.
    /// </summary>
    public static Bericht Details(Detailauswertung ergebnis, string name, string zeitraum)
    {
        var zeilen = new List<Berichtszeile>();

        // Appends to the captured zeilen list, so calling Einnahmen before Ausgaben fixes the
        // section order in the report.
        void Abschnitt(
            string titel, IReadOnlyList<Detailgruppe> gruppen, decimal netto, decimal brutto)
        {
            // An empty section is left out entirely, with no header and no "Summe" row. The
            // closing Ergebnis row is still added.
            if (gruppen.Count == 0)
            {
                return;
            }
            zeilen.Add(Berichtszeile.Gruppe(titel));
            foreach (var gruppe in gruppen)
            {
                zeilen.Add(Berichtszeile.Gruppe("    " + gruppe.Buchungskreis));
                foreach (var beleg in gruppe.Belege)
                {
                    // Value rows fill five cells in column order: number, date, text, net and
                    // gross. Expense amounts are shown with their own sign.
                    zeilen.Add(Berichtszeile.Wert(
                        beleg.Belegnummer.ToString(), beleg.Belegdatum.ToString("dd.MM.yyyy"), beleg.Text,
                        Zahl(beleg.Netto), Zahl(beleg.Brutto)));
                }
                // The label takes the "Beleg-Nr." column, and the two empty strings skip date and
                // text so the sums sit under Netto and Brutto.
                zeilen.Add(Berichtszeile.Summe(
                    "Summe " + gruppe.Buchungskreis, "", "",
                    Zahl(gruppe.SummeNetto), Zahl(gruppe.SummeBrutto)));
            }
            zeilen.Add(Berichtszeile.Summe("Summe " + titel, "", "", Zahl(netto), Zahl(brutto)));
        }

        Abschnitt("Einnahmen", ergebnis.Einnahmen, ergebnis.SummeEinnahmenNetto, ergebnis.SummeEinnahmenBrutto);
        Abschnitt("Ausgaben", ergebnis.Ausgaben, ergebnis.SummeAusgabenNetto, ergebnis.SummeAusgabenBrutto);
        zeilen.Add(Berichtszeile.Ergebnis(
            "Ergebnis", "", "", Zahl(ergebnis.ErgebnisNetto), Zahl(ergebnis.ErgebnisBrutto)));

        var spalten = new[]
        {
            new Berichtsspalte("Beleg-Nr.", true, 1.0),
            new Berichtsspalte("Belegdatum", false, 1.2),
            new Berichtsspalte("Belegtext", false, 3.0),
            new Berichtsspalte("Netto", true, 1.2),
            new Berichtsspalte("Brutto", true, 1.2)
        };
        // The data sheet is built from the same evaluation, so it holds the same vouchers as the
        // displayed rows.
        return new Bericht(
            "Einnahmen - Ausgaben Rechnung", name, zeitraum, spalten, zeilen, Detaildaten(ergebnis));
    }

    /// <summary>
    /// Die Belege der Detailauswertung als Datenblatt, je Beleg mit seinem Buchungskreis;
    /// Ausgaben tragen ein negatives Vorzeichen.
    /// </summary>
    private static Datenblatt Detaildaten(Detailauswertung ergebnis)
    {
        var zeilen = new List<IReadOnlyList<string>>();

        // Flattens the groups into one row per voucher. The posting circle moves into the last
        // column, and group headers and sums are dropped.
        void Aufnehmen(IReadOnlyList<Detailgruppe> gruppen, int vorzeichen)
        {
            foreach (var gruppe in gruppen)
            {
                foreach (var beleg in gruppe.Belege)
                {
                    zeilen.Add(
                    [
                        beleg.Belegnummer.ToString(),
                        beleg.Belegdatum.ToString("dd.MM.yyyy"),
                        beleg.Text,
                        Zahl(vorzeichen * beleg.Netto),
                        Zahl(vorzeichen * beleg.Brutto),
                        gruppe.Buchungskreis
                    ]);
                }
            }
        }

        // Revenues are written first, then expenses, each in the order of their groups and
        // vouchers.
        Aufnehmen(ergebnis.Einnahmen, 1);
        Aufnehmen(ergebnis.Ausgaben, -1);

        return new Datenblatt(
            ["Belegnummer", "Belegdatum", "Text", "Netto", "Brutto", "Buchungskreis"], zeilen);
    }

    public static Bericht PlusMinus(PlusMinusErgebnis ergebnis, string name, string zeitraum)
    {
        // One row per entry of ergebnis.Zeilen. Gross cells come before net cells, and the
        // differences are read from the result, not computed here.
        var zeilen = ergebnis.Zeilen.Select(z => Berichtszeile.Wert(
            z.Buchungskreis,
            Zahl(z.BruttoEinnahmen), Zahl(z.BruttoAusgaben), Zahl(z.BruttoDifferenz),
            Zahl(z.NettoEinnahmen), Zahl(z.NettoAusgaben), Zahl(z.NettoDifferenz))).ToList();
        // ToList gives a mutable list, so the overall result row can be appended as the last line.
        zeilen.Add(Berichtszeile.Ergebnis(
            "Ergebnis",
            Zahl(ergebnis.BruttoEinnahmen), Zahl(ergebnis.BruttoAusgaben), Zahl(ergebnis.BruttoDifferenz),
            Zahl(ergebnis.NettoEinnahmen), Zahl(ergebnis.NettoAusgaben), Zahl(ergebnis.NettoDifferenz)));

        // The seven columns match the label plus the six amounts each row supplies.
        var spalten = new[]
        {
            new Berichtsspalte("Buchungskreis", false, 2.2),
            new Berichtsspalte("Bruttoeinnahmen", true, 1.2),
            new Berichtsspalte("Bruttoausgaben", true, 1.2),
            new Berichtsspalte("Brutto +/-", true, 1.2),
            new Berichtsspalte("Nettoeinnahmen", true, 1.2),
            new Berichtsspalte("Nettoausgaben", true, 1.2),
            new Berichtsspalte("Netto +/-", true, 1.2)
        };
        return new Bericht("Plus - Minus Rechnung", name, zeitraum, spalten, zeilen);
    }
}
