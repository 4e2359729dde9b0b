/*
 * Tests the view models that edit master data: clients (Mandanten), fiscal years, booking circles,
 * the option that puts the Kürzel first, and a client's own data, all against a Testdatenbank.
 * Beanstandung returns null for input it accepts and a message otherwise. LoeschenNichtMoeglich
 * works the same way, returning a reason or null before a deletion. The tests also check that a
 * deletion removes the dependent rows.
 */
using Dapper;
using EAManager.Core.Repositories;
using EAManager.ViewModels;

namespace EAManager.Tests;

public sealed class StammdatenTests
{
    [Fact]
    public void MandantenAnlegenUmbenennenWechselnUndLoeschen()
    {
        using var t = new Testdatenbank();
        var modell = new MandantenViewModel(t.Stamm, t.Db);
        modell.Laden();

        // Input made only of whitespace is rejected.
        Assert.NotNull(modell.Beanstandung("  "));
        // The first client created becomes the active one, and later ones do not.
        modell.Anlegen("Alpha");
        modell.Anlegen("Beta");
        Assert.True(modell.Mandanten.Single(m => m.Bezeichnung == "Alpha").Aktiv);
        Assert.False(modell.Mandanten.Single(m => m.Bezeichnung == "Beta").Aktiv);
        // The duplicate check ignores case and surrounding spaces.
        Assert.NotNull(modell.Beanstandung("alpha "));

        var beta = modell.Mandanten.Single(m => m.Bezeichnung == "Beta");
        // Passing the item's own Id leaves it out of the duplicate check, so it may keep its own
        // name.
        Assert.Null(modell.Beanstandung("Beta", beta.Id));
        modell.Umbenennen(beta, "Gamma");
        Assert.Contains(modell.Mandanten, m => m.Bezeichnung == "Gamma");

        var gamma = modell.Mandanten.Single(m => m.Bezeichnung == "Gamma");
        modell.Aktivieren(gamma);
        Assert.Equal("Gamma", modell.Aktivername);
        // The active client cannot be deleted.
        Assert.NotNull(modell.LoeschenNichtMoeglich(modell.Mandanten.Single(m => m.Aktiv)));

        // Der nicht aktive Alpha geht mit allen seinen Zeilen.
        var alpha = modell.Mandanten.Single(m => m.Bezeichnung == "Alpha");
        // Alpha gets rows in every dependent table, so the deletion below must clear all of them.
        var jahr = t.Stamm.LegeJahrAn(alpha.Id, 2024);
        var kreis = new BuchungskreisRepository(t.Db).Anlegen(alpha.Id, "Handel", "H");
        t.Buchen(alpha.Id, jahr, kreis, new DateOnly(2024, 3, 1), 120m, 20m, einnahme: true);
        new StammRepository(t.Db).SpeichereStammdaten(alpha.Id, new Stammdaten { GanzerName = "Alpha" });
        Assert.Null(modell.LoeschenNichtMoeglich(alpha));
        modell.Loeschen(alpha);

        Assert.Single(modell.Mandanten);
        foreach (var tabelle in new[] { "T_Buchungen", "t_kontenbewegungen", "T_BKreis", "T_Zeitraum", "T_Einstellungen", "T_Stammdaten" })
            Assert.Equal(0, t.Db.ExecuteScalar<long>($"SELECT COUNT(*) FROM {tabelle} WHERE mandant = @m", new { m = alpha.Id }));
        // Deleting a client marks the data as changed.
        Assert.True(t.Merker.Geaendert);
    }

