/*
 * Reports sizes and SHA-256 hashes of files under the game folder; HashOf asks the shared
 * HashCache first, keyed on size and last write time, and hashes only on a miss.
 */
using System;
using System.IO;
using System.Threading;

namespace Lorvafen.Launcher.Core;

/// <summary>The local game folder, with the hash cache in front of the hashing.</summary>
public sealed class DiskLocalFiles : ILocalFiles
{
    private readonly string _root;
    private readonly HashCache _cache;
    private readonly bool _ignoreCache;

    public DiskLocalFiles(string root, HashCache cache, bool ignoreCache)
    {
        _root = root;
        _cache = cache;
        _ignoreCache = ignoreCache;
    }

    public long? SizeOf(string path)
    {
        FileInfo info = new FileInfo(ManifestPath.ToLocal(_root, path));
        // Null, not 0, marks a missing file.
        return info.Exists ? info.Length : (long?)null;
    }

    public string HashOf(string path, CancellationToken ct)
    {
        FileInfo info = new FileInfo(ManifestPath.ToLocal(_root, path));
        long size = info.Length;
        DateTime lastWriteUtc = info.LastWriteTimeUtc;
        // With ignoreCache the lookup is skipped but Set below still runs, so a forced rehash also
        // refreshes the cache.
        if (!_ignoreCache && _cache.TryGet(path, size, lastWriteUtc, out string cached))
        {
            return cached;
        }

        string hash = FileHasher.Sha256OfFile(info.FullName, ct);
        _cache.Set(path, size, lastWriteUtc, hash);
        return hash;
    }
}
