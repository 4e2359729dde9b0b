/*
 * Checks schema creation and reopening, the tax accounts in the chart of accounts, and that
 * read-only mode blocks writes. Each test uses its own Testdatenbank; the first closes it and
 * reopens the file at t.Pfad through Datenbank.Oeffnen.
 */
using Dapper;
using EAManager.Core;
using EAManager.Core.Datenbank;
using EAManager.Core.Repositories;
using Microsoft.Data.Sqlite;

namespace EAManager.Tests;

public sealed class DatenbankTests
{
    [Fact]
    public void NeueDatenbankBekommtDasSchemaUndLaeuftKeinSkriptZweimal()
    {
        using var t = new Testdatenbank();
        Assert.Equal(Datenbank.Schemastand, Datenbank.LiesSchemastand(t.Db));
        Assert.True(t.Db.ExecuteScalar<long>("SELECT COUNT(*) FROM T_Kontenplan") > 0);
        t.Stamm.LegeMandantAn("Erster");
        t.Db.Dispose();

        using (var wieder = Datenbank.Oeffnen(t.Pfad))
        {
            // Only one recorded script after reopening means the schema was not applied again, and
            // the client survives the reopen.
            Assert.Equal(1, wieder.ExecuteScalar<long>("SELECT COUNT(*) FROM T_Schemaskripte"));
            Assert.Equal("Erster", new StammRepository(wieder).AktiverMandant()!.Bezeichnung);
        }

        // Eine vorhandene Datei wird von Anlegen nie überschrieben.
        Assert.Throws<IOException>(() => Datenbank.Anlegen(t.Pfad));
    }

    [Fact]
    public void JederSteuersatzDesAngebotsHatSeinUstUndVstKonto()
    {
        using var t = new Testdatenbank();
        // The rates offered for 2010 and 2020 are merged without duplicates. Each rate needs
        // accounts of Kontoart 3 and 4, looked up by the rate in thousandths.
        foreach (var satz in Steuersatz.Angeboten(2010, true).Concat(Steuersatz.Angeboten(2020, true)).Distinct())
            foreach (var art in new[] { 3, 4 })
                Assert.True(t.Db.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM T_Kontenplan WHERE Steuersatz = @s AND Kontoart = @art",
                    new { s = Steuersatz.ZuTausendstel(satz), art }) > 0, $"{satz} % Kontoart {art}");
    }

    [Fact]
    public void ImLesemodusWirdNichtsGeschrieben()
    {
        using var t = new Testdatenbank(new Lesemodus());
        // The refused write names its operation in Vorgang, and no client was stored.
        var fehler = Assert.Throws<Lesemodusfehler>(() => t.Stamm.LegeMandantAn("Gesperrt"));
        Assert.Equal("das Anlegen eines Mandanten", fehler.Vorgang);
        Assert.Empty(t.Stamm.AlleMandanten());
    }
}
