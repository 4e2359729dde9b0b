/*
 * Checks the tax and bookkeeping evaluations against a fixed year of six bookings. Each test
 * computes the figures from the database and then checks the report rows Berichtsbau formats from
 * them, in German number format. The last two tests cover PDF paging through an external text
 * extractor and the quoting rules of the CSV export.
 */
using System.Globalization;
using EAManager.Core.Auswertungen;
using EAManager.Reporting;
using EAManager.Reporting.Berichte;
using PdfSharpCore.Pdf.IO;

namespace EAManager.Tests;

/// <summary>
/// Ein Jahr mit je einer Buchung jeder Art über zwei Buchungskreise und drei Monate.
/// </summary>
public sealed class Auswertungsdaten : IDisposable
{
    /// <summary>
    /// As a class fixture, one instance and its database are shared by every test in
    /// AuswertungTests, which only read from it.
    /// </summary>
    public Testdatenbank T { get; } = new();
    public Guid Mandant { get; }
    public long Zeitraum { get; }
    public long Miete { get; }

    public Auswertungsdaten()
    {
        (Mandant, Zeitraum, var handel, Miete) = T.Einrichten();
        // Handel carries an income and expenses of three kinds (car, EU acquisition, import).
        // Miete carries one income and one expense at 10%.
        T.Buchen(Mandant, Zeitraum, handel, new DateOnly(2024, 1, 15), 1200m, 20m, einnahme: true, text: "Verkauf");
        T.Buchen(Mandant, Zeitraum, handel, new DateOnly(2024, 1, 20), 240m, 20m, kfz: true, text: "Tanken");
        T.Buchen(Mandant, Zeitraum, Miete, new DateOnly(2024, 2, 10), 110m, 10m, einnahme: true, text: "Untermiete");
        T.Buchen(Mandant, Zeitraum, handel, new DateOnly(2024, 2, 15), 1000m, 20m, eu: true, text: "Ware EU");
        T.Buchen(Mandant, Zeitraum, Miete, new DateOnly(2024, 3, 5), 550m, 10m, text: "Miete");
        T.Buchen(Mandant, Zeitraum, handel, new DateOnly(2024, 3, 20), 80m, 0m, drittland: true, text: "Einfuhr");
    }

    public void Dispose() => T.Dispose();
}

public sealed class AuswertungTests : IClassFixture<Auswertungsdaten>
{
    private static readonly DateOnly Anfang = new(2024, 1, 1), Ende = new(2024, 12, 31);
    private readonly Auswertungsdaten _d;

    public AuswertungTests(Auswertungsdaten daten)
    {
        _d = daten;
        // Sets the culture before every test so the formatted cells use "." for thousands and ","
        // for decimals.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
    }

