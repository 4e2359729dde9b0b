using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using SelveRen.Oberflaeche;
using EAManager.Core;
using EAManager.Core.Austausch;
using EAManager.Core.Buchen;
using EAManager.Core.Datenbank;
using EAManager.Core.Repositories;
using EAManager.Core.Sicherung;
using EAManager.Lizenz;
using EAManager.ViewModels;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace EAManager.Oberflaeche;

/// <summary>
/// Die Einstiegsstelle des Programms.
///
/// Ihre Aufgabe ist klein gehalten: Datenbank öffnen, Dienste verdrahten und
/// das erste Fenster zeigen.
/// </summary>
public partial class App : Application
{
    private ServiceProvider? _dienste;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Damit stirbt kein Ereignishandler mehr ohne ein Wort des Bedauerns.
        DispatcherUnhandledException += (_, args) =>
        {
            if (args.Exception is Lesemodusfehler sperre)
            {
                MessageBox.Show(
                    $"Der EA-Manager läuft im Lesemodus – {sperre.Vorgang} ist nicht möglich.",
                    "EA-Manager", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                Melden("Es ist ein Fehler aufgetreten.", args.Exception);
            }
            args.Handled = true;
        };

        try
        {
            Starten();
        }
        catch (Exception fehler)
        {
            Melden("Der EA-Manager konnte nicht gestartet werden.", fehler);
            // Exit code 1 marks a failed start; no window exists yet at this point.
            Shutdown(1);
        }
    }

