using EAManager.Core;
using SelveRen.Lizenz.Contract;

namespace EAManager.Lizenz;

/// <summary>
/// Was die Lizenzprüfung ergeben hat: ob geschrieben werden darf, was dem Anwender zu sagen ist, ob die
/// Lizenz umziehen soll und ob ein Update bereitsteht.
/// </summary>
public sealed class Lizenzlage : ISchreibrecht
{
    private readonly Lizenzauskunft _auskunft;
    private readonly string? _grund;

    public Lizenzlage(Lizenzauskunft auskunft, bool ausZwischenspeicher = false)
    {
        _auskunft = auskunft;
        AusZwischenspeicher = ausZwischenspeicher;
    }

    private Lizenzlage(Guid kennung, string grund)
        : this(new Lizenzauskunft { Zustand = "Unbekannt", Kennung = kennung }) => _grund = grund;

    /// <summary>Ohne Server und ohne gemerkte Auskunft: nur lesen, mit dem Grund.</summary>
    public static Lizenzlage Unerreichbar(Guid kennung, string grund) => new(kennung, grund);

    /// <summary>Der Zustand der Auskunft; „Test“ und „Lizenziert“ sind nach dem Ende der Gültigkeit „Abgelaufen“.</summary>
    public string Zustand => _auskunft.Zustand is "Test" or "Lizenziert" && Abgelaufen ? "Abgelaufen" : _auskunft.Zustand;
    public string Lizenznummer => _auskunft.Lizenznummer;
    public string Lizenzart => _auskunft.Lizenzart;
    public DateTime? GueltigBis => _auskunft.LizenzBis;
    public Guid Kennung => _auskunft.Kennung;
    public bool AusZwischenspeicher { get; }

    /// <summary>Ein Update aus der Auskunft, sonst <c>null</c>.</summary>
    public Updateangebot? Update => _auskunft.Update;

    /// <summary>Geschrieben wird nur mit „Test“ oder „Lizenziert“; nach dem Ende der Gültigkeit ist <see cref="Zustand"/> „Abgelaufen“.</summary>
    public bool DarfSchreiben =>
        Zustand is "Test" or "Lizenziert";

    private bool Abgelaufen => GueltigBis is { } bis && DateTime.Today > bis.Date;

    private bool IstDemo => Zustand == "Test" || (Zustand == "Lizenziert" && SelveRen.Lizenz.Contract.Lizenzart.IstDemo(Lizenzart));

    /// <summary>Der Rechner, auf dem die Lizenz jetzt verwendet wird, wenn es ein anderer ist; sonst <c>null</c>.</summary>
    public string? Umzug =>
        Zustand is "Umgezogen" or "Deaktiviert"
        && !string.IsNullOrWhiteSpace(_auskunft.Rechner)
        && !_auskunft.Rechner.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            ? _auskunft.Rechner
            : null;

    public string Umzugsfrage => Umzug is null
        ? ""
        : $"Die Lizenz des EA-Managers wird zurzeit auf dem Rechner „{Umzug}“ verwendet.\n\n"
          + $"Soll sie auf diesen Rechner ({Environment.MachineName}) umziehen? Auf dem anderen Rechner "
          + "läuft der EA-Manager danach nur noch im Lesemodus.";

    public string Registrierungsadresse => Lizenzeinstellungen.Registrierungsadresse;

    /// <summary>Wie bei der Lizenzanzeige: in einer Demo oder nach dem Ablauf.</summary>
    public bool RegistrierungAnbieten => Registrierungsadresse.Length > 0 && (Zustand is "Test" or "Abgelaufen" || IstDemo);

    /// <summary>Was dem Anwender beim Start gesagt wird; leer, wenn es nichts zu sagen gibt.</summary>
    public string Meldung
    {
        get
        {
            if (_grund is not null)
                return "Der Lizenzserver ist nicht erreichbar, und es liegt noch keine Lizenzauskunft vor. "
                       + $"Der EA-Manager läuft deshalb im Lesemodus.\n\n{_grund}";
            if (Zustand == "Abgelaufen")
                return "Die Lizenz ist abgelaufen. Der EA-Manager läuft im Lesemodus: Auswerten und Drucken bleibt möglich.";
            return Zustand switch
            {
                "Test" or "Lizenziert" when IstDemo =>
                    "Sie verwenden eine Demofassung des EA-Managers" + (GueltigBis is { } bis ? $" bis {bis:dd.MM.yyyy}." : "."),
                "Lizenziert" => "",
                "Gesperrt" => "Die Lizenz ist gesperrt. Der EA-Manager läuft im Lesemodus. Bitte wenden Sie sich an SelveRen.",
                "Umgezogen" or "Deaktiviert" =>
                    "Die Lizenz wird auf einem anderen Rechner verwendet. Der EA-Manager läuft hier im Lesemodus.",
                _ => $"Der Lizenzstand ist unklar ({Zustand}). Der EA-Manager läuft im Lesemodus.",
            };
        }
    }
}