    [Fact]
    public void VerprobungRechnetZahllastUndGutschrift()
    {
        var jahr = Verprobung.Rechne(_d.T.Db, _d.Mandant, _d.Zeitraum, Anfang, Ende);
        // Gross 110 at 10% gives net 100 and tax 10. Gross 1200 at 20% gives net 1000 and tax 200.
        Assert.Equal(new[] { new Erloeszeile(10m, 100m, 10m), new Erloeszeile(20m, 1000m, 200m) }, jahr.Erloese);
        Assert.Equal((1000m, 200m), (jahr.BemessungInnergemeinschaftlich, jahr.UstInnergemeinschaftlich));
        // The totals include the EU acquisition: 100 + 1000 + 1000 = 2100 and 10 + 200 + 200 =
        // 410.
        Assert.Equal((2100m, 410m), (jahr.BemessungGesamt, jahr.UstGesamt));
        // Vorsteuer 90 is the 50 from the 550 rent at 10% plus the 40 from the 240 car expense at
        // 20%. The car share is also shown on its own.
        Assert.Equal((90m, 40m, 0m), (jahr.Vorsteuer, jahr.VorsteuerKfz, jahr.VorsteuerGebaeude));
        Assert.Equal((80m, 200m), (jahr.Einfuhrumsatzsteuer, jahr.VorsteuerInnergemeinschaftlich));
        // 410 − 90 − 80 − 200 = 40, so the year ends in a payable balance.
        Assert.Equal((40m, true), (jahr.Finanzamt, jahr.IstZahllast));

        // Im März stehen nur Ausgabe und Einfuhr: eine Gutschrift.
        var maerz = Verprobung.Rechne(_d.T.Db, _d.Mandant, _d.Zeitraum, new DateOnly(2024, 3, 1), new DateOnly(2024, 3, 31));
        Assert.Empty(maerz.Erloese);
        // March has only the rent tax of 50 and the import tax of 80, so the balance is 130 in the
        // Mandant's favour.
        Assert.Equal((130m, false), (maerz.Finanzamt, maerz.IstZahllast));

        var bericht = Berichtsbau.Verprobung(jahr, "Maria Muster", "Jahr 2024");
        Assert.Equal(new[] { "Erlöse 10%", "100,00", "10,00" }, bericht.Zeilen[0].Zellen);
        // Row 3 comes after the two revenue rows and the intra-EU row.
        Assert.Equal(new[] { "Gesamtsumme", "2.100,00", "410,00" }, bericht.Zeilen[3].Zellen);
        Assert.Equal(Zeilenart.Ergebnis, bericht.Zeilen[^1].Art);
        // The last row is the result. Its middle cell is empty, and its label reads Zahllast or
        // Gutschrift depending on IstZahllast.
        Assert.Equal(new[] { "Zahllast", "", "40,00" }, bericht.Zeilen[^1].Zellen);
        Assert.Equal("Gutschrift", Berichtsbau.Verprobung(maerz, "M", "März").Zeilen[^1].Zellen[0]);
    }

    [Fact]
    public void JournalZeigtVorzeichenUndSteuerspaltenOhneKonto2021()
    {
        // The range ends on 29 February, so only the first four bookings appear. Expenses carry a
        // minus sign and intra-EU rows fill both tax columns.
        var zeilen = Journal.Rechne(_d.T.Db, _d.Mandant, _d.Zeitraum, Anfang, new DateOnly(2024, 2, 29));
        Assert.Equal(new[]
        {
            new Journalzeile(new DateOnly(2024, 1, 15), 1, "Verkauf", 1200m, 20m, null, 200m, "Handel"),
            new Journalzeile(new DateOnly(2024, 1, 20), 2, "Tanken", -240m, 20m, 40m, null, "Handel"),
            new Journalzeile(new DateOnly(2024, 2, 10), 3, "Untermiete", 110m, 10m, null, 10m, "Miete"),
            new Journalzeile(new DateOnly(2024, 2, 15), 4, "Ware EU", -1000m, 20m, 200m, 200m, "Handel"),
        }, zeilen);

        var bericht = Berichtsbau.Journal(zeilen, "Maria Muster", "Jänner bis Februar");
        // The printed row leaves out the Buchungskreis and shows a missing tax as an empty cell.
        // The data sheet puts the rate before the amount, writes "0,00" for it and adds the
        // Buchungskreis.
        Assert.Equal(new[] { "20.01.2024", "2", "Tanken", "-240,00", "20", "40,00", "" }, bericht.Zeilen[1].Zellen);
        Assert.Equal(new[] { "20.01.2024", "2", "Tanken", "20", "-240,00", "40,00", "0,00", "Handel" }, bericht.Daten!.Zeilen[1]);
    }

