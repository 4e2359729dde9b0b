using System.Globalization;
using SelveRen.Lizenz.Contract;

namespace EAManager.Lizenz;

/// <summary>
/// Die Neuerungen des Programms, als Ressource eingebettet. Jeder Abschnitt beginnt mit
/// „## Version – Datum“ (oder „## Nächste Version“), jeder Punkt mit „- “.
/// </summary>
public static class Neuerungsdatei
{
    public static Neuerungsliste Eingebettet()
    {
        var assembly = typeof(Neuerungsdatei).Assembly;
        var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith("Neuerungen.txt", StringComparison.Ordinal));
        using var leser = new StreamReader(assembly.GetManifestResourceStream(name)!);
        return Lesen(leser.ReadToEnd());
    }

    public static Neuerungsliste Lesen(string text)
    {
        var abschnitte = new List<Versionsabschnitt>();
        List<string>? punkte = null;
        foreach (var zeile in text.Split('\n').Select(z => z.Trim()))
        {
            if (zeile.StartsWith("## ", StringComparison.Ordinal))
            {
                var teile = zeile[3..].Split('–', 2, StringSplitOptions.TrimEntries);
                var version = teile[0].Equals("Nächste Version", StringComparison.OrdinalIgnoreCase) ? null : teile[0];
                punkte = [];
                abschnitte.Add(new Versionsabschnitt
                {
                    Version = version,
                    Nummer = Versionsnummer.Lesen(version),
                    Datum = teile.Length > 1 && DateOnly.TryParseExact(teile[1], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var datum) ? datum : null,
                    Punkte = punkte,
                });
            }
            else if (zeile.StartsWith("- ", StringComparison.Ordinal))
            {
                punkte?.Add(zeile[2..]);
            }
        }
        return new Neuerungsliste { Abschnitte = abschnitte };
    }
}
