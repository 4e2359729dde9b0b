using Dapper;
using EAManager.Core.Modell;
using Microsoft.Data.Sqlite;

namespace EAManager.Core.Repositories;

/// <summary>
/// Verwaltung der Buchungskreise je Mandant.
///
/// Im Mandanten ist der Name eindeutig. Geloeschte Kreise werden nicht ersetzt.
/// </summary>
public sealed class BuchungskreisRepository
{
  private readonly SqliteConnection fDB;
  private readonly ISchreibrecht? fSchreibrecht;
  private readonly IAenderungsmerker? fMerker;

  public BuchungskreisRepository(SqliteConnection db,
    ISchreibrecht? schreibrecht = null, IAenderungsmerker? merker = null)
  {
    this.fDB = db;
    this.fSchreibrecht = schreibrecht;
    this.fMerker = merker;
  }

  /// <summary>
  /// Buchungskreis.Anordnen gets every row of the client and decides the order; kuerzelZuerst is
  /// handed through unchanged.
  /// </summary>
  public IReadOnlyList<Buchungskreis> Alle(Guid mandant, bool kuerzelZuerst = false)
    => Buchungskreis.Anordnen(this.fDB.Query<Buchungskreis>(
      "SELECT id AS Id, BKName, BKKurz\r\nFROM T_BKreis\r\nWHERE mandant = @mandant", new { mandant }), kuerzelZuerst);

  /// <summary>
  /// The name check ignores case, so "Miete" and "miete" count as the same. Pass the group's own id
  /// as ausser when renaming, or it would always find itself.
  /// </summary>
  public bool NameVergeben(Guid mandant, string name, long? ausser = null)
    => this.fDB.ExecuteScalar<long>(
      "SELECT COUNT(*) FROM T_BKreis\r\nWHERE mandant = @mandant\r\n  AND BKName = @name COLLATE NOCASE\r\n  AND (@ausser IS NULL OR id <> @ausser)",
      new { mandant, name, ausser }) > 0;

  public long Anlegen(Guid mandant, string name, string kurz)
  {
    Schreibrecht.Pruefen(this.fSchreibrecht, "das Anlegen eines Buchungskreises");

    using SqliteTransaction tx = this.fDB.BeginTransaction();
    // The new id is one above the highest id in the whole table, across all clients, and above
    // every BK still named by a booking. So a deleted group whose bookings stayed never hands them
    // to a new one. On an empty database the first id is 1.
    long id = this.fDB.ExecuteScalar<long>(
      "SELECT MAX(COALESCE((SELECT MAX(id) FROM T_BKreis), 0), COALESCE((SELECT MAX(BK) FROM T_Buchungen), 0)) + 1",
      transaction: tx);

    this.fDB.Execute(
      "INSERT INTO T_BKreis (mandant, id, BKName, BKKurz) VALUES (@mandant, @id, @name, @kurz)",
      new { mandant, id, name, kurz }, tx);
    // Only the id lookup and the insert share the transaction. The change is noted after the
    // commit, so a failed insert records nothing.
    tx.Commit();

    this.fMerker?.Vermerken();
    return id;
  }

  /// <summary>
  /// An unknown kreis or a kreis of another client changes no row and throws nothing. The change is
  /// still noted.
  /// </summary>
  public void Aendern(Guid mandant, long kreis, string name, string kurz)
  {
    Schreibrecht.Pruefen(this.fSchreibrecht, "das Aendern eines Buchungskreises");

    this.fDB.Execute(
      "UPDATE T_BKreis SET BKName = @name, BKKurz = @kurz\r\nWHERE mandant = @mandant AND id = @kreis",
      new { mandant, kreis, name, kurz });
    this.fMerker?.Vermerken();
  }

  /// <summary>
  /// Wie viele Buchungen auf den Kreis zeigen. Nach dem Loeschen des Kreises bleiben sie in T_Buchungen stehen.
  /// </summary>
  public int AnzahlBuchungen(Guid mandant, long kreis)
    => this.fDB.ExecuteScalar<int>(
      "SELECT COUNT(*) FROM T_Buchungen WHERE mandant = @mandant AND BK = @kreis", new { mandant, kreis });

  /// <summary>
  /// Bookings with BK = kreis stay in T_Buchungen. Call AnzahlBuchungen first if they matter.
  /// </summary>
  public void Loeschen(Guid mandant, long kreis)
  {
    Schreibrecht.Pruefen(this.fSchreibrecht, "das Loeschen eines Buchungskreises");

    this.fDB.Execute("DELETE FROM T_BKreis WHERE mandant = @mandant AND id = @kreis", new { mandant, kreis });
    this.fMerker?.Vermerken();
  }
}
