// Stellvertreter für QuestPDF: das Dokument und sein Zeichnen mit PdfSharpCore. Schlicht: Text bricht
// an Wortgrenzen in Zeilen der Spaltenbreite, eine Tabellenzeile ist so hoch wie ihre höchste Zelle;
// eine Tabellenzeile, die nicht mehr passt, beginnt die nächste Seite, und der Tabellenkopf steht auf
// jeder Seite.
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _seiten = [];

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> inhalt)
    {
        var dokument = new Document();
        inhalt(dokument);
        return dokument;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> beschreibung)
    {
        var seite = new PageDescriptor();
        beschreibung(seite);
        _seiten.Add(seite);
    }

    public byte[] GeneratePdf()
    {
        using var pdf = new PdfDocument();
        foreach (var vorlage in _seiten)
            new Zeichner(vorlage).Zeichnen(pdf);
        using var strom = new MemoryStream();
        pdf.Save(strom, closeStream: false);
        return strom.ToArray();
    }
}

/// <summary>Setzt eine Seitenvorlage auf so viele PDF-Seiten, wie ihre Tabelle braucht.</summary>
internal sealed class Zeichner(PageDescriptor vorlage)
{
    /// <summary>Misst Text, auch bevor eine Seite da ist.</summary>
    private readonly XGraphics _messen = XGraphics.CreateMeasureContext(new XSize(1, 1), XGraphicsUnit.Point, XPageDirection.Downwards);

    private float Breite => vorlage.Groesse.Width - 2 * vorlage.Rand;

    public void Zeichnen(PdfDocument pdf)
    {
        var stil = vorlage.Stil;
        float kopf = Hoehe(vorlage.Kopf, Breite, stil);
        float fuss = Hoehe(vorlage.Fuss, Breite, stil);
        float platz = vorlage.Groesse.Height - 2 * vorlage.Rand - kopf - fuss;

        // Ohne Tabelle steht der Inhalt auf einer Seite; eine Tabelle wird auf Seiten verteilt.
        var tabelle = vorlage.Inhalt.Inhalt as TableDescriptor;
        var breiten = tabelle is null ? [] : Spaltenbreiten(tabelle, Breite);
        var seiten = tabelle is null ? [[]] : Verteilen(tabelle, breiten, platz, stil);

        for (int nummer = 0; nummer < seiten.Count; nummer++)
        {
            var seite = pdf.AddPage();
            seite.Width = XUnit.FromPoint(vorlage.Groesse.Width);
            seite.Height = XUnit.FromPoint(vorlage.Groesse.Height);
            using var g = XGraphics.FromPdfPage(seite);
            float x = vorlage.Rand, y = vorlage.Rand;
            var zahlen = (nummer + 1, seiten.Count);

            Platz(g, vorlage.Kopf, x, y, Breite, kopf, stil, zahlen);
            if (tabelle is null)
                Platz(g, vorlage.Inhalt, x, y + kopf, Breite, platz, stil, zahlen);
            else
                TabelleZeichnen(g, tabelle, breiten, seiten[nummer], x, y + kopf, stil, zahlen);
            Platz(g, vorlage.Fuss, x, vorlage.Groesse.Height - vorlage.Rand - fuss, Breite, fuss, stil, zahlen);
        }
    }

    /// <summary>Die Zeilen der Tabelle, Seite für Seite; jede Seite nimmt wenigstens eine.</summary>
    private List<List<Behaelter[]>> Verteilen(TableDescriptor tabelle, float[] breiten, float platz, TextStyle stil)
    {
        float frei = platz - Zeilenhoehe(tabelle.Kopf.Zellen.ToArray(), breiten, stil);
        var seiten = new List<List<Behaelter[]>> { new() };
        float belegt = 0;
        foreach (var zeile in tabelle.Koerper.Zellen.Chunk(breiten.Length))
        {
            float hoehe = Zeilenhoehe(zeile, breiten, stil);
            if (belegt > 0 && belegt + hoehe > frei)
            {
                seiten.Add([]);
                belegt = 0;
            }
            seiten[^1].Add(zeile);
            belegt += hoehe;
        }
        return seiten;
    }

