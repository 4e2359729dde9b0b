/*
 * Maps one JSON row of whole-number fields: Id must be present, while BuchungenId, KontenNr and
 * StBetrag stay null when their keys are missing.
 */
using System.Text.Json.Serialization;

namespace EAManager.Core.Austausch;

public sealed record Paketkontenbewegung
{
    [JsonPropertyName("Id")] public required long Id { get; init; }
    [JsonPropertyName("BuchungenId")] public long? BuchungenId { get; init; }
    [JsonPropertyName("KontenNr")] public long? KontenNr { get; init; }
    [JsonPropertyName("StBetrag")] public long? StBetrag { get; init; }
}
