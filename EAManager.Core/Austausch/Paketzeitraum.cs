/*
 * Maps one JSON row with a required Id; Abgeschlossen is a number rather than a bool, and absent
 * keys give null.
 */
using System.Text.Json.Serialization;

namespace EAManager.Core.Austausch;

public sealed record Paketzeitraum
{
    [JsonPropertyName("Id")] public required long Id { get; init; }
    [JsonPropertyName("Jahr")] public long? Jahr { get; init; }
    [JsonPropertyName("Abgeschlossen")] public long? Abgeschlossen { get; init; }
}