    private void TabelleZeichnen(XGraphics g, TableDescriptor tabelle, float[] breiten, List<Behaelter[]> zeilen,
        float x, float y, TextStyle stil, (int, int) zahlen)
    {
        foreach (var zeile in zeilen.Prepend(tabelle.Kopf.Zellen.ToArray()))
        {
            float hoehe = Zeilenhoehe(zeile, breiten, stil);
            float links = x;
            for (int i = 0; i < zeile.Length && i < breiten.Length; i++)
            {
                Platz(g, zeile[i], links, y, breiten[i], hoehe, stil, zahlen);
                links += breiten[i];
            }
            y += hoehe;
        }
    }

    private static float[] Spaltenbreiten(TableDescriptor tabelle, float breite)
    {
        float summe = tabelle.Spalten.Gewichte.Sum();
        return tabelle.Spalten.Gewichte.Select(w => breite * w / summe).ToArray();
    }

    private float Zeilenhoehe(Behaelter[] zellen, float[] breiten, TextStyle stil) =>
        zellen.Select((z, i) => Hoehe(z, breiten[Math.Min(i, breiten.Length - 1)], stil)).DefaultIfEmpty(0).Max();

    /// <summary>Wie hoch ein Platz bei dieser Breite wird.</summary>
    private float Hoehe(Behaelter platz, float breite, TextStyle stil)
    {
        float innen = breite - platz.PolsterLinks - platz.PolsterRechts;
        float inhalt = platz.Inhalt switch
        {
            TextBlockDescriptor block => Texthoehe(block.Inhalt, block.Stil.Ueber(stil), innen),
            TextDescriptor text => Texthoehe(text.Fertig(0, 0), text.Stil.Ueber(stil), innen),
            RowDescriptor reihe => reihe.Plaetze.Select(p => Hoehe(p.Platz, innen * p.Gewicht / reihe.Plaetze.Sum(q => q.Gewicht), stil)).DefaultIfEmpty(0).Max(),
            ColumnDescriptor spalte => spalte.Plaetze.Sum(p => Hoehe(p, innen, stil)),
            _ => 0,
        };
        return platz.PolsterOben + inhalt + platz.PolsterUnten;
    }

    /// <summary>Zeichnet einen Platz in das Rechteck, das ihm zusteht.</summary>
    private void Platz(XGraphics g, Behaelter platz, float x, float y, float breite, float hoehe, TextStyle stil, (int Seite, int Seiten) zahlen)
    {
        var farbe = Farbe(platz.Randfarbe);
        if (platz.RandOben > 0)
            g.DrawLine(new XPen(farbe, platz.RandOben), x, y, x + breite, y);
        if (platz.RandUnten > 0)
            g.DrawLine(new XPen(farbe, platz.RandUnten), x, y + hoehe, x + breite, y + hoehe);

        float links = x + platz.PolsterLinks, oben = y + platz.PolsterOben;
        float innen = breite - platz.PolsterLinks - platz.PolsterRechts;
        float frei = hoehe - platz.PolsterOben - platz.PolsterUnten;
        switch (platz.Inhalt)
        {
            case TextBlockDescriptor block:
                Schreiben(g, block.Inhalt, block.Stil.Ueber(stil), platz, links, oben, innen, frei);
                break;
            case TextDescriptor text:
                Schreiben(g, text.Fertig(zahlen.Seite, zahlen.Seiten), text.Stil.Ueber(stil), platz, links, oben, innen, frei);
                break;
            case RowDescriptor reihe:
                float summe = reihe.Plaetze.Sum(p => p.Gewicht);
                foreach (var (gewicht, teil) in reihe.Plaetze)
                {
                    float teilbreite = innen * gewicht / summe;
                    Platz(g, teil, links, oben, teilbreite, Hoehe(teil, teilbreite, stil), stil, zahlen);
                    links += teilbreite;
                }
                break;
            case ColumnDescriptor spalte:
                foreach (var teil in spalte.Plaetze)
                {
                    float teilhoehe = Hoehe(teil, innen, stil);
                    Platz(g, teil, links, oben, innen, teilhoehe, stil, zahlen);
                    oben += teilhoehe;
                }
                break;
        }
    }

