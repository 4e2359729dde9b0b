using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using EAManager.Reporting.Berichte;

namespace EAManager.Oberflaeche;

/// <summary>
/// Blättert einen <see cref="Bericht"/> für Vorschau und Druck auf: je Seite
/// Titelkopf, Spaltenkopf, die Zeilen und eine Fußzeile mit der Seitenzahl.
/// </summary>
public sealed class Berichtspaginator : DocumentPaginator
{
    /// <summary>Der Rand um den bedruckten Bereich auf der Seite.</summary>
    private const double Rand = 14 / 25.4 * 96;

    /// <summary>Die Schriftgröße.</summary>
    private const double Schrift = 8.5;

    /// <summary>Die Schriftgröße des Titels.</summary>
    private const double Titelschrift = 11;

    /// <summary>Der Abstand der Zellentexte zu den Spaltenränder.</summary>
    private const double PolsterX = 3;

    /// <summary>Der Abstand der Zellentexte zu den Zeilenränder.</summary>
    private const double PolsterY = 1.6;

    private static readonly Typeface Normal = new(new FontFamily("Calibri"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface Halbfett = new(new FontFamily("Calibri"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface HalbfettKursiv = new(new FontFamily("Calibri"), FontStyles.Italic, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Brush Grau = new SolidColorBrush(Color.FromRgb(89, 89, 89));
    private static readonly Pen Duenn = new(new SolidColorBrush(Color.FromRgb(158, 158, 158)), 0.6);
    private static readonly Pen Dick = new(Brushes.Black, 1.0);

    static Berichtspaginator()
    {
        Grau.Freeze();
        Duenn.Freeze();
        Dick.Freeze();
    }

    private readonly Bericht _bericht;
    private Size _seitengroesse;

    /// <summary>Die Spaltenpositionen und -breiten, dem bedruckten Bereich angeglichen.</summary>
    private double[] _spalteX = [];
    private double[] _spalteBreite = [];

    /// <summary>Die Höhe jeder Zeile (höchster Zellentext + Polster).</summary>
    private double[] _zeileHoehe = [];

    private double _titelkopfHoehe;
    private double _spaltenkopfHoehe;
    private double _fusszeileHoehe;

    /// <summary>Die erste Zeile jeder Seite.</summary>
    private readonly List<int> _seitenstart = [];

    public Berichtspaginator(Bericht bericht, Size seitengroesse)
    {
        _bericht = bericht;
        PageSize = seitengroesse;
    }

    public override bool IsPageCountValid => true;
    public override int PageCount => _seitenstart.Count;
    public override IDocumentPaginatorSource? Source => null;

    public override Size PageSize
    {
        get => _seitengroesse;
        set
        {
            _seitengroesse = value;
            // Every size change reflows the whole report, so PageCount changes with the page size.
            Neuberechnen();
        }
    }

    public override DocumentPage GetPage(int seitennummer)
    {
        var zeichnung = new DrawingVisual();
        using (DrawingContext ctx = zeichnung.RenderOpen())
        {
            // All drawing is done relative to the printable area; the margin is applied once here
            // and undone by Pop.
            ctx.PushTransform(new TranslateTransform(Rand, Rand));
            double y = 0;

            y += TitelkopfZeichnen(ctx, y);
            y += SpaltenkopfZeichnen(ctx, y);

            // GetPage relies on Neuberechnen having filled _seitenstart; a page number outside
            // 0..PageCount-1 throws.
            int start =  _seitenstart[seitennummer];
            // The last page runs to the end of the rows; every other page stops where the next
            // page starts.
            int ende = seitennummer + 1 < _seitenstart.Count
                ? _seitenstart[seitennummer + 1]
                : _bericht.Zeilen.Count;
            for (int zeile = start; zeile < ende; zeile++)
            {
                ZeileZeichnen(ctx, _bericht.Zeilen[zeile], y);
                y += _zeileHoehe[zeile];
            }

            FusszeileZeichnen(ctx, seitennummer);

            ctx.Pop();
        }

        return new DocumentPage(zeichnung, _seitengroesse, new Rect(_seitengroesse), new Rect(_seitengroesse));
    }

    /// <summary>Die Breite des bedruckten Bereichs (ohne den <see cref="Rand"/>).</summary>
    private double Inhaltsbreite => _seitengroesse.Width - 2 * Rand;

    private double Inhaltshoehe => _seitengroesse.Height - 2 * Rand;

    /// <summary>
    /// Rechnet die Spalten (in den bedruckten Bereich eingepasst), die Zeilenhöhen und die
    /// Blätterung bei jedem Wechsel der Seitengröße neu aus, sonst kann ein am Bildschirm
    /// vorbereiteter Bericht auf einem kleineren Ausgabegerät überlaufen.
    /// </summary>
    private void Neuberechnen()
    {
        Spalten();
        Zeilenhoehen();
        _titelkopfHoehe = TitelkopfHoehe();
        _spaltenkopfHoehe = SpaltenkopfHoehe();
        // Footer height is the height of one line at 7.5 pt plus 3 units of padding above and
        // below.
        _fusszeileHoehe = Text("Seite", Normal, 7.5, double.PositiveInfinity).Height + 2 * 3;
        Seiten();
    }

    /// <summary>Die Spalten, im Verhältnis ihrer festgelegten Breite, die Seitenbreite ausfüllend.</summary>
    private void Spalten()
    {
        IReadOnlyList<Berichtsspalte> spalten = _bericht.Spalten;
        _spalteX = new double[spalten.Count];
        _spalteBreite = new double[spalten.Count];

        // With widths 2, 1, 1 and a content width of 400, the columns come out as 200, 100 and
        // 100, starting at x 0, 200 and 300. A width sum of zero gives NaN widths.
        double summe = spalten.Sum(s => s.Breite);
        double x = 0;
        for (int i = 0; i < spalten.Count; i++)
        {
            _spalteBreite[i] = Inhaltsbreite * (spalten[i].Breite / summe);
            _spalteX[i] = x;
            x += _spalteBreite[i];
        }
    }

    /// <summary>
    /// Eine Zeile ist so hoch wie ihr höchster Zellentext, zuzüglich Polster.
    /// </summary>
    private void Zeilenhoehen()
    {
        _zeileHoehe = new double[_bericht.Zeilen.Count];
        for (int i = 0; i < _bericht.Zeilen.Count; i++)
        {
            Berichtszeile zeile = _bericht.Zeilen[i];
            double hoehe = 0;
            // Cells beyond the column count are ignored, and missing cells just leave that column
            // empty.
            for (int s = 0; s < _bericht.Spalten.Count && s < zeile.Zellen.Count; s++)
            {
                FormattedText text = Zellentext(zeile, s);
                hoehe = Math.Max(hoehe, text.Height);
            }
            _zeileHoehe[i] = hoehe + 2 * PolsterY;
        }
    }

    /// <summary>Der Titelkopf: links der Titel, in der rechten Hälfte Name und Zeitraum.</summary>
    private double TitelkopfHoehe()
    {
        FormattedText titel = Text(_bericht.Titel, Halbfett, Titelschrift, Inhaltsbreite / 2 - 3);
        FormattedText name = Text(_bericht.Name, Halbfett, Schrift, Inhaltsbreite / 2);
        FormattedText zeitraum = Text(_bericht.Zeitraum, Normal, Schrift, Inhaltsbreite / 2);
        // The title and the name/date block stand side by side, so the taller of the two sets the
        // height; 6 units of padding go above and below.
        return Math.Max(titel.Height, name.Height + zeitraum.Height) + 2 * 6;
    }

    private double SpaltenkopfHoehe()
    {
        double hoehe = 0;
        // Measured at the width each header is drawn with, so a wrapping header gets its full height.
        for (int i = 0; i < _bericht.Spalten.Count; i++)
            hoehe = Math.Max(hoehe, Text(_bericht.Spalten[i].Kopf, Normal, Schrift, _spalteBreite[i] - 2 * PolsterX).Height);
        // The extra 1 leaves room for the 1-unit thick rule under the column headers.
        return hoehe + 2 * PolsterY + 1;
    }

    /// <summary>
    /// Verteilt die Zeilen so auf die Seiten, dass sie im bedruckten Bereich unter Titel-
    /// und Spaltenkopf und über der Fußzeile stehen; jede Seite nimmt mindestens eine Zeile.
    /// </summary>
    private void Seiten()
    {
        _seitenstart.Clear();
        // This is the space left for rows on every page, since each page repeats the title, column
        // header and footer.
        double hoehe = Inhaltshoehe - _titelkopfHoehe - _spaltenkopfHoehe - _fusszeileHoehe;

        // Ohne Zeilen gäbe es sonst null Seiten und keine Fußzeile - eine Druckseite reicht.
        if (_bericht.Zeilen.Count == 0)
        {
            _seitenstart.Add(0);
            return;
        }

        int zeile = 0;
        while (zeile < _bericht.Zeilen.Count)
        {
            _seitenstart.Add(zeile);

            // The first row always goes on the page, even if it is too tall, so the loop can't get
            // stuck; later rows are taken only while they fit.
            for (double belegt = 0;
                 zeile < _bericht.Zeilen.Count && (belegt == 0 || belegt + _zeileHoehe[zeile] <= hoehe);
                 belegt += _zeileHoehe[zeile], zeile++)
            {
            }
        }
    }

    // Zeichnen

    /// <summary>Der Titelkopf: links der Titel, in der rechten Hälfte Name und Zeitraum.</summary>
    private double TitelkopfZeichnen(DrawingContext ctx, double y)
    {
        FormattedText titel = Text(_bericht.Titel, Halbfett, Titelschrift, Inhaltsbreite / 2 - 3);
        ctx.DrawText(titel, new Point(0, y));

        double x = Inhaltsbreite / 2;
        FormattedText name = Text(_bericht.Name, Halbfett, Schrift, Inhaltsbreite / 2);
        FormattedText zeitraum = Text(_bericht.Zeitraum, Normal, Schrift, Inhaltsbreite / 2);
        ctx.DrawText(name, new Point(x, y));
        ctx.DrawText(zeitraum, new Point(x, y + name.Height));

        return _titelkopfHoehe;
    }

    private double SpaltenkopfZeichnen(DrawingContext ctx, double y)
    {
        // Headers sit on a shared baseline at the bottom of the header band, so headers of
        // different heights line up at the bottom.
        double unten = _spaltenkopfHoehe - 2 * PolsterY - 1;
        for (int i = 0; i < _bericht.Spalten.Count; i++)
        {
            Berichtsspalte spalte = _bericht.Spalten[i];
            double breite = _spalteBreite[i] - 2 * PolsterX;
            FormattedText kopf = Text(
                spalte.Kopf,
                Normal,
                Schrift,
                breite,
                spalte.Rechtsbuendig ? TextAlignment.Right : TextAlignment.Left,
                Grau);
            ctx.DrawText(kopf, new Point(_spalteX[i] + PolsterX, y + unten - kopf.Height));
        }
        double strichY = y + _spaltenkopfHoehe - 1;
        ctx.DrawLine(Dick, new Point(0, strichY), new Point(Inhaltsbreite, strichY));
        return _spaltenkopfHoehe;
    }

    private void ZeileZeichnen(DrawingContext ctx, Berichtszeile zeile, double y)
    {
        // The rule is drawn along the top edge of subtotal and result rows, separating them from the
        // rows above.
        Pen? strich = zeile.Art switch
        {
            Zeilenart.Zwischensumme => Duenn,
            Zeilenart.Ergebnis => Dick,
            _ => null,
        };
        if (strich is not null)
            ctx.DrawLine(strich, new Point(0, y), new Point(Inhaltsbreite, y));

        for (int s = 0; s < _bericht.Spalten.Count && s < zeile.Zellen.Count; s++)
        {
            FormattedText text = Zellentext(zeile, s);
            ctx.DrawText(text, new Point(_spalteX[s] + PolsterX, y + PolsterY));
        }
    }

    private void FusszeileZeichnen(DrawingContext ctx, int seitenNummer)
    {
        FormattedText fuss = Text(
            $"Seite {seitenNummer + 1} von {PageCount}",
            Normal,
            7.5,
            Inhaltsbreite,
            TextAlignment.Right,
            Grau);
        // The footer sits at the bottom of the printable area, not after the last row.
        ctx.DrawText(fuss, new Point(0, Inhaltshoehe - fuss.Height));
    }

    /// <summary>Der fertige Zellentext - rechtsbündig, wenn die Spalte es verlangt, sonst linksbündig.</summary>
    private FormattedText Zellentext(Berichtszeile zeile, int spalte)
    {
        double breite = _spalteBreite[spalte] - 2 * PolsterX;
        TextAlignment richtung = _bericht.Spalten[spalte].Rechtsbuendig
            ? TextAlignment.Right
            : TextAlignment.Left;

        // Gruppen und das Ergebnis sind halbfett, die Zwischensumme halbfett und kursiv.
        Typeface schrift = zeile.Art switch
        {
            Zeilenart.Gruppe or Zeilenart.Ergebnis => Halbfett,
            Zeilenart.Zwischensumme => HalbfettKursiv,
            _ => Normal,
        };

        return Text(zeile.Zellen[spalte], schrift, Schrift, breite, richtung);
    }

    private static FormattedText Text(
        string? inhalt,
        Typeface schrift,
        double groesse,
        double maxBreite,
        TextAlignment ausrichtung = TextAlignment.Left,
        Brush? farbe = null) =>
        new(
            inhalt ?? string.Empty,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            schrift,
            groesse,
            farbe ?? Brushes.Black,
            1.0)
        {
            MaxTextWidth = double.IsInfinity(maxBreite) ? 0 : Math.Max(1, maxBreite),
            TextAlignment = ausrichtung,
        };
}
