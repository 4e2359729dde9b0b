/*
 * Turns a Datenblatt into semicolon-separated text. The column names form the first line, each
 * data row follows, and every line ends in CRLF. Cells containing the separator, a quote or a line
 * break are quoted. AlsCsv returns a string, and Kodierung is offered separately for writing it
 * out.
 */
using System.Text;
using EAManager.Reporting.Berichte;

namespace EAManager.Reporting;

/// <summary>Erzeugt tabellarische Exporte aus Auswertungen.</summary>
public static class Datenexport
{
    private const char Trenner = ';';

    /// <summary>UTF-8 mit Byte-Order-Mark für Excel, weil deutsche Umlaute sonst beschädigt geöffnet werden.</summary>
    public static Encoding Kodierung { get; } = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

    public static string AlsCsv(Datenblatt blatt)
    {
        var text = new StringBuilder();
        Zeile(text, blatt.Spalten);
        foreach (var zeile in blatt.Zeilen)
        {
            Zeile(text, zeile);
        }

        return text.ToString();
    }

    private static void Zeile(StringBuilder text, IReadOnlyList<string> zellen)
    {
        for (var i = 0; i < zellen.Count; i++)
        {
            if (i > 0)
            {
                text.Append(Trenner);
            }

            text.Append(Maskiert(zellen[i]));
        }

        text.Append("\r\n");
    }

    private static string Maskiert(string wert)
    {
        if (!wert.Any(z => z is Trenner or '"' or '\n' or '\r'))
        {
            return wert;
        }

        // Inner quotes are doubled, so a"b;c becomes "a""b;c".
        return "\"" + wert.Replace("\"", "\"\"") + "\"";
    }
}
