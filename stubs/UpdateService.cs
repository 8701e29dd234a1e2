// ── Stand-in for CYNOREL's update service ────────────────────────
//  The real service can't be had here. This one publishes a game folder as
//  one signed release, {platform}/latest.json with its .sig and every file
//  or piece under {platform}/files/, and serves that release on 127.0.0.1
//  only. Its key is its own: a launcher built from this repo trusts only the
//  key in Release.cs, and refuses these releases.

using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace LorraNix.Stubs;

public sealed class UpdateService : IDisposable
{
    readonly string _release;
    readonly HttpListener _listener = new();

    /// <summary>Every path served with 200, in the order asked.</summary>
    public ConcurrentQueue<string> Served { get; } = new();

    public UpdateService(string release, int port)
    {
        _release = release;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(Listen);
    }

    async Task Listen()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                continue;
            }

            // The launcher asks over several connections at once.
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        string[] parts = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
        // Only the release's own three kinds of path are served: {platform}/latest.json,
        // {platform}/latest.json.sig and {platform}/files/{name}.
        bool known = parts.Length == 2 && parts[1] is "latest.json" or "latest.json.sig"
            || parts.Length == 3 && parts[1] == "files";
        string path = Path.Combine([_release, .. parts]);
        try
        {
            if (!known || parts.Any(p => p is "" or "." or "..") || !File.Exists(path))
            {
                context.Response.StatusCode = 404;
                return;
            }

            byte[] body = File.ReadAllBytes(path);
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body);
            Served.Enqueue(string.Join('/', parts));
        }
        catch (Exception e) when (e is IOException or HttpListenerException)
        {
            // The launcher gave up on this one; it asks again if it still wants it.
        }
        finally
        {
            try { context.Response.Close(); } catch (Exception) { }
        }
    }

    public void Dispose() => _listener.Close();

    // ── Publishing ────────────────────────────────────────────────

    /// <summary>
    /// Writes the game folder as a release into the release folder, signed with the
    /// 32-byte private key, and gives the public half in base64. Files over pieceSize
    /// are cut into pieces; a file or piece is stored raw-deflated, as {sha256}.z,
    /// whenever that is smaller.
    /// </summary>
    public static string Publish(string game, string release, int build, string notes, byte[] key,
        string platform = "win", long pieceSize = 4 << 20, int minimumLauncher = 1)
    {
        string root = Path.GetFullPath(game).TrimEnd('/', '\\');
        string files = Path.Combine(release, platform, "files");
        Directory.CreateDirectory(files);

        List<string> directories = [];
        List<ManifestFile> entries = [];
        List<ManifestLink> links = [];
        EnumerationOptions everything = new() { RecurseSubdirectories = true, AttributesToSkip = 0 };
        foreach (string path in Directory.EnumerateFileSystemEntries(root, "*", everything).Order(StringComparer.Ordinal))
        {
            string name = Path.GetRelativePath(root, path).Replace('\\', '/');
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            if (info.LinkTarget is { } target)
            {
                links.Add(new(name, target));
            }
            else if (info is DirectoryInfo)
            {
                directories.Add(name);
            }
            else
            {
                byte[] bytes = File.ReadAllBytes(path);
                bool executable = !OperatingSystem.IsWindows()
                    && File.GetUnixFileMode(path).HasFlag(UnixFileMode.UserExecute);
                Piece[]? pieces = bytes.Length > pieceSize
                    ? bytes.Chunk((int)pieceSize).Select(p => Store(files, p)).ToArray()
                    : null;
                // A file that travels whole is its own single piece.
                Piece whole = pieces is null ? Store(files, bytes) : new(Hash(bytes), bytes.Length, false, pieces.Sum(p => p.Packed));
                entries.Add(new(name, bytes.Length, whole.Sha256, whole.Deflate, whole.Packed, executable, pieces!));
            }
        }

        Manifest manifest = new(build, DateTime.UtcNow.ToString("yyyy-MM-dd"), minimumLauncher,
            Path.GetFileName(root), entries.Sum(f => f.Size), entries.Sum(f => f.Packed), notes,
            [.. directories], [.. entries], [.. links]);
        JsonSerializerOptions camel = new(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(manifest, camel);
        File.WriteAllBytes(Path.Combine(release, platform, "latest.json"), json);
        File.WriteAllText(Path.Combine(release, platform, "latest.json.sig"), Sign(json, key));
        return Convert.ToBase64String(new Ed25519PrivateKeyParameters(key, 0).GeneratePublicKey().GetEncoded());
    }

    /// <summary>The base64 Ed25519 signature over these exact bytes.</summary>
    public static string Sign(byte[] bytes, byte[] key)
    {
        Ed25519Signer signer = new();
        signer.Init(true, new Ed25519PrivateKeyParameters(key, 0));
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    static Piece Store(string files, byte[] bytes)
    {
        using MemoryStream packed = new();
        using (DeflateStream deflate = new(packed, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(bytes);
        }

        bool smaller = packed.Length < bytes.Length;
        string sha = Hash(bytes);
        File.WriteAllBytes(Path.Combine(files, sha + (smaller ? ".z" : "")), smaller ? packed.ToArray() : bytes);
        return new(sha, bytes.Length, smaller, smaller ? packed.Length : bytes.Length);
    }

    // ── Running on its own ────────────────────────────────────────

    static int Main(string[] args)
    {
        Dictionary<string, string> given = [];
        string? game = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--") && i + 1 < args.Length)
            {
                given[args[i][2..]] = args[++i];
            }
            else
            {
                game = args[i];
            }
        }

        if (game is null || !Directory.Exists(game))
        {
            Console.Error.WriteLine("usage: UpdateService GAME_FOLDER [--port 43600] [--build 1] [--notes TEXT] "
                + "[--platform win] [--key BASE64_PRIVATE_KEY] [--piece-size BYTES] [--minimum-launcher 1] [--release FOLDER]");
            return 2;
        }

        byte[] key = given.TryGetValue("key", out string? k) ? Convert.FromBase64String(k) : RandomNumberGenerator.GetBytes(32);
        string release = given.GetValueOrDefault("release") ?? Directory.CreateTempSubdirectory("cynorel-release").FullName;
        string platform = given.GetValueOrDefault("platform") ?? "win";
        int port = int.Parse(given.GetValueOrDefault("port") ?? "43600");
        string publicKey = Publish(game, release, int.Parse(given.GetValueOrDefault("build") ?? "1"),
            given.GetValueOrDefault("notes") ?? "", key, platform, long.Parse(given.GetValueOrDefault("piece-size") ?? "4194304"),
            int.Parse(given.GetValueOrDefault("minimum-launcher") ?? "1"));

        using UpdateService service = new(release, port);
        Console.WriteLine($"[update service] {release} on http://127.0.0.1:{port}/ ({platform}), public key {publicKey}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