    [Fact]
    public void BuchungskreisauswertungFuerAlleUndFuerEinen()
    {
        var alle = Buchungskreisauswertung.Rechne(_d.T.Db, _d.Mandant, _d.Zeitraum);
        // Handel expenses: net 200 + 1000 + 0 = 1200 and gross 240 + 1000 + 80 = 1320, so the
        // import counts only in the gross column.
        Assert.Equal(new[] { new Kreiszeile("Handel", 1000m, 1200m), new Kreiszeile("Miete", 100m, 110m) }, alle.Einnahmen);
        Assert.Equal(new[] { new Kreiszeile("Handel", 1200m, 1320m), new Kreiszeile("Miete", 500m, 550m) }, alle.Ausgaben);
        // Net 1100 − 1700 = −600 and gross 1310 − 1870 = −560.
        Assert.Equal((-600m, -560m), (alle.ErgebnisNetto, alle.ErgebnisBrutto));

        // Passing a Buchungskreis id limits both sides to that one.
        var miete = Buchungskreisauswertung.Rechne(_d.T.Db, _d.Mandant, _d.Zeitraum, _d.Miete);
        Assert.Equal(new[] { new Kreiszeile("Miete", 100m, 110m) }, miete.Einnahmen);
        Assert.Equal(new[] { new Kreiszeile("Miete", 500m, 550m) }, miete.Ausgaben);

        var bericht = Berichtsbau.Kreisauswertung(alle, "Maria Muster", "Jahr 2024");
        Assert.Equal(new[] { "Summe Ausgaben", "1.700,00", "1.870,00" }, bericht.Zeilen.Single(z => z.Zellen[0] == "Summe Ausgaben").Zellen);
        Assert.Equal(new[] { "Ergebnis", "-600,00", "-560,00" }, bericht.Zeilen[^1].Zellen);
    }

    [Fact]
    public void BuchungskreisdetailsGruppierenBelegeMitSummen()
    {
        var details = Buchungskreisdetails.Rechne(_d.T.Db, _d.Mandant, _d.Zeitraum);
        Assert.Equal(new[] { "Handel", "Miete" }, details.Einnahmen.Select(g => g.Buchungskreis));
        var handel = details.Ausgaben[0];
        // The Handel expenses group keeps its receipts in booking order.
        Assert.Equal(new[] { "Tanken", "Ware EU", "Einfuhr" }, handel.Belege.Select(b => b.Text));
        Assert.Equal((1200m, 1320m), (handel.SummeNetto, handel.SummeBrutto));
        // Income 1000 + 100 and expenses 1200 + 500 give −600 net.
        Assert.Equal((1100m, 1700m, -600m), (details.SummeEinnahmenNetto, details.SummeAusgabenNetto, details.ErgebnisNetto));

        var bericht = Berichtsbau.Details(details, "Maria Muster", "Jahr 2024");
        // The fourth subtotal row is the Handel expense group. Only its last two columns carry
        // amounts.
        Assert.Equal(new[] { "Summe Handel", "", "", "1.200,00", "1.320,00" },
            bericht.Zeilen.Where(z => z.Art == Zeilenart.Zwischensumme).ElementAt(3).Zellen);
        // Im Datenblatt tragen die Ausgaben ein Minus.
        Assert.Equal(new[] { "2", "20.01.2024", "Tanken", "-200,00", "-240,00", "Handel" }, bericht.Daten!.Zeilen[2]);
    }

    [Fact]
    public void PlusMinusJeKreisUndGesamt()
    {
        var ergebnis = PlusMinus.Rechne(_d.T.Db, _d.Mandant, _d.Zeitraum);
        // Columns are gross income, gross expenses, net income and net expenses. Here the import's
        // 80 counts in the net expenses as well: 200 + 1000 + 80 = 1280.
        Assert.Equal(new[]
        {
            new PlusMinusZeile("Handel", 1200m, 1320m, 1000m, 1280m),
            new PlusMinusZeile("Miete", 110m, 550m, 100m, 500m),
        }, ergebnis.Zeilen);
        // Gross 1310 − 1870 = −560 and net 1100 − 1780 = −680.
        Assert.Equal((-560m, -680m), (ergebnis.BruttoDifferenz, ergebnis.NettoDifferenz));

        var bericht = Berichtsbau.PlusMinus(ergebnis, "Maria Muster", "Jahr 2024");
        Assert.Equal(new[] { "Ergebnis", "1.310,00", "1.870,00", "-560,00", "1.100,00", "1.780,00", "-680,00" }, bericht.Zeilen[^1].Zellen);
    }

