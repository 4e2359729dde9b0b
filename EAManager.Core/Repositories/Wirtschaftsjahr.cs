namespace EAManager.Core.Repositories;

/// <summary>
/// Ein in T_Zeitraum eingetragenes Wirtschaftsjahr.
/// </summary>
public sealed record Wirtschaftsjahr
{
  /// <summary>
  /// Id is the row key in T_Zeitraum. Jahr is the calendar year.
  /// </summary>
  public long Id { get; init; }
  public int Jahr { get; init; }
  public bool Abgeschlossen { get; init; }
}
