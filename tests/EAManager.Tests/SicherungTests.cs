/*
 * Tests the database backup. A backup is a zip that holds the database file and a JSON envelope
 * with the format, schema level and application name. The tests cover restoring over the live
 * database file, the settings kept in the database, the cleanup that keeps recent backups plus one
 * per month, and rejecting archives that lack the database or have a newer format. Every file is
 * written under the folder of the test's own Testdatenbank.
 */
using System.IO.Compression;
using Dapper;
using EAManager.Core.Datenbank;
using EAManager.Core.Repositories;
using EAManager.Core.Sicherung;
using Microsoft.Data.Sqlite;

namespace EAManager.Tests;

public sealed class SicherungTests
{
    [Fact]
    public void SicherungUndEinspielenBringenDenStandZurueck()
    {
        using var t = new Testdatenbank();
        var (mandant, zeitraum, handel, _) = t.Einrichten();
        // One income booking gives one row in T_Buchungen and one in t_kontenbewegungen, which are
        // counted again after the restore.
        t.Buchen(mandant, zeitraum, handel, new DateOnly(2024, 3, 1), 120m, 20m, einnahme: true);
        var einstellungen = new Sicherungseinstellungen(new GrundlagenRepository(t.Db));
        Assert.True(einstellungen.BeimBeendenFragen);

        var ordner = Path.Combine(t.Ordner, "Sicherungen");
        // The file name comes from the timestamp as "EA-Manager-" plus year, month, day and then
        // hours and minutes without a separator, so 9:30 becomes "0930" and seconds are dropped.
        var datei = Datensicherung.Sichern(t.Db, ordner, "EA-Manager Test", new DateTime(2024, 3, 1, 9, 30, 0));
        // The settings are changed only after the backup, so a restore that brings the defaults
        // back shows that the settings travel inside the backup.
        einstellungen.Ziel = ordner;
        einstellungen.Zuletzt = new DateTime(2024, 3, 1, 9, 30, 0);
        einstellungen.BeimBeendenFragen = false;
        Assert.Equal("EA-Manager-2024-03-01-0930.zip", Path.GetFileName(datei));
        using (var zip = ZipFile.OpenRead(datei))
            Assert.Equal(new[] { "ea.db", "sicherung.json" }, zip.Entries.Select(e => e.FullName).Order());
        var umschlag = Datensicherung.Lesen(datei);
        Assert.Equal((Datensicherung.Format, Datenbank.Schemastand, "EA-Manager Test"), (umschlag.Format, umschlag.Schemastand, umschlag.Anwendung));
        // Auf eine schon vorhandene Sicherung wird nicht geschrieben, und sie bleibt heil.
        Assert.ThrowsAny<IOException>(() => Datensicherung.Erzeugen(t.Db, datei, "EA-Manager Test"));
        Assert.Equal("EA-Manager Test", Datensicherung.Lesen(datei).Anwendung);

        // The only booking is deleted after the backup, so a restore is needed to bring it back.
        new Core.Buchen.Belegbuchung(t.Db).Loeschen(mandant, t.Db.ExecuteScalar<long>("SELECT MAX(ID) FROM T_Buchungen"));
        // The connection is closed and pooled SQLite connections are cleared, so nothing keeps the
        // database file open while Einspielen replaces it.
        t.Db.Dispose();
        SqliteConnection.ClearAllPools();
        Datensicherung.Einspielen(datei, t.Pfad);

        using var wieder = Datenbank.Oeffnen(t.Pfad);
        Assert.Equal(1, wieder.ExecuteScalar<long>("SELECT COUNT(*) FROM T_Buchungen"));
        Assert.Equal(1, wieder.ExecuteScalar<long>("SELECT COUNT(*) FROM t_kontenbewegungen"));
        // Die Einstellungen stehen in der Datenbank; eingespielt gilt der Stand der Sicherung.
        var gesichert = new Sicherungseinstellungen(new GrundlagenRepository(wieder));
        Assert.Equal((string.Empty, (DateTime?)null, true), (gesichert.Ziel, gesichert.Zuletzt, gesichert.BeimBeendenFragen));
        // The restore leaves no other "ea-*.db" files beside the database.
        Assert.Empty(Directory.GetFiles(t.Ordner, "ea-*.db"));
    }

