/*
 * Holds one booking as it is exchanged in JSON, with each property tied to a fixed key, so
 * renaming a property in C# leaves the format unchanged. Only Id is required: System.Text.Json
 * throws when "Id" is missing, while any other absent key leaves its property null.
 */
using System.Text.Json.Serialization;

namespace EAManager.Core.Austausch;

public sealed record Paketbuchung
{
    [JsonPropertyName("Id")] public required long Id { get; init; }
    [JsonPropertyName("Wirtschaftsjahr")] public long? Wirtschaftsjahr { get; init; }
    [JsonPropertyName("Buchungsdatum")] public string? Buchungsdatum { get; init; }
    [JsonPropertyName("Belegnummer")] public long? Belegnummer { get; init; }
    [JsonPropertyName("Steuersatz")] public long? Steuersatz { get; init; }
    [JsonPropertyName("Betrag")] public long? Betrag { get; init; }
    [JsonPropertyName("Text")] public string? Text { get; init; }
    [JsonPropertyName("BK")] public long? BK { get; init; }
    /// <summary>
    /// These flags are typed long, not bool, so the JSON must hold numbers for them; a JSON true or
    /// false fails to deserialize.
    /// </summary>
    [JsonPropertyName("IstEU")] public long? IstEU { get; init; }
    [JsonPropertyName("IstDrittland")] public long? IstDrittland { get; init; }
    [JsonPropertyName("IstEinnahme")] public long? IstEinnahme { get; init; }
    [JsonPropertyName("IstKFZ")] public long? IstKFZ { get; init; }
    [JsonPropertyName("IstGebaeude")] public long? IstGebaeude { get; init; }
}
