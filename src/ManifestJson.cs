using System.Text.Json.Serialization;

namespace LorraNix;

// Compiled in: Manifest.cs's records are read without reflection, which keeps them trimming-safe.
[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, // the manifest is camelCase on the wire.
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
)]
[JsonSerializable(typeof(Manifest))]
sealed partial class ManifestJson : JsonSerializerContext;
