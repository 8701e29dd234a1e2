using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LorraNix;

// what's already on disk, indexed by hash. an installer that throws this away is an installer
// that redownloads ten gigabytes because of a three megabyte update.
internal sealed class OldBuild
{
    public string Root { get; }
    public Dictionary<string, (string File, long Offset)> Chunks { get; } = new();
    private readonly Dictionary<string, ManifestFile> _files = new(StringComparer.Ordinal);

    public OldBuild(Manifest? manifest, string root)
    {
        Root = root;
        foreach (var f in manifest?.Files ?? [])
        {
            // Manifest paths use '/' separators, so each segment is combined separately to get the
            // platform's separator.
            var path = Path.Combine(new[] { root }.Concat(f.Path.Split('/')).ToArray());
            var info = new FileInfo(path);
            // Only size is checked here; a file whose size matches is trusted as described by the
            // old manifest without rehashing.
            if (!info.Exists || info.Length != f.Size) continue;
            _files[f.Path] = f;
            long at = 0;
            foreach (var c in f.Chunks ?? [])
            {
                // TryAdd keeps the first location of a duplicate chunk hash. Offsets are
                // cumulative, e.g. chunk sizes 4, 4, 2 give offsets 0, 4, 8.
                Chunks.TryAdd(c.Sha256, (f.Path, at));
                at += c.Size;
            }
        }
    }

    public bool Has(ManifestFile file) => _files.TryGetValue(file.Path, out var e) && e.Sha256 == file.Sha256;
}
