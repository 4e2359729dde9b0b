// Stellvertreter für QuestPDF (hier von keiner Paketquelle zu haben): nur was Berichtsdrucker aufruft,
// gezeichnet mit PdfSharpCore.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Die Einstellungen; die Lizenzart wird nur gemerkt, geprüft wird nichts.</summary>
public static class Settings
{
    public static LicenseType? License { get; set; }
}
