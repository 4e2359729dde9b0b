namespace EAManager.Core.Repositories;

/// <summary>
/// Was beim Loeschen eines Mandanten mit seinen Tabellen geschieht.
/// </summary>
public static class Mandantenloeschung
{
  /// <summary>
  /// Reihenfolge beachten. Die Zeilen des Mandanten gehen zuerst, der Mandantensatz selbst zuletzt.
  /// </summary>
  public static IReadOnlyList<string> Anweisungen { get; } =
  [
    "DELETE FROM t_kontenbewegungen WHERE mandant = @mandant",
    "DELETE FROM T_Buchungen        WHERE mandant = @mandant",
    "DELETE FROM T_BKreis           WHERE mandant = @mandant",
    "DELETE FROM T_Zeitraum         WHERE mandant = @mandant",

    "DELETE FROM T_Einstellungen    WHERE mandant = @mandant",
    "DELETE FROM T_Grundlagen       WHERE mandant = @mandant",
    "DELETE FROM T_Stammdaten       WHERE mandant = @mandant",

    "DELETE FROM T_Mandant          WHERE id = @mandant",
  ];

  /// <summary>Nur die Daten im Mandanten, der Mandantensatz selbst bleibt.</summary>
  public static IReadOnlyList<string> NurInhalt { get; } = Anweisungen.Take(Anweisungen.Count - 1).ToList();
}
