using Dapper;
using EAManager.Core.Datenbank;
using Microsoft.Data.Sqlite;

namespace EAManager.Core.Repositories;

/// <summary>
/// Allgemeine Schluessel-Wert-Speicherung in T_Grundlagen.
///
/// Schluessel ohne Mandant gelten fuer die ganze Datei, Schluessel mit Mandant nur fuer diesen.
///
/// Der Schreibvorgang liegt nicht in einer Transaktion. Ein nicht gesetzter Schluessel liefert null, der Aufrufer entscheidet ueber den Vorgabewert.
/// </summary>
public sealed class GrundlagenRepository
{
  /// <summary>
  /// The empty string as mandant marks keys that apply to the whole file.
  /// </summary>
  private const string Anwendungsweit = "";

  private readonly SqliteConnection fDB;

  public GrundlagenRepository(SqliteConnection db)
  {
    this.fDB = db;
  }

  /// <summary>
  /// Without mandant only whole-file keys are read. There is no fallback from a client key to the
  /// whole-file key.
  /// </summary>
  public string? Lies(string schluessel, Guid? mandant = default)
    => this.fDB.QuerySingleOrDefault<string?>(
      "SELECT Wert FROM T_Grundlagen WHERE mandant = @mandant AND Schluessel = @schluessel",
      new { mandant = Kennung(mandant), schluessel });

  /// <summary>
  /// The fallback value applies only when the key is not set. A stored empty string is returned as
  /// it is.
  /// </summary>
  public string Lies(string schluessel, string ersatz, Guid? mandant = default)
    => this.Lies(schluessel, mandant) ?? ersatz;

  public void Schreibe(string schluessel, string? wert, Guid? mandant = default)
  {
    // Writing null removes the key, so a later Lies returns null again.
    if (wert == null)
    {
      this.fDB.Execute("DELETE FROM T_Grundlagen WHERE mandant = @mandant AND Schluessel = @schluessel",
        new { mandant = Kennung(mandant), schluessel });
      return;
    }

    // The upsert relies on a unique constraint on (mandant, Schluessel). Geaendert is local time
    // as text, for example "2024-03-01 14:05:09".
    this.fDB.Execute(
      "INSERT INTO T_Grundlagen (mandant, Schluessel, Wert, Geaendert)\nVALUES (@mandant, @schluessel, @wert, @geaendert)\nON CONFLICT (mandant, Schluessel)\nDO UPDATE SET Wert = excluded.Wert, Geaendert = excluded.Geaendert",
      new
      {
        mandant = Kennung(mandant),
        schluessel,
        wert,
        geaendert = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
      });
  }

  /// <summary>
  /// Alle Werte des genannten Mandanten, ohne Mandant die anwendungsweiten.
  /// </summary>
  public IReadOnlyDictionary<string, string> Alle(Guid? mandant = default)
  {
    IEnumerable<(string Schluessel, string Wert)> zeilen =
      this.fDB.Query<(string Schluessel, string Wert)>(
        "SELECT Schluessel, Wert FROM T_Grundlagen WHERE mandant = @mandant ORDER BY Schluessel",
        new { mandant = Kennung(mandant) });

    // Keys that differ only in case would throw here, because the dictionary ignores case.
    return zeilen.ToDictionary(z => z.Schluessel, z => z.Wert, StringComparer.OrdinalIgnoreCase);
  }

  private static string Kennung(Guid? mandant)
    => mandant is { } g ? Guidbehandlung.AlsText(g) : Anwendungsweit;
}
