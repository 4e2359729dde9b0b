/*
 * Tests how the license service turns the license server's answer into a Lizenzlage. The server is
 * either an in-process Testserver or a loopback port that nobody listens on. The successful answer
 * is kept in the test database and used again when the server is gone. Further tests cover offline
 * license files that must carry this installation's Kennung and a valid signature, update
 * downloads checked against their SHA-256 sum, and release notes that stay due until each version
 * is ticked off. Each test works on its own Testdatenbank, and the server address reaches the
 * service only through an environment variable.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EAManager.Core.Netz;
using EAManager.Core.Repositories;
using EAManager.Lizenz;
using SelveRen.Lizenz.Contract;

namespace EAManager.Tests;

public sealed class LizenzTests
{
    /// <summary>
    /// Runs one check and blocks until it finishes. A null adresse stands for an unreachable
    /// server, and umzug calls the move confirmation instead of the plain check. Each call builds a
    /// new Lizenzdienst, so the only state between calls is what the service stored through
    /// Grundlagenablage in the database.
    /// </summary>
    private static Lizenzlage Pruefen(Testdatenbank t, string? adresse = null, bool umzug = false)
    {
        if (adresse is null)
        {
            // Ein Port, auf dem niemand lauscht.
            var frei = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, and stopping the listener right away leaves
            // that port closed, so the request fails at connect.
            frei.Start();
            adresse = $"http://127.0.0.1:{((IPEndPoint)frei.LocalEndpoint).Port}/";
            frei.Stop();
        }
        // The address is handed to the service only through this process-wide variable, which is
        // set before the service is built.
        Environment.SetEnvironmentVariable(Lizenzeinstellungen.Umgebungsvariable, adresse);
        using var http = new HttpClient { Timeout = Lizenzeinstellungen.ZeitlimitAnmeldung };
        var dienst = new Lizenzdienst(new Grundlagenablage(new GrundlagenRepository(t.Db)), http);
        return (umzug ? dienst.UmzugBestaetigenAsync() : dienst.PruefenAsync()).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Fakes the license server, which answers every request with 200 and the serialized auskunft,
    /// whatever the method or path. If anfragen is given, each request is logged as "method path
    /// body" so the test can check the endpoint and what was sent.
    /// </summary>
    private static Testserver Server(Lizenzauskunft auskunft, List<string>? anfragen = null) =>
        new((methode, pfad, inhalt) =>
        {
            anfragen?.Add($"{methode} {pfad} {inhalt}");
            return (200, JsonSerializer.SerializeToUtf8Bytes(auskunft));
        });

    [Fact]
    public void OhneServerGiltDieGemerkteAuskunftSonstNurLesen()
    {
        using var t = new Testdatenbank();
        // No server and nothing remembered yet means read-only.
        var ohne = Pruefen(t);
        Assert.False(ohne.DarfSchreiben);
        Assert.StartsWith("Der Lizenzserver ist nicht erreichbar", ohne.Meldung);

        // A live answer is not marked as cached, and the service keeps it for later.
        using (var server = Server(new Lizenzauskunft { Zustand = "Lizenziert", Lizenznummer = "EA-1001", LizenzBis = DateTime.Today.AddYears(1) }))
            Assert.False(Pruefen(t, server.Adresse).AusZwischenspeicher);

        // The server is disposed by now, so this check falls back to the stored answer, which
        // still allows writing and carries an empty message.
        var gemerkt = Pruefen(t);
        Assert.True(gemerkt.AusZwischenspeicher);
        Assert.True(gemerkt.DarfSchreiben);
        Assert.Equal(("Lizenziert", "EA-1001", ""), (gemerkt.Zustand, gemerkt.Lizenznummer, gemerkt.Meldung));
    }

    [Fact]
    public void DerZustandDesServersEntscheidetUeberDasSchreiben()
    {
        using var t = new Testdatenbank();
        var anfragen = new List<string>();
        // The update offer is only passed through to the result here, and nothing is downloaded.
        var update = new Updateangebot { Version = "1.1.0", Adresse = "http://127.0.0.1/setup.exe", Sha256 = "00" };
        using (var server = Server(new Lizenzauskunft { Zustand = "Test", LizenzBis = DateTime.Today.AddDays(3), Update = update }, anfragen))
        {
            // The "Test" state allows writing but still offers registration.
            var test = Pruefen(t, server.Adresse);
            Assert.True(test.DarfSchreiben);
            Assert.True(test.RegistrierungAnbieten);
            Assert.StartsWith("Sie verwenden eine Demofassung", test.Meldung);
            Assert.Equal("1.1.0", test.Update!.Version);
        }
        var kennung = new Grundlagenablage(new GrundlagenRepository(t.Db)).Kennung;
        // Exactly one request was made, a POST to /pruefen whose body holds the installation's
        // Kennung in hyphenated "D" form.
        Assert.StartsWith("POST /pruefen ", anfragen.Single());
        Assert.Contains(kennung.ToString("D"), anfragen.Single());

        // A "Lizenziert" answer whose end date was yesterday comes back as Abgelaufen, so the date
        // is checked on this side and not taken from the server's state alone.
        using (var server = Server(new Lizenzauskunft { Zustand = "Lizenziert", LizenzBis = DateTime.Today.AddDays(-1) }))
        {
            var abgelaufen = Pruefen(t, server.Adresse);
            Assert.False(abgelaufen.DarfSchreiben);
            Assert.Equal("Abgelaufen", abgelaufen.Zustand);
            Assert.True(abgelaufen.RegistrierungAnbieten);
            Assert.StartsWith("Die Lizenz ist abgelaufen", abgelaufen.Meldung);
        }

        using (var server = Server(new Lizenzauskunft { Zustand = "Gesperrt" }))
        {
            var gesperrt = Pruefen(t, server.Adresse);
            Assert.False(gesperrt.DarfSchreiben);
            Assert.False(gesperrt.RegistrierungAnbieten);
        }

        // The other machine's name from the answer shows up both in Umzug and in the question
        // shown to the user.
        using (var server = Server(new Lizenzauskunft { Zustand = "Umgezogen", Rechner = "ANDERER-PC" }))
        {
            var umgezogen = Pruefen(t, server.Adresse);
            Assert.False(umgezogen.DarfSchreiben);
            Assert.Equal("ANDERER-PC", umgezogen.Umzug);
            Assert.Contains("ANDERER-PC", umgezogen.Umzugsfrage);
        }

        // Clearing the log lets Single below see only the move request.
        anfragen.Clear();
        // The server names this machine, so confirming the move ends with writing allowed and no
        // pending move.
        using (var server = Server(new Lizenzauskunft { Zustand = "Lizenziert", Rechner = Environment.MachineName }, anfragen))
        {
            var umgezogen = Pruefen(t, server.Adresse, umzug: true);
            Assert.True(umgezogen.DarfSchreiben);
            Assert.Null(umgezogen.Umzug);
            Assert.StartsWith("POST /umzug ", anfragen.Single());
        }
    }

    [Fact]
    public void AuskunftInCamelCaseGiltWieInPascalCase()
    {
        var auskunft = new Lizenzauskunft { Zustand = "Lizenziert", Lizenznummer = "EA-2002", Lizenzart = "Jahreslizenz", LizenzBis = DateTime.Today.AddMonths(6) };
        (string, string, string, DateTime?, bool)[] Lagen(JsonSerializerOptions format)
        {
            using var t = new Testdatenbank();
            Lizenzlage vomServer;
            // A Testserver is built directly here so the serializer options can be chosen.
            using (var server = new Testserver((_, _, _) => (200, JsonSerializer.SerializeToUtf8Bytes(auskunft, format))))
                vomServer = Pruefen(t, server.Adresse);
            // This second check runs after the server is gone, so each tuple array covers both
            // parsing the live answer and reading back the stored one.
            var gemerkt = Pruefen(t);
            return [.. new[] { vomServer, gemerkt }.Select(l => (l.Zustand, l.Lizenznummer, l.Lizenzart, l.GueltigBis, l.DarfSchreiben))];
        }

        var pascal = Lagen(new JsonSerializerOptions());
        Assert.Equal(("Lizenziert", "EA-2002", true), (pascal[1].Item1, pascal[1].Item2, pascal[1].Item5));
        // Comparing whole arrays, live and stored, shows that camelCase names are accepted exactly
        // like PascalCase ones.
        Assert.Equal(pascal, Lagen(JsonSerializerOptions.Web));
    }

    [Fact]
    public void OfflinelizenzNenntDieKennungUndNimmtKeineFremdeOderUnsignierteDatei()
    {
        using var t = new Testdatenbank();
        var ablage = new Grundlagenablage(new GrundlagenRepository(t.Db));
        var offline = new Offlinelizenz(ablage);
        Assert.Contains("Kennung: " + ablage.Kennung.ToString("D"), offline.Anforderung());

        // Builds a file in the offline format, with the Auskunft as a JSON string nested inside
        // the outer object next to its Signatur.
        string Datei(Guid kennung, string? signatur) => JsonSerializer.Serialize(new
        {
            Auskunft = JsonSerializer.Serialize(new Lizenzauskunft { Zustand = "Lizenziert", Kennung = kennung }),
            Signatur = signatur,
        });

        // A Kennung from another installation is rejected with a message that names another
        // installation.
        var fremd = offline.Einlesen(Datei(Guid.NewGuid(), "AAAA"));
        Assert.False(fremd.Gelungen);
        Assert.Contains("andere Installation", fremd.Meldung);
        Assert.Contains("nicht von SelveRen unterschrieben", offline.Einlesen(Datei(ablage.Kennung, null)).Meldung);
        // Ohne den Schlüssel von SelveRen wird auch eine unterschriebene Datei nicht angenommen.
        using var eigener = RSA.Create(2048);
        var auskunft = JsonSerializer.Serialize(new Lizenzauskunft { Zustand = "Lizenziert", Kennung = ablage.Kennung });
        // The signature covers the UTF-8 bytes of the nested Auskunft string, using SHA-256 and
        // PKCS#1 v1.5 padding, and is made with a freshly generated key.
        var signiert = JsonSerializer.Serialize(new
        {
            Auskunft = auskunft,
            Signatur = Convert.ToBase64String(eigener.SignData(Encoding.UTF8.GetBytes(auskunft), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        });
        Assert.False(offline.Einlesen(signiert).Gelungen);
        // Input that is not JSON gives a failed result and does not throw.
        Assert.False(offline.Einlesen("kein JSON").Gelungen);
        // None of the rejected files left an Auskunft in the store.
        Assert.Null(ablage.Auskunft);
    }

    [Fact]
    public void UpdateabholerPrueftDieSummeUndRaeumtAuf()
    {
        var installer = Encoding.ASCII.GetBytes("MZ – ein Installer");
        using var server = new Testserver((_, _, _) => (200, installer));
        using var http = new HttpClient();
        var angebot = new Updateangebot
        {
            Version = "9.9.1", Adresse = server.Adresse + "/setup.exe", Sha256 = Convert.ToHexString(SHA256.HashData(installer)),
        };

        // The test server ignores the path, so "/setup.exe" returns the installer bytes.
        var pfad = new Updateabholer(http).HolenAsync(angebot).GetAwaiter().GetResult();
        Assert.Equal(installer, File.ReadAllBytes(pfad));
        Assert.StartsWith(Updateabholer.Ablage, pfad);

        // Sixty-four 'A's have the length of a SHA-256 hex sum but do not match it, so the
        // download must fail and leave no file for that version.
        var falsch = angebot with { Version = "9.9.2", Sha256 = new string('A', 64) };
        // ThrowsAsync returns a task, and only waiting on it runs the assertion.
        Assert.ThrowsAsync<Paketfehler>(() => new Updateabholer(http).HolenAsync(falsch)).GetAwaiter().GetResult();
        Assert.False(File.Exists(Path.Combine(Updateabholer.Ablage, "EA-Manager-Setup-9.9.2.exe")));

        // Aufraeumen removes the whole download folder, including the good installer from above.
        Updateabholer.Aufraeumen();
        Assert.False(Directory.Exists(Updateabholer.Ablage));
    }

    [Fact]
    public void NeuerungenSindEingebettetUndEinmalFaellig()
    {
        var liste = Neuerungsdatei.Eingebettet();
        var abschnitt = liste.Abschnitte[0];
        Assert.Equal(new Version(1, 0, 0, 0), abschnitt.Nummer);
        Assert.NotNull(abschnitt.Datum);
        Assert.NotEmpty(abschnitt.Punkte);

        // A heading without a version number gives a section whose Version is null, while "number
        // – date" headings also set Datum.
        var eigene = Neuerungsdatei.Lesen("## Nächste Version\n- kommt\n## 1.2 – 2025-01-31\n- neu\n## 1.1 – 2024-06-01\n- alt\n");
        Assert.Null(eigene.Abschnitte[0].Version);
        Assert.Equal(new DateOnly(2025, 1, 31), eigene.Abschnitte[1].Datum);

        using var t = new Testdatenbank();
        var hinweis = new Neuerungshinweis(new GrundlagenRepository(t.Db));
        var installiert = Versionsnummer.Lesen("1.2")!;
        // Numbered sections up to the installed version are due, newest first, and the unnumbered
        // section is not.
        Assert.Equal(new[] { "1.2", "1.1" }, hinweis.Faellige(eigene, installiert).Select(a => a.Version));
        // Ticking off a version is stored in the database, so each call to Abhaken leaves fewer
        // sections due.
        hinweis.Abhaken(Versionsnummer.Lesen("1.1")!);
        Assert.Equal(new[] { "1.2" }, hinweis.Faellige(eigene, installiert).Select(a => a.Version));
        hinweis.Abhaken(installiert);
        Assert.Empty(hinweis.Faellige(eigene, installiert));
        // "1.2" is shown with three parts as "1.2.0", and text that is not a number reads as null.
        Assert.Equal("1.2.0", Versionsnummer.Anzeige(installiert));
        Assert.Null(Versionsnummer.Lesen("eins"));
    }
}
