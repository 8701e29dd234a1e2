using System.Text.Json.Serialization;

namespace LorraNix;

// Compiled in: the manifest is read without reflection.
[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, // the manifest is camelCase on the wire.
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
)]
[JsonSerializable(typeof(Manifest))]
sealed partial class ManifestJson : JsonSerializerContext;