    /// <summary>Ein Text, in Zeilen der Breite umbrochen, links oder rechts, oben oder unten.</summary>
    private void Schreiben(XGraphics g, string text, TextStyle stil, Behaelter platz, float x, float y, float breite, float hoehe)
    {
        var schrift = Schrift(stil);
        var zeilen = Zeilen(text, schrift, breite);
        float zeile = Zeilenhoehe(stil);
        float oben = platz.Untenbuendig ? y + hoehe - zeilen.Count * zeile : y;
        var pinsel = new XSolidBrush(Farbe(stil.Farbe ?? "#000000"));
        foreach (var teil in zeilen)
        {
            g.DrawString(teil, schrift, pinsel, new XRect(x, oben, breite, zeile),
                platz.Rechtsbuendig ? XStringFormats.TopRight : XStringFormats.TopLeft);
            oben += zeile;
        }
    }

    private float Texthoehe(string text, TextStyle stil, float breite) => Zeilen(text, Schrift(stil), breite).Count * Zeilenhoehe(stil);

    /// <summary>Bricht einen Text an Wortgrenzen in Zeilen dieser Breite; ein Wort, das allein nicht passt, bricht, wo es muss.
    /// Ein geschütztes Leerzeichen (Tausendertrenner) bricht nicht, steht aber als schlichtes da, weil Carlito keines hat.</summary>
    private List<string> Zeilen(string text, XFont schrift, float breite)
    {
        var zeilen = new List<string>();
        string zeile = "";
        foreach (var wort in text.Split(' ').Select(w => w.Replace('\u00A0', ' ')))
        {
            string probe = zeile.Length == 0 ? wort : zeile + " " + wort;
            if (Passt(probe))
            {
                zeile = probe;
                continue;
            }
            if (zeile.Length > 0)
                zeilen.Add(zeile);
            zeile = wort;
            while (zeile.Length > 1 && !Passt(zeile))
            {
                int n = zeile.Length - 1;
                while (n > 1 && !Passt(zeile[..n]))
                    n--;
                zeilen.Add(zeile[..n]);
                zeile = zeile[n..];
            }
        }
        zeilen.Add(zeile);
        return zeilen;

        bool Passt(string teil) => _messen.MeasureString(teil, schrift).Width <= breite;
    }

    private static float Zeilenhoehe(TextStyle stil) => (stil.Groesse ?? 12) * 1.25f;

    private static XFont Schrift(TextStyle stil)
    {
        var art = (stil.Fett == true, stil.Kursiv == true) switch
        {
            (true, true) => XFontStyle.BoldItalic,
            (true, false) => XFontStyle.Bold,
            (false, true) => XFontStyle.Italic,
            _ => XFontStyle.Regular,
        };
        return new XFont(Familie(stil.Familie ?? Ersatzschrift, art), stil.Groesse ?? 12, art);
    }

    private const string Ersatzschrift = "Carlito";

    /// <summary>Die gewünschte Schrift, wenn sie da ist; sonst (etwa Calibri außerhalb von Windows) Carlito, das Calibris Maße hat.</summary>
    private static string Familie(string gewuenscht, XFontStyle art)
    {
        if (GlobalFontSettings.FontResolver is not FontResolver sucher)
            return gewuenscht;
        sucher.NullIfFontNotFound = true;
        try
        {
            return sucher.ResolveTypeface(gewuenscht, art.HasFlag(XFontStyle.Bold), art.HasFlag(XFontStyle.Italic)) is null
                ? Ersatzschrift
                : gewuenscht;
        }
        finally
        {
            sucher.NullIfFontNotFound = false;
        }
    }

    private static XColor Farbe(string hex) => XColor.FromArgb(
        Convert.ToInt32(hex[1..3], 16), Convert.ToInt32(hex[3..5], 16), Convert.ToInt32(hex[5..7], 16));
}
