/*
 * Holds the values a mandant last used, as stored and reloaded through Buchungsvorgaben as JSON.
 */
namespace EAManager.Core.Buchen;

/// <summary>Die zuletzt verwendeten Buchungsvorgaben eines Mandanten.</summary>
public sealed record Vorgabe
{
    public long Buchungskreis { get; init; }
    public DateOnly? Belegdatum { get; init; }
    /// <summary>
    /// Without saved defaults, a new entry starts as income.
    /// </summary>
    public bool IstEinnahme { get; init; } = true;
    public decimal? Steuersatz { get; init; }
    public string? Text { get; init; }
}
