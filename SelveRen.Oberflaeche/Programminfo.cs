using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace SelveRen.Oberflaeche;

/// <summary>
/// Was das Infofenster über das Programm zeigt.
/// </summary>
public sealed class Programminfo
{
    public string Name { get; init; } = "";

    public string Beschreibung { get; init; } = "";

    /// <summary>
    /// Die Fassung, etwa aus <see cref="FassungVon(Assembly)"/>.
    /// </summary>
    public string Fassung { get; init; } = "";

    /// <summary>Der Hersteller, der hinter der Fassung genannt wird.</summary>
    public string Hersteller { get; init; } = "SelveRen";

    /// <summary>
    /// Die Netzadresse, gern ohne Schema; die Anzeige öffnet sie im
    /// Browser. Leer blendet die Zeile aus.
    /// </summary>
    public string Netzadresse { get; init; } = "www.selveren.at";

    /// <summary>
    /// Das Programmsymbol; <c>null</c> blendet es aus.
    /// </summary>
    public System.Windows.Media.ImageSource? Symbol { get; init; }

    public static string FassungVon(Assembly assembly) => assembly.GetName().Version?.ToString() ?? "?";

    /// <summary>
    /// Lädt aus einer Bilddatei (etwa einer ICO-Datei) den kleinsten Rahmen, der
    /// wenigstens <paramref name="kantenlaenge"/> Bildpunkte breit ist, sonst den
    /// größten. Misslingt das Laden, ergibt sich <c>null</c>.
    /// </summary>
    public static System.Windows.Media.ImageSource? SymbolLaden(Uri quelle, int kantenlaenge = 128)
    {
        try
        {
            // OnLoad reads the whole image at once, so no file or stream stays open after the
            // call.
            var decoder = BitmapDecoder.Create(quelle, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // With edge length 128 and frames 16, 48 and 256, the 256 frame is chosen; with frames
            // 16 and 48 only, 48 is taken as the largest.
            BitmapFrame? frame = decoder.Frames
                .Where(f => f.PixelWidth >= kantenlaenge)
                .OrderBy(f => f.PixelWidth)
                .FirstOrDefault()
                ?? decoder.Frames.OrderByDescending(f => f.PixelWidth).FirstOrDefault();
            // Freezing makes the frame read-only and usable from other threads.
            frame?.Freeze();
            return frame;
        }
        catch (Exception)
        {
            // Any failure, whether a missing file or an unreadable format, gives null, and the
            // window then hides the icon.
            return null;
        }
    }
}
