/*
 * Has no JsonPropertyName attributes, so its JSON names follow the serializer options; all four
 * members must be set.
 */
namespace EAManager.Core.Austausch;

public sealed record Paketkennzeichen
{
    public required Guid Id { get; init; }
    public required string Bezeichnung { get; init; } = string.Empty;
    public required int Buchungen { get; init; }
    public required int Jahre { get; init; }
}
