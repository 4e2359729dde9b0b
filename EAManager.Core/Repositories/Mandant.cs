namespace EAManager.Core.Repositories;

/// <summary>
/// Ein in die Datei aufgenommener Mandant.
/// </summary>
public sealed record Mandant
{
  /// <summary>
  /// Id matches the mandant column of the other tables.
  /// </summary>
  public Guid Id { get; init; }
  public string Bezeichnung { get; init; } = string.Empty;
  public bool Aktiv { get; init; }
}
