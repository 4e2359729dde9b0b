/*
 * An immutable record whose text properties start as empty strings rather than null and whose flag
 * starts false; values are set through initializers or with-expressions.
 */
namespace EAManager.Core.Repositories;

/// <summary>
/// Angaben des Steuerpflichtigen in T_Stammdaten.
/// </summary>
public sealed record Stammdaten
{
  public string GanzerName { get; init; } = string.Empty;
  public string Adresse { get; init; } = string.Empty;
  public string PlzOrt { get; init; } = string.Empty;
  public string Telefon { get; init; } = string.Empty;

  public string Referat { get; init; } = string.Empty;

  public string Steuernummer { get; init; } = string.Empty;
  public bool SteuerDE { get; init; }
}
