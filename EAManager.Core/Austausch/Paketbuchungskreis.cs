/*
 * Maps one JSON entry whose Id must be present; BKName and BKKurz stay null when absent.
 */
using System.Text.Json.Serialization;

namespace EAManager.Core.Austausch;

public sealed record Paketbuchungskreis
{
    [JsonPropertyName("Id")] public required long Id { get; init; }
    [JsonPropertyName("BKName")] public string? BKName { get; init; }
    [JsonPropertyName("BKKurz")] public string? BKKurz { get; init; }
}
