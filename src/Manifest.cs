using System;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace LorraNix;

// The build index, signed by the update service: the signature is checked over the raw bytes, and only those bytes are read afterwards.

/// <summary>
/// One build, as the update service describes it. <see cref="Verified"/> checks the Ed25519 signature over the raw bytes and only then reads them.
/// </summary>
public sealed record Manifest(int Build, string Date, int MinimumLauncher, string App, long Size, long Download,
	string Notes, string[] Directories, ManifestFile[] Files, ManifestLink[] Links) {
	static readonly byte[] UpdateServiceKey = Convert.FromBase64String(Release.PublicKey); // the update service's release key: Ed25519.

	/// <summary>
	/// The build, but only after the base64 signature checks out against the raw bytes; refused otherwise.
	/// </summary>
	public static Manifest Verified(byte[] json, byte[] signature) {
		// A bad encoding and a bad signature get the same refusal.
		var refuse = new LauncherException("This update isn't signed by CYNOREL's release key, so it wasn't installed.");
		byte[] sigBytes;
		// The signature arrives as base64 text. Trimming drops surrounding whitespace, such as a
		// trailing newline, which would otherwise fail decoding.
		try { sigBytes = Convert.FromBase64String(Encoding.UTF8.GetString(signature).Trim()); }
		catch (FormatException) { throw refuse; }
		var verify = new Ed25519Signer();
		// The key is read as 32 bytes starting at offset 0.
		verify.Init(false, new Ed25519PublicKeyParameters(UpdateServiceKey, 0));
		// The signature covers these exact bytes. Parsing and re-serializing first would change
		// them and fail the check.
		verify.BlockUpdate(json, 0, json.Length);
		// Ed25519 signatures are always 64 bytes, so any other length is refused before the
		// verifier sees it.
		if (sigBytes.Length != 64 || !verify.VerifySignature(sigBytes)) throw refuse;
		// Parsing happens only after verification, so unsigned bytes are never read.
		return Read(json) ?? throw new LauncherException("The update server sent something that isn't a release.");
	}

	/// <summary>The bytes as a build — on bytes that already checked out: <see cref="Verified"/> is the way in for anything that came over the wire. Null on malformed.</summary>
	public static Manifest? Read(byte[] json) {
		// Malformed JSON yields null rather than throwing, leaving the caller to decide.
		try { return JsonSerializer.Deserialize(json, ManifestJson.Default.Manifest); }
		catch (JsonException) { return null; }
	}
}

/// <summary>
/// One file of the build, with its hash, packing and the pieces it is cut into.
/// </summary>
public sealed record ManifestFile(string Path, long Size, string Sha256, bool Deflate, long Packed, bool Executable, Piece[] Chunks);

/// <summary>One piece of a file, with its hash and packing.</summary>
public sealed record Piece(string Sha256, long Size, bool Deflate, long Packed);

/// <summary>One link from a path to its target.</summary>
public sealed record ManifestLink(string Path, string Target);