    [Fact]
    public void EinstellungenBehaltenZielZeitpunktUndFrage()
    {
        using var t = new Testdatenbank();
        var einstellungen = new Sicherungseinstellungen(new GrundlagenRepository(t.Db));
        einstellungen.Ziel = "/mnt/stick";
        einstellungen.Zuletzt = new DateTime(2024, 3, 1, 9, 30, 15);
        einstellungen.BeimBeendenFragen = false;
        einstellungen.ZuletztGefragt = new DateOnly(2024, 3, 2);

        var wieder = new Sicherungseinstellungen(new GrundlagenRepository(t.Db));
        Assert.Equal(("/mnt/stick", (DateTime?)new DateTime(2024, 3, 1, 9, 30, 15), false, (DateOnly?)new DateOnly(2024, 3, 2)),
            (wieder.Ziel, wieder.Zuletzt, wieder.BeimBeendenFragen, wieder.ZuletztGefragt));
        // The change made through one instance is seen through the other, so the values are read
        // from the database and not kept per instance.
        wieder.Ziel = "";
        Assert.Equal("", einstellungen.Ziel);
    }

    [Fact]
    public void AufraeumenBehaeltDieJuengstenUndJeMonatEine()
    {
        using var t = new Testdatenbank();
        var ordner = Directory.CreateDirectory(Path.Combine(t.Ordner, "S")).FullName;
        var jetzt = DateTime.Now;
        // Noon on the first of the month keeps AddDays(1) within the same month for every earlier
        // month.
        var monat = new DateTime(jetzt.Year, jetzt.Month, 1, 12, 0, 0);
        // Zwölf in diesem Monat, je zwei in den elf Monaten davor, eine vor dreizehn Monaten.
        var zeiten = Enumerable.Range(0, 12).Select(i => monat.AddMinutes(i))
            .Concat(Enumerable.Range(1, 11).SelectMany(m => new[] { monat.AddMonths(-m), monat.AddMonths(-m).AddDays(1) }))
            .Append(monat.AddMonths(-13)).ToList();
        foreach (var zeit in zeiten)
            File.WriteAllText(Path.Combine(ordner, Datensicherung.Dateiname(zeit)), "");
        // This file has the backup prefix but not the timestamp pattern, so cleanup must leave it
        // alone and not count it.
        File.WriteAllText(Path.Combine(ordner, "EA-Manager-notizen.zip"), "");

        var geloescht = Datensicherung.Aufraeumen(ordner);

        // Worked numbers: there are 12 + 22 + 1 = 35 backups. What remains is the 10 newest of
        // this month, leaving out minutes 0 and 1, and the later of the two backups in each of the
        // 11 earlier months, 21 in all. The one from thirteen months ago goes.
        var bleiben = zeiten.Take(12).Skip(2)
            .Concat(Enumerable.Range(1, 11).Select(m => monat.AddMonths(-m).AddDays(1)))
            .Select(Datensicherung.Dateiname).Append("EA-Manager-notizen.zip").Order();
        Assert.Equal(bleiben, Directory.GetFiles(ordner).Select(Path.GetFileName).Order());
        // The 35 backups minus the 21 kept means 14 deleted files are reported.
        Assert.Equal(zeiten.Count - 21, geloescht.Count);
    }

    [Fact]
    public void LesenWeistFremdeUndNeuereSicherungenAb()
    {
        using var t = new Testdatenbank();
        var ohne = Path.Combine(t.Ordner, "ohne.zip");
        using (var zip = ZipFile.Open(ohne, ZipArchiveMode.Create))
            zip.CreateEntry("anderes.txt");
        // An archive without the database file is refused with a message about the missing ea.db.
        Assert.Contains("keine ea.db", Assert.Throws<Sicherungsfehler>(() => Datensicherung.Lesen(ohne)).Message);

        var neuer = Datensicherung.Sichern(t.Db, t.Ordner, "Test");
        // The envelope is replaced with a format number newer than this code reads, and both Lesen
        // and Einspielen must refuse it.
        using (var zip = ZipFile.Open(neuer, ZipArchiveMode.Update))
        {
            zip.GetEntry("sicherung.json")!.Delete();
            using var schreiber = new StreamWriter(zip.CreateEntry("sicherung.json").Open());
            schreiber.Write("""{ "Format": 2, "Schemastand": 1, "Erzeugt": "2030-01-01T00:00:00" }""");
        }
        Assert.Contains("Format 2", Assert.Throws<Sicherungsfehler>(() => Datensicherung.Lesen(neuer)).Message);
        Assert.Throws<Sicherungsfehler>(() => Datensicherung.Einspielen(neuer, t.Pfad));

        // Ohne Umschlag gilt die Sicherung als Format 0 und wird gelesen.
        using (var zip = ZipFile.Open(neuer, ZipArchiveMode.Update))
            zip.GetEntry("sicherung.json")!.Delete();
        Assert.Equal(0, Datensicherung.Lesen(neuer).Format);
    }
}
