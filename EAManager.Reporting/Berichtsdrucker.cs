/*
 * Renders a Bericht as an A4 PDF with QuestPDF and returns the bytes. AlsPdf sets up the page.
 * Kopf puts title, name and period into the page header. Inhalt builds a table whose columns come
 * from Bericht.Spalten, and Zeile adds one table row per Berichtszeile. The footer prints the
 * current page and the total page count.
 */
using EAManager.Reporting.Berichte;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace EAManager.Reporting;

/// <summary>Erzeugt die Pdf-Fassung eines fachlichen Berichts.</summary>
public static class Berichtsdrucker
{
    private const float Schriftgroesse = 8.5f;

    /// <summary>
    /// Runs once before the first use of the class, so the license setting is in place before
    /// AlsPdf generates any document.
    /// </summary>
    static Berichtsdrucker()
    {
        QuestPDF.Settings.License = LicenseType.Professional;
    }

    public static byte[] AlsPdf(Bericht bericht) =>
        Document.Create(dokument =>
        {
            dokument.Page(seite =>
            {
                seite.Size(PageSizes.A4);
                seite.Margin(1.4f, Unit.Centimetre);
                seite.DefaultTextStyle(x => x.FontSize(Schriftgroesse).FontFamily("Calibri"));

                seite.Header().Element(k => Kopf(k, bericht));
                seite.Content().Element(i => Inhalt(i, bericht));
                seite.Footer().AlignRight().Text(t =>
                {
                    t.DefaultTextStyle(x => x.FontSize(7.5f).FontColor(Colors.Grey.Darken1));
                    t.Span("Seite ");
                    t.CurrentPageNumber();
                    t.Span(" von ");
                    t.TotalPages();
                });
            });
        }).GeneratePdf();

    private static void Kopf(IContainer behaelter, Bericht bericht)
    {
        behaelter.PaddingBottom(12).Row(zeile =>
        {
            zeile.RelativeItem(3).Text(bericht.Titel).Bold().FontSize(11);
            // Both items have weight 3, so the title and the name/period block each take half of
            // the header width.
            zeile.RelativeItem(3).Column(spalte =>
            {
                spalte.Item().Text(bericht.Name).Bold();
                spalte.Item().Text(bericht.Zeitraum);
            });
        });
    }

    private static void Inhalt(IContainer behaelter, Bericht bericht)
    {
        behaelter.Table(tabelle =>
        {
            tabelle.ColumnsDefinition(spalten =>
            {
                foreach (var spalte in bericht.Spalten)
                {
                    // Breite is a relative weight, not an absolute size: widths 2, 1 and 1 give
                    // the first column half of the table width.
                    spalten.RelativeColumn((float)spalte.Breite);
                }
            });

            tabelle.Header(kopf =>
            {
                foreach (var spalte in bericht.Spalten)
                {
                    // Header cells use the same Rechtsbuendig flag as the data cells below them,
                    // so each heading lines up with its values.
                    IContainer zelle = kopf.Cell().BorderBottom(1).BorderColor(Colors.Black)
                        .PaddingBottom(3).PaddingHorizontal(3).AlignBottom();
                    if (spalte.Rechtsbuendig)
                    {
                        zelle = zelle.AlignRight();
                    }

                    zelle.Text(spalte.Kopf).FontColor(Colors.Grey.Darken2);
                }
            });

            foreach (var zeile in bericht.Zeilen)
            {
                Zeile(tabelle, bericht, zeile);
            }
        });
    }

    private static void Zeile(
        TableDescriptor tabelle,
        Bericht bericht,
        Berichtszeile zeile)
    {
        // Loops over the report's columns, not the row's cells. A row with fewer cells is padded
        // with empty text, and surplus cells are dropped. For example, with 4 columns and 2 cells,
        // cells 3 and 4 stay blank.
        for (var spaltenindex = 0; spaltenindex < bericht.Spalten.Count; spaltenindex++)
        {
            var spalte = bericht.Spalten[spaltenindex];
            string wert = spaltenindex < zeile.Zellen.Count
                ? zeile.Zellen[spaltenindex]
                : string.Empty;

            IContainer zelle = tabelle.Cell().PaddingVertical(1.6f).PaddingHorizontal(3);
            // Only sum rows get a rule above them: a thin grey one for Zwischensumme and a heavier
            // black one for Ergebnis. Wert and Gruppe rows have no border.
            zelle = zeile.Art switch
            {
                Zeilenart.Zwischensumme => zelle.BorderTop(0.6f).BorderColor(Colors.Grey.Medium),
                Zeilenart.Ergebnis => zelle.BorderTop(1).BorderColor(Colors.Black),
                _ => zelle,
            };
            if (spalte.Rechtsbuendig)
            {
                zelle = zelle.AlignRight();
            }

            TextBlockDescriptor text = zelle.Text(wert);
            switch (zeile.Art)
            {
                case Zeilenart.Gruppe:
                case Zeilenart.Ergebnis:
                    text.Bold();
                    break;
                case Zeilenart.Zwischensumme:
                    text.Bold().Italic();
                    break;
            }
        }
    }
}
