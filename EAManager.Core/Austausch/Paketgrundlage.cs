/*
 * Maps a key/value JSON pair; Schluessel is required, so its string.Empty default is always
 * replaced.
 */
using System.Text.Json.Serialization;

namespace EAManager.Core.Austausch;

public sealed record Paketgrundlage
{
    [JsonPropertyName("Schluessel")] public required string Schluessel { get; init; } = string.Empty;
    [JsonPropertyName("Wert")] public string? Wert { get; init; }
}