    private void Starten()
    {
        Fensteranstoss.Einrichten();

        // Alle Fenster formatieren Zahlen und Daten nach der Sprache des Systems.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(
                System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

        var db = DatenbankOeffnen();

        // Die Lizenzprüfung klärt schon vor dem ersten Fenster, ob geschrieben
        // werden darf.
        var grundlagen = new GrundlagenRepository(db);
        // Everything after this point sees the outcome of one check; the result is not refreshed
        // while the program runs.
        var lage = Lizenzpruefung(grundlagen);

        // A declined move keeps the unchanged lage, so startup continues with whatever write
        // permission the check returned.
        if (lage.Umzug is not null)
        {
            // Die Lizenz hängt an einem anderen Rechner; wer zustimmt, bestätigt
            // den Umzug auf diesen.
            lage = Umzugsfrage(grundlagen, lage);
        }

        var dienste = new ServiceCollection();

        // The connection is opened before the container exists and handed in as a factory
        // singleton, so the container owns it and disposes it with the provider.
        dienste.AddSingleton(_ => db);
        dienste.AddSingleton<StammRepository>();
        dienste.AddSingleton<BuchungenRepository>();
        dienste.AddSingleton<GrundlagenRepository>();
        dienste.AddSingleton<BuchungskreisRepository>();
        // lage is registered both as itself and as ISchreibrecht, so both resolutions return this
        // one instance; a changed licence state only reaches services through a restart.
        dienste.AddSingleton(_ => lage);
        dienste.AddSingleton<ISchreibrecht>(_ => lage);
        dienste.AddSingleton<Aenderungsmerker>();
        dienste.AddSingleton<IAenderungsmerker>(sp => sp.GetRequiredService<Aenderungsmerker>());
        dienste.AddSingleton<Sicherungseinstellungen>();
        dienste.AddSingleton<Kreisanzeige>();
        dienste.AddSingleton<Uebernahmeangebot>();
        dienste.AddSingleton<Neuerungshinweis>();
        // Belegbuchung gets the captured lage directly rather than resolving it, so it always sees
        // the same instance registered above.
        dienste.AddSingleton(sp => new Belegbuchung(
            sp.GetRequiredService<SqliteConnection>(), lage,
            sp.GetRequiredService<IAenderungsmerker>()));
        dienste.AddSingleton(_ => Buchungsvorgaben.NebenDerDatenbank());
        dienste.AddSingleton<Darstellung>();
        dienste.AddSingleton<HauptfensterViewModel>();
        dienste.AddSingleton<MainWindow>();

        _dienste = dienste.BuildServiceProvider();

        var hauptfenster = _dienste.GetRequiredService<MainWindow>();

        // Die Darstellung greift, bevor das erste Fenster zu sehen ist, nicht erst danach.
        _dienste.GetRequiredService<Darstellung>().Anwenden(hauptfenster);

        hauptfenster.Show();

        // Die Fragen folgen, wenn das Fenster steht, damit jedes Meldefenster sich
        // daran zentriert, nicht an die linke obere Ecke des Bildschirms.
        hauptfenster.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => Startfragen(hauptfenster, lage));
    }

    /// <summary>Alles, was beim Start an Nutzerfragen anfällt, in der richtigen Reihenfolge.</summary>
    private void Startfragen(MainWindow hauptfenster, Lizenzlage lage)
    {
        // Ein Update hat Vorrang: fährt es hoch, endet der Lauf hier.
        if (lage.Update is not null && Updatelauf(hauptfenster, lage, _dienste!.GetRequiredService<Neuerungshinweis>()))
        {
            Shutdown();
            return;
        }

        // Kein Update gestartet – liegengebliebene Downloads werden aufgeräumt.
        Updateabholer.Aufraeumen();

        NeuerungenMelden(hauptfenster);

        if (lage.Meldung.Length > 0)
        {
            Lizenzhinweis(hauptfenster, lage);
        }

        // The import offer is only made when writing is allowed, since an import would otherwise
        // fail against the read-only mode.
        if (lage.DarfSchreiben)
        {
            Uebernahmefrage(hauptfenster);
        }
    }

    /// <summary>
    /// Öffnet die Neuerungsleiste, wenn es für die installierte Version noch
    /// ungesehene Neuerungen gibt.
    /// </summary>
    private void NeuerungenMelden(MainWindow hauptfenster)
    {
        var hinweis = _dienste!.GetRequiredService<Neuerungshinweis>();
        var installiert = Versionsnummer.Installiert();

        var faellig = hinweis.Faellige(Neuerungsdatei.Eingebettet(), installiert);

        // Was jetzt gezeigt wird, gilt als gesehen – auch wenn es leer ist.
        hinweis.Abhaken(installiert);

        if (faellig.Count > 0)
        {
            hauptfenster.NeuerungsleisteOeffnen();
        }
    }

    /// <summary>Bietet einen Altbestand zur Übernahme an, wenn einer da ist und die Frage noch nicht gestellt wurde.</summary>
    private void Uebernahmefrage(MainWindow hauptfenster)
    {
        var angebot = _dienste!.GetRequiredService<Uebernahmeangebot>();

        if (!angebot.Faellig())
        {
            return;
        }

        var fund = angebot.Suchen();

        // Die Frage ist damit beantwortet, ob der Fund brauchbar war oder nicht –
        // eine Installation, die einmal leer geprüft wurde, fragt nicht erneut,
        // wenn später zufällig ein Import liegt.
        angebot.Abhaken();

        if (fund is null)
        {
            // Ohne Fund zeigt der Hinweis den Weg zum Import von Hand.
            MessageBox.Show(
                hauptfenster,
                "Haben Sie bisher schon mit dem EA-Manager gearbeitet? Dann lässt sich "
                + "Ihre Buchhaltung übernehmen: Datei – Mandant importieren, und dort "
                + "die Datei EA_tab.mdb auswählen.\n\n"
                + "Sie liegt in demselben Ordner wie das bisherige Programm, bei einer "
                + "gewöhnlichen Installation also C:\\SelveRen\\EA_Manager. Am schnellsten "
                + "finden Sie ihn mit einem Rechtsklick auf die alte Verknüpfung und "
                + "\"Dateipfad öffnen\".",
                "EA-Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var frage = MessageBox.Show(
            hauptfenster,
            $"Sie haben bisher offenbar schon mit dem EA-Manager gearbeitet. "
            + $"Gefunden wurde diese Datenbank:\n\n"
            + $"    {fund.Pfad}\n"
            + $"    {fund.Menge}, zuletzt geändert am {fund.Geaendert:d}\n\n"
            + $"Möchten Sie Ihre Mandanten jetzt daraus übernehmen?\n\n"
            + $"Die bisherige Datei wird dabei nur gelesen. Sie bleibt unverändert "
            + $"liegen, und der bisherige EA-Manager läuft weiter wie zuvor.",
            "EA-Manager – Daten übernehmen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (frage != MessageBoxResult.Yes)
        {
            return;
        }

        hauptfenster.Importieren(fund.Pfad);
    }

    /// <summary>
    /// Die Hinweise, die die Lizenzprüfung mitgegeben hat. Wo eine Registrierung angeboten
    /// wird, öffnet sich auf Wunsch der Browser mit der Registrierungsadresse.
    /// </summary>
    private static void Lizenzhinweis(Window besitzer, Lizenzlage lage)
    {
        if (!lage.RegistrierungAnbieten)
        {
            MessageBox.Show(besitzer, lage.Meldung, "EA-Manager",
                MessageBoxButton.OK,
                lage.DarfSchreiben ? MessageBoxImage.Information : MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show(besitzer,
                lage.Meldung + "\n\nMöchten Sie jetzt eine Lizenz beantragen? Dazu öffnet sich Ihr Browser.",
                "EA-Manager",
                MessageBoxButton.YesNo,
                lage.DarfSchreiben ? MessageBoxImage.Information : MessageBoxImage.Warning)
            != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(lage.Registrierungsadresse) { UseShellExecute = true });
        }
        catch (Exception fehler)
        {
            MessageBox.Show(besitzer,
                $"Der Browser liess sich nicht oeffnen. Bitte rufen Sie diese Adresse von Hand auf:\n\n"
                + $"{lage.Registrierungsadresse}\n\n{fehler.Message}",
                "EA-Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Fragt nach dem angebotenen Update, lädt es in einem Fenster und startet am Ende den
    /// Installer. Die Antwort sagt, ob der Lauf zu Ende gehen soll.
    /// </summary>
    private static bool Updatelauf(Window besitzer, Lizenzlage lage, Neuerungshinweis hinweis)
    {
        var angebot = lage.Update!;

        if (!Updatefenster.Fragen(besitzer, "EA-Manager", angebot))
        {
            return false;
        }

        // Die Neuerungen der angebotenen Version gelten damit als gesehen.
        // Only marks the offered version as seen when it actually carried notes, and only if its
        // version string parses; otherwise the notes are shown normally after the update.
        if (angebot.Neuerungen?.Abschnitte is { Count: > 0 })
        {
            var angeboten = Versionsnummer.Lesen(angebot.Version);
            if (angeboten is not null)
            {
                hinweis.Abhaken(angeboten);
            }
        }

        var installer = Ladefenster.Laden(
            "EA-Manager – Update",
            $"Version {angebot.Version} wird geladen …",
            "Das Update konnte nicht geladen werden.",
            "Der EA-Manager startet mit der bisherigen Version.",
            async (fortschritt, abbruch) =>
            {
                using var http = new System.Net.Http.HttpClient
                {
                    Timeout = Lizenzeinstellungen.ZeitlimitDownload,
                };

                return await new Updateabholer(http).HolenAsync(
                        angebot, fortschritt, abbruch)
                    .ConfigureAwait(true);
            },
            besitzer);

        // Null means the download failed or was cancelled; the caller then goes on with the
        // installed version.
        if (installer is null)
        {
            return false;
        }

        try
        {
            // Returning true makes Startfragen shut down so the installer can replace the running
            // program's files.
            Process.Start(new ProcessStartInfo(installer, "/SILENT") { UseShellExecute = true });
            return true;
        }
        catch (Exception fehler)
        {
            MessageBox.Show(besitzer,
                $"Das Update liess sich nicht starten. Der EA-Manager laeuft mit der "
                + $"bisherigen Version weiter.\n\n{fehler.Message}",
                "EA-Manager – Update", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Fragt, ob die Lizenz auf diesen Rechner umziehen soll, und bestätigt den Umzug dann
    /// beim Lizenzdienst.
    /// </summary>
    private static Lizenzlage Umzugsfrage(GrundlagenRepository grundlagen, Lizenzlage lage)
    {
        if (MessageBox.Show(lage.Umzugsfrage, "EA-Manager – Rechnerwechsel",
                MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
        {
            return lage;
        }

        // Im Vordergrund, wie die Prüfung zuvor – noch steht kein Fenster.
        return Task.Run(async () =>
        {
            using var http = new HttpClient { Timeout = Lizenzeinstellungen.ZeitlimitAnmeldung };

            var dienst = new Lizenzdienst(new Grundlagenablage(grundlagen), http);

            return await dienst.UmzugBestaetigenAsync().ConfigureAwait(false);
        }).GetAwaiter().GetResult();
    }

    private static Lizenzlage Lizenzpruefung(GrundlagenRepository grundlagen)
    {
        // Im Vordergrund: die Prüfung ist eine einzelne Abfrage, und vorher steht
        // noch kein Fenster.
        return Task.Run(async () =>
        {
            using var http = new HttpClient { Timeout = Lizenzeinstellungen.ZeitlimitAnmeldung };
            var dienst = new Lizenzdienst(new Grundlagenablage(grundlagen), http);
            return await dienst.PruefenAsync().ConfigureAwait(false);
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Spielt eine gewählte Sicherung ein und startet den EA-Manager neu, damit alle Masken
    /// die neuen Daten lesen.
    /// </summary>
    internal void SicherungEinspielen(string sicherungsdatei)
    {
        var ziel = Datenbankpfad.Ermitteln();

        // Die Verbindung zur alten Datei loslassen, bevor ihre Bytes ausgetauscht werden – sonst
        // bleibt die Datei gesperrt.
        _dienste?.Dispose();
        _dienste = null;
        // Pooled connections can keep a file handle open after the provider is disposed; clearing
        // every pool is what actually releases the database file before Einspielen overwrites it.
        SqliteConnection.ClearAllPools();

        try
        {
            Datensicherung.Einspielen(sicherungsdatei, ziel);
        }
        catch (Exception fehler)
        {
            Sicherungsfenster.Melden(null,
                "Die Sicherung konnte nicht eingespielt werden.\n\n"
                + fehler.Message
                + "\n\nIhre bisherigen Daten sind unverändert. Der EA-Manager startet neu.",
                MessageBoxImage.Warning);
        }

        // The restart runs whether or not Einspielen threw: after a failure the old file is still
        // in place, but the provider is already gone, so this process cannot go on working either
        // way.
        Neustarten();
        Shutdown();
    }

    private static void Neustarten()
    {
        try
        {
            // ProcessPath can be null or empty; in that case nothing is started and no message
            // appears, so the user must restart by hand.
            var programm = Environment.ProcessPath;

            if (!string.IsNullOrEmpty(programm))
            {
                Process.Start(new ProcessStartInfo(programm) { UseShellExecute = true });
            }
        }
        catch (Exception fehler)
        {
            Sicherungsfenster.Melden(null,
                $"Der EA-Manager konnte sich nicht selbst neu starten. Bitte starten Sie ihn von Hand.\n\n{fehler.Message}",
                MessageBoxImage.Information);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _dienste?.Dispose();

        base.OnExit(e);
    }

    private static void Melden(string ueberschrift, Exception fehler)
    {
        // The type name is appended so that errors with similar messages can still be told apart.
        var nachricht = $"{ueberschrift}\n\n{fehler.Message}\n\n{fehler.GetType().Name}";

        MessageBox.Show(nachricht, "EA-Manager",
            MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private static SqliteConnection DatenbankOeffnen()
    {
        var pfad = Datenbankpfad.Ermitteln();

        // Only a missing file takes the Anlegen path; an existing file, even an empty one, goes
        // through Oeffnen.
        if (!File.Exists(pfad))
        {
            // Eine frische Datei kommt gleich auf dem neuen Schema hoch –
            // kein Schema-0-Zwischenzustand, den die Migration einsammeln müsste.
            return Datenbank.Anlegen(pfad);
        }

        return Datenbank.Oeffnen(pfad);
    }
}
