using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorraNix;

// Source-generated, trimming-safe serializer for Manifest.cs's records.
// Property names are camelCase; arrays that are null (such as Links) are
// written as explicit nulls.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Manifest))]
internal sealed partial class ManifestJson : JsonSerializerContext;
