namespace EAManager.Core.Repositories;

/// <summary>Wie die Buchungskreise bezeichnet werden. Das ist ein Anzeigewunsch, keine Buchungsrechnung.</summary>
public sealed class Kreisanzeige
{
  private const string Schluessel = "Buchungskreise.KuerzelZuerst";

  private readonly GrundlagenRepository fGrundlagen;

  public Kreisanzeige(GrundlagenRepository grundlagen)
  {
    this.fGrundlagen = grundlagen;
  }

  /// <summary>
  /// This is stored as a whole-file setting, not per client. Any value other than "1" counts as
  /// false.
  /// </summary>
  public bool KuerzelZuerst
  {
    get => this.fGrundlagen.Lies(Schluessel) == "1";
    // false removes the key instead of storing "0".
    set => this.fGrundlagen.Schreibe(Schluessel, value ? "1" : null);
  }
}
