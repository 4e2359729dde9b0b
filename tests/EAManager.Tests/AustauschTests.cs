/*
 * Tests moving a Mandant between databases: the helpers fill a source database, build an export
 * package through the Mandant view model, and compare table rows by id, so a match shows that keys
 * and values both survived the import. Other tests cover importing straight from another SQLite
 * file, rejecting unreadable files, converting an Access file, downloading the conversion tool
 * against a checksum, the one-time takeover offer with the search for old data, and reading the
 * target of a shortcut file. Each test creates its own temporary databases and disposes of them.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using EAManager.Core.Austausch;
using EAManager.Core.Netz;
using EAManager.Core.Repositories;
using EAManager.ViewModels;
using Microsoft.Data.Sqlite;

namespace EAManager.Tests;

public sealed class AustauschTests
{
    /// <summary>Ein Mandant mit Stammdaten, einer Einstellung und einer Buchung jeder Art.</summary>
    private static Guid Befuellen(Testdatenbank t, string name)
    {
        // Einrichten returns the Mandant, its period and two Buchungskreise. The two bookings
        // below give the package one income at 20% and one intra-EU acquisition.
        var (mandant, zeitraum, handel, miete) = t.Einrichten(name);
        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 1, 15), 1200m, 20m, einnahme: true, text: "Verkauf");
        t.Buchen(mandant, zeitraum, miete, new DateOnly(2024, 2, 1), 1000m, 20m, eu: true, text: "Ware EU");
        t.Stamm.SpeichereStammdaten(mandant, new Stammdaten { GanzerName = name + " GmbH", PlzOrt = "1010 Wien" });
        // Adds a setting bound to the Mandant, so Inhalt also checks that T_Grundlagen rows travel
        // with it.
        new GrundlagenRepository(t.Db).Schreibe("Eigene.Vorgabe", "42", mandant);
        return mandant;
    }

    /// <summary>
    /// Joins the rows of each Mandant-bound table into one string, ordered by id. Two databases
    /// compare equal only if the imported rows keep their ids as well as their values.
    /// </summary>
    private static string Inhalt(Testdatenbank t, Guid mandant) => string.Join("\n",
        t.Db.Query<string>("SELECT Jahr || '|' || Abgeschlossen FROM T_Zeitraum WHERE mandant = @mandant ORDER BY id", new { mandant })
            .Concat(t.Db.Query<string>("SELECT id || '|' || BKName || '|' || BKKurz FROM T_BKreis WHERE mandant = @mandant ORDER BY id", new { mandant }))
            .Concat(t.Db.Query<string>("SELECT ID || '|' || Buchungsdatum || '|' || Betrag || '|' || [Text] || '|' || IstEU FROM T_Buchungen WHERE mandant = @mandant ORDER BY ID", new { mandant }))
            .Concat(t.Db.Query<string>("SELECT Buchungen_id || '|' || Konten_Nr || '|' || St_Betrag FROM t_kontenbewegungen WHERE mandant = @mandant ORDER BY id", new { mandant }))
            .Concat(t.Db.Query<string>("SELECT GanzerName || '|' || PlzOrt FROM T_Stammdaten WHERE mandant = @mandant", new { mandant }))
            .Concat(t.Db.Query<string>("SELECT Schluessel || '|' || Wert FROM T_Grundlagen WHERE mandant = @mandant", new { mandant })));

    private static string Exportieren(Testdatenbank t, Guid mandant)
    {
        // Laden has to run before Mandanten is read. The package is built from the loaded entry
        // that matches the Guid.
        var modell = new MandantenViewModel(t.Stamm, t.Db);
        modell.Laden();
        var m = modell.Mandanten.Single(x => x.Id == mandant);
        // The file name comes from the Bezeichnung, so the first test expects the path to end in
        // "Huber.eamandant.json".
        var datei = Path.Combine(t.Ordner, Paketdatei.Dateiname(m.Bezeichnung));
        Paketdatei.Schreiben(datei, modell.AlsPaket(m), "EA-Manager Test");
        return datei;
    }

    [Fact]
    public void ExportUndImportBringenDenMandantenVollstaendigHinueber()
    {
        using var quelle = new Testdatenbank();
        var mandant = Befuellen(quelle, "Huber");
        var datei = Exportieren(quelle, mandant);
        Assert.EndsWith("Huber.eamandant.json", datei);

        using var ziel = new Testdatenbank();
        // This overload also receives null and the test's Merker. The checks after the block
        // expect the imported Mandant to be active and 2024 to be its current year.
        using (var import = new MandantenimportViewModel(ziel.Db, ziel.Stamm, null, ziel.Merker))
        {
            import.Oeffnen(datei);
            var zeile = Assert.Single(import.Zeilen);
            // Umfang sums up the package contents: one period and the two bookings from Befuellen.
            Assert.Equal("1 Jahr, 2 Buchungen", zeile.Umfang);
            Assert.False(zeile.IstBekannt);
            Assert.Null(import.Beanstandung());
            // Einlesen returns one report per imported Mandant. The Guid is unchanged, both
            // bookings arrive, and Ersetzt is false because the target held no such Mandant.
            var bericht = Assert.Single(import.Einlesen());
            Assert.Equal((mandant, 2, false), (bericht.Mandant, bericht.Buchungen, bericht.Ersetzt));
        }
        Assert.Equal(Inhalt(quelle, mandant), Inhalt(ziel, mandant));
        Assert.Equal(2024, ziel.Stamm.AktuellesJahr(mandant)!.Jahr);
        Assert.True(ziel.Stamm.AktiverMandant()!.Id == mandant);
    }

    [Fact]
    public void ZweiterImportErsetztOderKommtUnterNeuerKennung()
    {
        using var quelle = new Testdatenbank();
        var mandant = Befuellen(quelle, "Huber");
        var datei = Exportieren(quelle, mandant);
        using var ziel = new Testdatenbank();
        using (var erst = new MandantenimportViewModel(ziel.Db, ziel.Stamm))
        {
            erst.Oeffnen(datei);
            erst.Einlesen();
        }
        // Betrag is stored in thousandths, so 1200 € is 1200000. Deleting that sale leaves the
        // target with one booking, which makes its state differ from the file.
        ziel.Db.Execute("DELETE FROM T_Buchungen WHERE Betrag = 1200000");

        using var import = new MandantenimportViewModel(ziel.Db, ziel.Stamm);
        import.Oeffnen(datei);
        var zeile = Assert.Single(import.Zeilen);
        Assert.True(zeile.IstBekannt);
        // Bestand describes what the target already holds for a known Mandant, here the single
        // remaining booking.
        Assert.Contains("1 Buchung.", zeile.Bestand);

        // Ersetzen aus: derselbe Name kollidiert, bis er geändert ist.
        zeile.Ersetzen = false;
        Assert.Equal("Diese Bezeichnung ist bereits vergeben.", zeile.Konflikt);
        Assert.NotNull(import.Beanstandung());
        zeile.Bezeichnung = "Huber (Kopie)";
        Assert.Null(zeile.Konflikt);
        // Importing as a copy gives the Mandant a new Kennung, so the target now holds two
        // Mandanten.
        var kopie = Assert.Single(import.Einlesen());
        Assert.NotEqual(mandant, kopie.Mandant);
        Assert.Equal(2, ziel.Stamm.AlleMandanten().Count);

        // Ersetzen an: der Mandant bekommt den Stand der Datei zurück.
        zeile.Ersetzen = true;
        zeile.Bezeichnung = "Huber";
        // WerdenErsetzt lists the rows that will overwrite an existing Mandant. After Einlesen the
        // deleted sale is back, so Inhalt matches the source again, and the count stays at two
        // because the copy is not touched.
        Assert.Single(import.WerdenErsetzt());
        var ersetzt = Assert.Single(import.Einlesen());
        Assert.True(ersetzt.Ersetzt);
        Assert.Equal(Inhalt(quelle, mandant), Inhalt(ziel, mandant));
        Assert.Equal(2, ziel.Stamm.AlleMandanten().Count);
    }

    [Fact]
    public void LeereOderKaputteDateiWirdAbgewiesen()
    {
        using var t = new Testdatenbank();
        var leer = Path.Combine(t.Ordner, "leer.eamandant.json");
        // An empty object with no Mandant, text that is not JSON, and a format number the reader
        // does not accept each fail in a different way.
        File.WriteAllText(leer, "{}");
        var kaputt = Path.Combine(t.Ordner, "kaputt.json");
        File.WriteAllText(kaputt, "{ nicht json");
        var neuer = Path.Combine(t.Ordner, "neuer.json");
        File.WriteAllText(neuer, """{ "Format": 99, "Mandant": { "Bezeichnung": "X" } }""");

        using var import = new MandantenimportViewModel(t.Db, t.Stamm);
        // Every rejection is an InvalidOperationException whose message names the cause.
        Assert.Contains("kein Mandant", Assert.Throws<InvalidOperationException>(() => import.Oeffnen(leer)).Message);
        Assert.Contains("beschädigt", Assert.Throws<InvalidOperationException>(() => import.Oeffnen(kaputt)).Message);
        Assert.Contains("Format 99", Assert.Throws<InvalidOperationException>(() => import.Oeffnen(neuer)).Message);
        // A failed Oeffnen leaves nothing open, so Beanstandung still asks for a file.
        Assert.False(import.IstGeoeffnet);
        Assert.Equal("Bitte zuerst eine Datei wählen.", import.Beanstandung());
    }

    [Fact]
    public void AusEinerAnderenDatenbankWirdDerGewaehlteMandantUebernommen()
    {
        using var quelle = new Testdatenbank();
        var huber = Befuellen(quelle, "Huber");
        var maier = Befuellen(quelle, "Maier");
        // Closes the source connection. The import then reads the database file directly by its
        // path.
        quelle.Db.Dispose();

        using var ziel = new Testdatenbank();
        using var import = new MandantenimportViewModel(ziel.Db, ziel.Stamm);
        import.Oeffnen(quelle.Pfad);
        Assert.Equal(new[] { "Huber", "Maier" }, import.Zeilen.Select(z => z.Bezeichnung));
        import.Zeilen.Single(z => z.Kennung == huber).Gewaehlt = false;
        var bericht = Assert.Single(import.Einlesen());

        Assert.Equal(maier, bericht.Mandant);
        Assert.Equal(new[] { "Maier" }, ziel.Stamm.AlleMandanten().Select(m => m.Bezeichnung));
        Assert.Equal(2, ziel.Db.ExecuteScalar<long>("SELECT COUNT(*) FROM T_Buchungen WHERE mandant = @maier", new { maier }));
    }

    [Fact]
    public void KeineAccessdateiScheitertMitDerMeldungDesWerkzeugsOhneReste()
    {
        using var t = new Testdatenbank();
        var mdb = Path.Combine(t.Ordner, "EA_tab.mdb");
        File.WriteAllText(mdb, "keine Access-Datei");
        // Counts the temporary import folders beforehand. The final assertion shows that a failed
        // conversion removes its own working folder.
        int vorher = Directory.GetDirectories(Path.GetTempPath(), "ea-import-*").Length;

        using var import = new MandantenimportViewModel(t.Db, t.Stamm);
        var fehler = Assert.Throws<InvalidOperationException>(() => import.Oeffnen(mdb));
        Assert.StartsWith("Die Access-Datei konnte nicht gelesen werden.", fehler.Message);
        // After its fixed opening sentence, the message carries the conversion tool's own error
        // text.
        Assert.Contains("Couldn't open database", fehler.Message);
        Assert.Equal(vorher, Directory.GetDirectories(Path.GetTempPath(), "ea-import-*").Length);
    }

    [Fact]
    public void EchteAccessdateiKommtMitAllenTabellenUndDatenAn()
    {
        // Die Testdaten liegen in ../shared neben dem Projekt, gezählt von der Lösung aus.
        var wurzel = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs the folders above the test binaries until it reaches the one holding the solution
        // file, which anchors the relative path to the shared test data.
        while (!File.Exists(Path.Combine(wurzel.FullName, "EAManager.sln")))
            wurzel = wurzel.Parent!;
        var mdb = Path.Combine(wurzel.FullName, "..", "shared", "testdaten", "nwind.mdb");

        var meldungen = new List<string>();
        // Wandeln turns the Access file into an SQLite working file and reports through the
        // callback. For this sample there are as many messages as tables, nine.
        var arbeitsdatei = Accessquelle.Wandeln(mdb, meldungen.Add);
        try
        {
            using var db = new SqliteConnection("Data Source=" + arbeitsdatei);
            Assert.Equal(9, meldungen.Count);
            Assert.Equal(9, db.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table'"));
            // Checks that binary columns arrive as non-empty blobs and that dates arrive as ISO
            // text.
            Assert.Equal(8, db.ExecuteScalar<long>("SELECT COUNT(*) FROM Categories WHERE length(Picture) > 0"));
            Assert.Equal("1994-11-16", db.ExecuteScalar<string>("SELECT OrderDate FROM Orders WHERE OrderID = 10330"));
        }
        finally
        {
            // Pooled SQLite connections can keep the working file open. Clearing the pools lets
            // Aufraeumen remove it.
            SqliteConnection.ClearAllPools();
            Accessquelle.Aufraeumen(arbeitsdatei);
        }

        using var t = new Testdatenbank();
        using var import = new MandantenimportViewModel(t.Db, t.Stamm);
        // The conversion succeeds, but the sample has no Mandant tables, so the import refuses it
        // with that exact message.
        Assert.Equal("In dieser Datenbank steht kein Mandant.", Assert.Throws<InvalidOperationException>(() => import.Oeffnen(mdb)).Message);
    }

    [Fact]
    public void WerkzeugbezugLaedtPrueftUndPacktAus()
    {
        using var t = new Testdatenbank();
        // Builds a zip in memory with a single entry named after the tool and holding the text
        // "Werkzeug".
        var zip = new MemoryStream();
        using (var archiv = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var eintrag = new StreamWriter(archiv.CreateEntry(Accessquelle.Werkzeugname).Open()))
            eintrag.Write("Werkzeug");
        var paket = zip.ToArray();
        // The test server answers 200 with the package only for /werkzeug.zip. Any other path gets
        // 404 with an empty body.
        using var server = new Testserver((_, pfad, _) => pfad == "/werkzeug.zip" ? (200, paket) : (404, []));

        var zettel = Path.Combine(t.Ordner, Werkzeugbezug.Beipackzettel);
        var ablage = Path.Combine(t.Ordner, "ablage");
        // The Beipackzettel gives the version, the lowercase hex SHA-256 of the package, its URL
        // and its size in bytes. The $$ raw string uses double braces for interpolation, so single
        // braces stay literal JSON.
        File.WriteAllText(zettel, $$"""{ "version": "1.2", "sha256": "{{Convert.ToHexString(SHA256.HashData(paket)).ToLowerInvariant()}}", "url": "{{server.Adresse}}/werkzeug.zip", "groesse": {{paket.Length}} }""");
        var angabe = Werkzeugbezug.Angabe(zettel)!;
        Assert.Equal("1.2", angabe.Version);
        // Before any download, Geholt finds nothing for this version in the store.
        Assert.Null(Werkzeugbezug.Geholt(angabe, ablage));

        using var http = new HttpClient();
        // HolenAsync downloads, checks, extracts into the store and returns the tool's path, which
        // Geholt then reports too. The test blocks on the task with GetResult.
        var pfad = Werkzeugbezug.HolenAsync(http, angabe, ablage: ablage).GetAwaiter().GetResult();
        Assert.Equal("Werkzeug", File.ReadAllText(pfad));
        Assert.Equal(pfad, Werkzeugbezug.Geholt(angabe, ablage));

        // Eine falsche Prüfsumme verwirft das Paket, und nichts bleibt liegen.
        var falsch = angabe with { Version = "1.3", Sha256 = new string('0', 64) };
        Assert.ThrowsAsync<Paketfehler>(() => Werkzeugbezug.HolenAsync(http, falsch, ablage: ablage)).GetAwaiter().GetResult();
        Assert.Null(Werkzeugbezug.Geholt(falsch, ablage));
        // Only the folder of version 1.2 remains, so the rejected 1.3 download left nothing
        // behind.
        Assert.Equal(new[] { "1.2" }, Directory.GetFileSystemEntries(ablage).Select(Path.GetFileName));

        // Ein unvollständiger Beipackzettel ist keine Angabe.
        File.WriteAllText(zettel, """{ "version": "1.2", "url": "x" }""");
        // Without sha256 and groesse, Angabe returns null instead of throwing.
        Assert.Null(Werkzeugbezug.Angabe(zettel));
    }

    [Fact]
    public void UebernahmeWirdEinmalAngebotenUndDerAltbestandGefunden()
    {
        using var t = new Testdatenbank();
        // A fresh database has no Mandant, so the takeover offer is due.
        var angebot = new Uebernahmeangebot(t.Stamm, new GrundlagenRepository(t.Db));
        Assert.True(angebot.Faellig());
        // After Abhaken, the same instance no longer reports the offer as due.
        angebot.Abhaken();
        Assert.False(angebot.Faellig());

        using var mitMandant = new Testdatenbank();
        mitMandant.Stamm.LegeMandantAn("Schon da");
        // A database that already holds a Mandant never gets the offer.
        Assert.False(new Uebernahmeangebot(mitMandant.Stamm, new GrundlagenRepository(mitMandant.Db)).Faellig());

        var leer = Directory.CreateDirectory(Path.Combine(t.Ordner, "leer")).FullName;
        var alt = Directory.CreateDirectory(Path.Combine(t.Ordner, "EA_Manager")).FullName;
        File.WriteAllBytes(Path.Combine(alt, Altbestand.Dateiname), new byte[3000]);
        // Suchen tries the candidate folders in order, passing over an empty one and one that does
        // not exist, and returns the first that contains the file.
        var fund = Altbestand.Suchen([leer, Path.Combine(t.Ordner, "fehlt"), alt])!;
        Assert.Equal(Path.Combine(alt, "EA_tab.mdb"), fund.Pfad);
        // 3000 bytes are shown as "2 KB", so the size is rounded down to whole kilobytes.
        Assert.Equal("2 KB", fund.Menge);
        Assert.Null(Altbestand.Suchen([leer]));
    }

    [Fact]
    public void VerknuepfungNenntIhrZiel()
    {
        // Kopf (0x4C Bytes) mit HasLinkInfo, dann LinkInfo mit lokalem Pfad und leerem Rest.
        var kopf = new byte[0x4C];
        BitConverter.GetBytes(0x4C).CopyTo(kopf, 0);
        BitConverter.GetBytes(2u).CopyTo(kopf, 20);
        // The target path is written as Latin-1 with a terminating zero. Ziel must return it
        // without that terminator.
        var pfad = Encoding.Latin1.GetBytes(@"C:\SelveRen\EA_Manager\EA_Manager.exe" + "\0");
        // The LinkInfo block is 28 fixed bytes, then the path, then one zero byte as the empty
        // rest, and the block's own length goes into its first field.
        var info = new byte[28 + pfad.Length + 1];
        BitConverter.GetBytes(info.Length).CopyTo(info, 0);
        BitConverter.GetBytes(28).CopyTo(info, 4);
        BitConverter.GetBytes(1u).CopyTo(info, 8);
        BitConverter.GetBytes(28).CopyTo(info, 16);
        BitConverter.GetBytes(28 + pfad.Length).CopyTo(info, 24);
        pfad.CopyTo(info, 28);

        using var t = new Testdatenbank();
        var lnk = Path.Combine(t.Ordner, "EA-Manager.lnk");
        // The file is the header immediately followed by the LinkInfo block.
        File.WriteAllBytes(lnk, [.. kopf, .. info]);
        Assert.Equal(@"C:\SelveRen\EA_Manager\EA_Manager.exe", Verknuepfung.Ziel(lnk));
        // A file that is not a shortcut yields null rather than an exception.
        File.WriteAllText(lnk, "keine Verknüpfung");
        Assert.Null(Verknuepfung.Ziel(lnk));
    }
}