    [Fact]
    public void FinanzamtexportZeigtDrittlandOhneBetrag()
    {
        var zeilen = Finanzamtexport.Rechne(_d.T.Db, _d.Mandant, _d.Zeitraum, Anfang, Ende);
        // One row per booking of the year.
        Assert.Equal(6, zeilen.Count);
        // The import row has 0 for amount and rate and shows the 80 only in the input-tax column.
        Assert.Equal(new Finanzamtzeile(new DateOnly(2024, 3, 20), 6, "Einfuhr", 0m, 0m, 80m, 0m), zeilen[^1]);
        Assert.Equal(new Finanzamtzeile(new DateOnly(2024, 2, 15), 4, "Ware EU", -1000m, 20m, 200m, 200m), zeilen[3]);

        var bericht = Berichtsbau.Finanzamt(zeilen, "Maria Muster", "01.01.2024 bis 31.12.2024");
        Assert.Equal(new[] { "20.03.2024", "6", "Einfuhr", "0,00", "0", "80,00", "" }, bericht.Zeilen[^1].Zellen);
    }

    [Fact]
    public void PdfEinesLangenJournalsHatMehrereSeiten()
    {
        const string langerText = "Wartung der Klimaanlage im Geschäftslokal samt Filtertausch und Anfahrt laut Rechnung";
        // 150 rows, with row 75 holding a text too long for its column. The tax i / 6 is the
        // one-sixth share that a 20% rate gives of a gross amount.
        var zeilen = Enumerable.Range(1, 150)
            .Select(i => new Journalzeile(new DateOnly(2024, 1, 1).AddDays(i), i, i == 75 ? langerText : "Beleg " + i, i, 20m, null, i / 6m, "Handel"))
            .ToList();
        var pdf = Berichtsdrucker.AlsPdf(Berichtsbau.Journal(zeilen, "Maria Muster", "Jahr 2024"));
        using var lang = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        Assert.True(lang.PageCount > 1);

        // Jede Zelle steht ganz im PDF: kein Datum gekürzt, der lange Text umbrochen statt abgeschnitten.
        var datei = Path.Combine(Path.GetTempPath(), $"ea-journal-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(datei, pdf);
        // Runs the pdftotext program, which has to be found on the path, and reads the extracted
        // text from its standard output.
        var start = new System.Diagnostics.ProcessStartInfo("pdftotext", [datei, "-"]) { RedirectStandardOutput = true };
        using var pdftotext = System.Diagnostics.Process.Start(start)!;
        // Collapsing all whitespace lets a text wrapped over several lines still match as one
        // string.
        var text = System.Text.RegularExpressions.Regex.Replace(pdftotext.StandardOutput.ReadToEnd(), @"\s+", " ");
        pdftotext.WaitForExit();
        File.Delete(datei);
        Assert.All(zeilen, z => Assert.Contains(z.Buchungsdatum.ToString("dd.MM.yyyy"), text));
        Assert.Contains(langerText, text);

        var kurz = Berichtsdrucker.AlsPdf(Berichtsbau.PlusMinus(PlusMinus.Rechne(_d.T.Db, _d.Mandant, _d.Zeitraum), "M", "Jahr 2024"));
        using var eine = PdfReader.Open(new MemoryStream(kurz), PdfDocumentOpenMode.Import);
        // A report with a few rows fits on one page.
        Assert.Equal(1, eine.PageCount);
    }

    [Fact]
    public void CsvHatKopfZeilenUndMaskiertTrennerUndAnfuehrungszeichen()
    {
        var blatt = new Datenblatt(["Text", "Betrag"], [["Miete; Büro", "10,00"], ["Sagte \"ja\"", "2"], ["schlicht", "3"]]);
        // Fields containing ";" or a quote are enclosed in quotes, with inner quotes doubled.
        // Every line, including the last, ends in CRLF, and a plain field stays unquoted.
        Assert.Equal("Text;Betrag\r\n\"Miete; Büro\";10,00\r\n\"Sagte \"\"ja\"\"\";2\r\nschlicht;3\r\n", Datenexport.AlsCsv(blatt));
    }
}
