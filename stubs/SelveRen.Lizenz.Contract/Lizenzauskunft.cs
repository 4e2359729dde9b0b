// Stellvertreter für SelveRen.Lizenz.Contract, den Vertrag des Herstellers mit seinem Lizenzserver:
// nur was EA-Manager und SelveRen.Oberflaeche davon lesen.
namespace SelveRen.Lizenz.Contract;

/// <summary>Was der Lizenzserver über eine Installation sagt.</summary>
public sealed record Lizenzauskunft
{
    /// <summary>„Test“, „Lizenziert“, „Abgelaufen“, „Umgezogen“ bzw. „Deaktiviert“ oder „Gesperrt“.</summary>
    public string Zustand { get; init; } = "Abgelaufen";
    public string Lizenznummer { get; init; } = "";
    public string Lizenzart { get; init; } = "";

    /// <summary>Das Ende der Gültigkeit; ohne Datum unbefristet.</summary>
    public DateTime? LizenzBis { get; init; }

    /// <summary>Die Kennung der Installation, für die die Auskunft gilt.</summary>
    public Guid Kennung { get; init; }

    /// <summary>Der Rechner, auf dem die Lizenz gerade verwendet wird.</summary>
    public string? Rechner { get; init; }

    /// <summary>Ein Update, das der Server anbietet, sonst <c>null</c>.</summary>
    public Updateangebot? Update { get; init; }
}

public static class Lizenzart
{
    /// <summary>Ob eine Lizenzart eine Demo ist, etwa „Demo“ oder „Demo-Jahreslizenz“.</summary>
    public static bool IstDemo(string? lizenzart) =>
        lizenzart is not null && lizenzart.Contains("Demo", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Ein angebotenes Update mit der Adresse und Prüfsumme seines Installers.</summary>
public sealed record Updateangebot
{
    public string Version { get; init; } = "";

    /// <summary>Ein Notfallupdate, das ohne Rückfrage installiert wird.</summary>
    public bool Sofort { get; init; }

    public Neuerungsliste? Neuerungen { get; init; }

    /// <summary>Woher der Installer geladen wird.</summary>
    public string Adresse { get; init; } = "";

    /// <summary>Die SHA-256-Prüfsumme des Installers als Hex-Text.</summary>
    public string Sha256 { get; init; } = "";
}

/// <summary>Die Neuerungen, neueste Version zuerst.</summary>
public sealed record Neuerungsliste
{
    public IReadOnlyList<Versionsabschnitt> Abschnitte { get; init; } = [];
}

/// <summary>Was eine Version gebracht hat.</summary>
public sealed record Versionsabschnitt
{
    /// <summary>Die Version wie geschrieben; <c>null</c> für die nächste, noch nicht erschienene.</summary>
    public string? Version { get; init; }

    public DateOnly? Datum { get; init; }

    /// <summary>Die Version als Nummer mit vier Teilen, zum Vergleichen.</summary>
    public Version? Nummer { get; init; }

    public IReadOnlyList<string> Punkte { get; init; } = [];
}
