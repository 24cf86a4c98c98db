/*
 * Immutable record whose JSON keys token, kdf and wrapped_data_key map onto its three properties
 * through JsonPropertyName attributes.
 */
using System.Text.Json.Serialization;

namespace Dravifen.Core.Sync;

public sealed record LoginResult(
    [property: JsonPropertyName("token")]            string Token,
    [property: JsonPropertyName("kdf")]              KdfParameters Kdf,
    [property: JsonPropertyName("wrapped_data_key")] string WrappedDataKey);
