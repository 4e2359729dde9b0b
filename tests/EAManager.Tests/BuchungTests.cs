/*
 * Checks how a booking turns into a row in T_Buchungen plus tax movements in t_kontenbewegungen,
 * which account each kind of booking uses, and that editing and deleting keep both tables in step.
 * The view model tests cover the entry form's checks, continued entry, and the main window's lists
 * and totals. Each test has its own database, so the highest ID is always the booking just made.
 */
using Dapper;
using EAManager.Core.Repositories;
using EAManager.ViewModels;

namespace EAManager.Tests;

public sealed class BuchungTests
{
    /// <summary>
    /// Sorted by account number, so the EU pair always reads 1021 then 2021.
    /// </summary>
    private static (long Konto, long Betrag)[] Bewegungen(Testdatenbank t, Guid mandant, long buchung) =>
        t.Db.Query<(long, long)>(
            "SELECT Konten_Nr, St_Betrag FROM t_kontenbewegungen WHERE mandant = @mandant AND Buchungen_id = @buchung ORDER BY Konten_Nr",
            new { mandant, buchung }).ToArray();

    private static long LetzteBuchung(Testdatenbank t) => t.Db.ExecuteScalar<long>("SELECT MAX(ID) FROM T_Buchungen");

    [Fact]
    public void JedeBuchungsartLegtBuchungUndKontenbewegungenAn()
    {
        using var t = new Testdatenbank();
        var (mandant, zeitraum, handel, _) = t.Einrichten();

        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 2, 1), 120m, 20m, einnahme: true);
        // Gross 120 at 20% has tax 20, stored in thousandths as 20_000. An income at 20% posts
        // only its tax, to account 1020.
        Assert.Equal(new[] { (1020L, 20_000L) }, Bewegungen(t, mandant, LetzteBuchung(t)));

        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 2, 2), 110m, 10m);
        // An expense at 10% posts its input tax of 10 to account 2010.
        Assert.Equal(new[] { (2010L, 10_000L) }, Bewegungen(t, mandant, LetzteBuchung(t)));

        // Der innergemeinschaftliche Erwerb ist netto; die Steuer steht auf beiden Konten.
        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 2, 3), 1000m, 20m, eu: true);
        // The 1000 net at 20% gives 200 on each of the two accounts.
        Assert.Equal(new[] { (1021L, 200_000L), (2021L, 200_000L) }, Bewegungen(t, mandant, LetzteBuchung(t)));

        // Die Einfuhr bucht den ganzen Betrag als Einfuhrumsatzsteuer.
        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 2, 4), 80m, 0m, drittland: true);
        Assert.Equal(new[] { (3000L, 80_000L) }, Bewegungen(t, mandant, LetzteBuchung(t)));

        var beleg = t.Buchung.Laden(mandant, LetzteBuchung(t))!;
        Assert.True(beleg.IstDrittland);
        Assert.False(beleg.IstEinnahme);
        Assert.Equal(80m, beleg.Betrag);
        // The fourth booking of the period gets receipt number 4.
        Assert.Equal(4, beleg.Belegnummer);
    }

    [Fact]
    public void BearbeitenErsetztDieKontenbewegungen()
    {
        using var t = new Testdatenbank();
        var (mandant, zeitraum, handel, _) = t.Einrichten();
        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 6, 1), 120m, 20m, einnahme: true);
        var id = LetzteBuchung(t);

        // Passing a booking id opens that booking for editing instead of a new one.
        var modell = new BelegViewModel(t.Buchung, t.Vorgaben, t.Stamm, mandant, zeitraum, 2024, id);
        Assert.Equal("Buchung bearbeiten", modell.Titel);
        Assert.Equal(120m, modell.Betrag);
        modell.Betrag = 110m;
        modell.Steuersatz = 10m;
        Assert.True(modell.Speichern(weiterbuchen: false));

        Assert.Equal(1, t.Db.ExecuteScalar<long>("SELECT COUNT(*) FROM T_Buchungen"));
        // The row count stays at one, and the old 1020 movement is replaced by 10 tax on 1010.
        Assert.Equal(new[] { (1010L, 10_000L) }, Bewegungen(t, mandant, id));
    }

    [Fact]
    public void BearbeiteterEUErwerbBehaeltSeinenSatz()
    {
        using var t = new Testdatenbank();
        var (mandant, zeitraum, handel, _) = t.Einrichten();
        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 3, 1), 500m, 10m, eu: true, text: "Ware EU");
        var id = LetzteBuchung(t);

        var modell = new BelegViewModel(t.Buchung, t.Vorgaben, t.Stamm, mandant, zeitraum, 2024, id);
        Assert.True(modell.IstEU);
        Assert.Equal(10m, modell.Steuersatz);
        modell.Text = "Ware EU, Lieferung März";
        Assert.True(modell.Speichern(weiterbuchen: false));
        // Saving after a text change recomputes 500 net at 10% as 50 on both EU accounts.
        Assert.Equal(new[] { (1021L, 50_000L), (2021L, 50_000L) }, Bewegungen(t, mandant, id));
    }

    [Fact]
    public void LoeschenNimmtDenBelegAusListenUndSummen()
    {
        using var t = new Testdatenbank();
        var (mandant, zeitraum, handel, miete) = t.Einrichten();
        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 5, 2), 120m, 20m, einnahme: true, text: "Verkauf");
        t.Buchen(mandant, zeitraum, miete, new DateOnly(2024, 5, 3), 110m, 10m, text: "Irrtum");
        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 5, 4), 55m, 10m, text: "Papier");
        var modell = new HauptfensterViewModel(t.Stamm, new BuchungenRepository(t.Db));
        modell.Laden();
        var irrtum = modell.Ausgaben.Single(z => z.Text == "Irrtum").Id;

        // The view model does not refresh on its own, so Laden runs again after the delete.
        t.Buchung.Loeschen(mandant, irrtum);
        modell.Laden();

        Assert.Empty(Bewegungen(t, mandant, irrtum));
        // Only the movements of the sale and of "Papier" remain.
        Assert.Equal(2, t.Db.ExecuteScalar<long>("SELECT COUNT(*) FROM t_kontenbewegungen"));
        Assert.Equal(new[] { "Papier" }, modell.Ausgaben.Select(z => z.Text));
        Assert.Equal("Verkauf", Assert.Single(modell.Einnahmen).Text);
        // "Papier" at 55 gross and 10% carries 5 input tax.
        Assert.Equal((55m, 5m, 120m, 20m), (modell.Summen.Ausgaben, modell.Summen.Vorsteuer, modell.Summen.Einnahmen, modell.Summen.Umsatzsteuer));
    }

    [Fact]
    public void WeiterbuchenBehaeltSatzUndTextFuerDieNaechste()
    {
        using var t = new Testdatenbank();
        var (mandant, zeitraum, _, miete) = t.Einrichten();
        var modell = new BelegViewModel(t.Buchung, t.Vorgaben, t.Stamm, mandant, zeitraum, 2024);
        modell.IstEinnahme = false;
        modell.Buchungskreis = modell.Buchungskreise.Single(k => k.Id == miete);
        modell.Buchungsdatum = new DateOnly(2024, 4, 30);
        modell.Steuersatz = 10m;
        modell.Text = "Büromiete";

        // Ohne Betrag wird nicht gebucht, und der Hinweis sagt warum.
        Assert.False(modell.Speichern(weiterbuchen: true));
        // Speichern returns false and explains the missing amount in Hinweis instead of throwing.
        Assert.Equal("Bitte einen Betrag angeben.", modell.Hinweis);

        modell.Betrag = 550m;
        // 550 gross at 10% gives 50 input tax. The separator follows the current culture.
        Assert.Equal("davon VSt 50,00 €".Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), modell.Steuervorschau);
        Assert.True(modell.Speichern(weiterbuchen: true));

        // Continued entry leaves a new, empty-amount receipt with the date, rate, text, side and
        // Buchungskreis kept, and the next number 2.
        Assert.True(modell.IstNeu);
        Assert.Null(modell.Betrag);
        Assert.Equal(10m, modell.Steuersatz);
        Assert.Equal("Büromiete", modell.Text);
        Assert.Equal(miete, modell.Buchungskreis!.Id);
        Assert.Equal(new DateOnly(2024, 4, 30), modell.Buchungsdatum);
        Assert.Equal(2, modell.Belegnummer);
        Assert.False(modell.IstEinnahme);

        // Ein Datum außerhalb des Wirtschaftsjahres wird abgewiesen.
        modell.Betrag = 10m;
        modell.Buchungsdatum = new DateOnly(2025, 1, 1);
        Assert.False(modell.Speichern(weiterbuchen: false));
        // The date in 2025 falls outside the 2024 year, so the count of bookings stays at one.
        Assert.Equal(1, t.Db.ExecuteScalar<long>("SELECT COUNT(*) FROM T_Buchungen"));
    }

    [Fact]
    public void HauptfensterZeigtListenUndSummen()
    {
        using var t = new Testdatenbank();
        var modell = new HauptfensterViewModel(t.Stamm, new BuchungenRepository(t.Db));
        modell.Laden();
        Assert.False(modell.IstEingerichtet);
        // Before any Mandant exists, there is no frame of Mandant, period and year.
        Assert.Null(modell.Rahmen);

        var (mandant, zeitraum, handel, miete) = t.Einrichten();
        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 1, 10), 120m, 20m, einnahme: true, text: "Verkauf");
        t.Buchen(mandant, zeitraum, miete, new DateOnly(2024, 1, 11), 110m, 10m, text: "Miete");
        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 1, 12), 1000m, 20m, eu: true, text: "Ware EU");
        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 1, 13), 80m, 0m, drittland: true, text: "Einfuhr");
        modell.Laden();

        Assert.True(modell.IstEingerichtet);
        Assert.Equal("Muster", modell.Mandantname);
        Assert.Equal("2024", modell.Wirtschaftsjahr);
        Assert.Equal((mandant, zeitraum, 2024), modell.Rahmen);
        var einnahme = Assert.Single(modell.Einnahmen);
        // The list shows the Buchungskreis by its short name.
        Assert.Equal(("Verkauf", 120m, 20m, "H"), (einnahme.Text, einnahme.Betrag, einnahme.Steuer, einnahme.Buchungskreis));
        // Jüngste zuerst.
        Assert.Equal(new[] { "Einfuhr", "Ware EU", "Miete" }, modell.Ausgaben.Select(z => z.Text));

        Assert.Equal(120m, modell.Summen.Einnahmen);
        Assert.Equal(20m, modell.Summen.Umsatzsteuer);
        // Die Einfuhr fehlt in der Bruttosumme, das Konto 2021 in der Steuersumme.
        Assert.Equal(1110m, modell.Summen.Ausgaben);
        Assert.Equal(10m + 200m + 80m, modell.Summen.Vorsteuer);
    }
}