    [Fact]
    public void WirtschaftsjahreAnlegenEinstellenUndLoeschen()
    {
        using var t = new Testdatenbank();
        var (mandant, zeitraum, handel, _) = t.Einrichten();
        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 5, 2), 240m, 20m, einnahme: true);
        var modell = new WirtschaftsjahreViewModel(t.Stamm, mandant, "Muster");
        modell.Laden();

        Assert.Equal("2024", modell.Aktuellesjahr);
        // An existing year, a year that is not a number and 1989 are rejected, and surrounding
        // spaces are accepted.
        Assert.NotNull(modell.Beanstandung("2024"));
        Assert.NotNull(modell.Beanstandung("20x4"));
        Assert.NotNull(modell.Beanstandung("1989"));
        Assert.Null(modell.Beanstandung(" 2025 "));
        modell.Anlegen("2025");
        // Creating a year does not make it the current one.
        Assert.Equal("2024", modell.Aktuellesjahr);

        var jahr2024 = modell.Jahre.Single(j => j.Jahr == 2024);
        // Year 2024 is current here and cannot be deleted. Once 2025 is current, it goes even
        // though it still has a booking, so the booking does not block the deletion.
        Assert.NotNull(modell.LoeschenNichtMoeglich(jahr2024));
        modell.Einstellen(modell.Jahre.Single(j => j.Jahr == 2025));
        Assert.Equal("2025", modell.Aktuellesjahr);

        jahr2024 = modell.Jahre.Single(j => j.Jahr == 2024);
        Assert.Equal(1, modell.Buchungen(jahr2024));
        modell.Loeschen(jahr2024);
        Assert.Equal(new[] { 2025 }, modell.Jahre.Select(j => j.Jahr));
        // The year's bookings and account movements are deleted with it.
        Assert.Equal(0, t.Db.ExecuteScalar<long>("SELECT COUNT(*) FROM T_Buchungen"));
        Assert.Equal(0, t.Db.ExecuteScalar<long>("SELECT COUNT(*) FROM t_kontenbewegungen"));
    }

    [Fact]
    public void BuchungskreiseAnlegenAendernUndGebuchteBehalten()
    {
        using var t = new Testdatenbank();
        var mandant = t.Stamm.LegeMandantAn("Muster");
        var zeitraum = t.Stamm.LegeJahrAn(mandant, 2024);
        var modell = new BuchungskreiseViewModel(new BuchungskreisRepository(t.Db), mandant, "Muster");
        modell.Laden();

        Assert.Null(modell.Beanstandung("Camping", "F"));
        // Name and Kürzel are trimmed, and the display is "Name (Kürzel)".
        modell.Anlegen(" Camping ", " F ");
        Assert.Equal("Camping (F)", modell.Ausgewaehlt!.Anzeige);
        // Names are compared without case, and the view model rejects the Kürzel "GARTEN" as well
        // as a blank one. The repository below still takes an empty Kürzel.
        Assert.NotNull(modell.Beanstandung("camping", "C"));
        Assert.NotNull(modell.Beanstandung("Garten", "GARTEN"));
        Assert.NotNull(modell.Beanstandung("Garten", " "));

        modell.Aendern(modell.Ausgewaehlt, "Zelte", "Z");
        var kreis = Assert.Single(modell.Kreise);
        Assert.Equal("Zelte", kreis.BKName);
        Assert.True(modell.WurdeGeaendert);

        t.Buchen(mandant, zeitraum, kreis.Id, new DateOnly(2024, 1, 5), 50m, 20m);
        // A circle with bookings cannot be deleted, and an empty one can.
        Assert.NotNull(modell.LoeschenNichtMoeglich(kreis));
        modell.Anlegen("Leer", "L");
        var leer = modell.Kreise.Single(k => k.BKName == "Leer");
        Assert.Null(modell.LoeschenNichtMoeglich(leer));
        modell.Loeschen(leer);
        Assert.Single(modell.Kreise);

        // Ein gelöschter Kreis, dessen Buchungen blieben, gibt seine Nummer an keinen neuen weiter.
        var kreise = new BuchungskreisRepository(t.Db);
        kreise.Loeschen(mandant, kreis.Id);
        // A newly created circle sees no bookings, so the number of the deleted circle was not
        // given to it.
        Assert.Equal(0, kreise.AnzahlBuchungen(mandant, kreise.Anlegen(mandant, "Neu", "N")));
    }

    [Fact]
    public void KuerzelZuerstGiltFuerDieGanzeDateiUndOrdnetNachKuerzel()
    {
        using var t = new Testdatenbank();
        var mandant = t.Stamm.LegeMandantAn("Muster");
        var kreise = new BuchungskreisRepository(t.Db);
        kreise.Anlegen(mandant, "Camping", "F");
        kreise.Anlegen(mandant, "Ackerbau", "Z");
        kreise.Anlegen(mandant, "Büro", "");
        var anzeige = new Kreisanzeige(new GrundlagenRepository(t.Db));
        Assert.False(anzeige.KuerzelZuerst);
        // The option is stored in the database, which is why a new Kreisanzeige reads it as true.
        anzeige.KuerzelZuerst = true;

        var modell = new BuchungskreiseViewModel(kreise, mandant, "Muster", new Kreisanzeige(new GrundlagenRepository(t.Db)).KuerzelZuerst);
        modell.Laden();
        // With the Kürzel first, the display is "Kürzel – Name" and the list is ordered by Kürzel.
        // A circle without a Kürzel shows only its name and comes last.
        Assert.Equal(new[] { "F – Camping", "Z – Ackerbau", "Büro" }, modell.Kreise.Select(k => k.Anzeige));
        // The repository's list is not affected and stays ordered by name in the "Name (Kürzel)"
        // form.
        Assert.Equal(new[] { "Ackerbau (Z)", "Büro", "Camping (F)" }, kreise.Alle(mandant).Select(k => k.Anzeige));
    }

    [Fact]
    public void StammdatenWerdenGespeichertUndGelesen()
    {
        using var t = new Testdatenbank();
        var mandant = t.Stamm.LegeMandantAn("Muster");
        var modell = new StammdatenViewModel(t.Stamm, mandant, "Muster");
        // Saving empty data fails and sets a Hinweis.
        Assert.False(modell.Speichern());
        Assert.NotNull(modell.Hinweis);

        modell.GanzerName = " Maria Muster ";
        modell.Adresse = "Hauptplatz 1";
        modell.PlzOrt = "8010 Graz";
        modell.Steuernummer = "12 345/6789";
        modell.SteuerDE = true;
        Assert.True(modell.Speichern());

        var wieder = new StammdatenViewModel(t.Stamm, mandant, "Muster");
        // The name was trimmed on saving.
        Assert.Equal("Maria Muster", wieder.GanzerName);
        Assert.Equal("8010 Graz", wieder.PlzOrt);
        Assert.True(wieder.SteuerDE);
        // The German-law flag is stored where StammRepository reads it.
        Assert.True(t.Stamm.BuchtNachDeutschemRecht(mandant));
    }
}
