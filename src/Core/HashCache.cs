/*
 * Keeps one SHA-256 per manifest path together with the file size and last write ticks it was
 * computed for, so a later lookup hits only while both still match. A lock guards the dictionary
 * for concurrent callers; Load builds the cache from a JSON file and Save writes it back through a
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Lorvafen.Launcher.Core;

/// <summary>
/// Remembers the hash of every file between runs, keyed on size and last write time.
/// </summary>
/// <remarks>
/// A file whose size or last write time changed is hashed again.
/// </remarks>
public sealed class HashCache
{
    private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(ManifestPath.Comparer);
    private readonly object _lock = new object();

    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _entries.Count;
            }
        }
    }

    public HashCache()
    {
    }

    public bool TryGet(string path, long size, DateTime lastWriteUtc, out string sha256)
    {
        lock (_lock)
        {
            // Both size and ticks must match: a file rewritten at the same 1000 bytes still has
            // new ticks, so it misses and is hashed again.
            if (_entries.TryGetValue(path, out Entry entry) && entry.Size == size && entry.LastWriteTicks == lastWriteUtc.Ticks)
            {
                sha256 = entry.Sha256;
                return true;
            }
        }

        // On a miss the out value is empty, never null.
        sha256 = "";
        return false;
    }

    public void Set(string path, long size, DateTime lastWriteUtc, string sha256)
    {
        lock (_lock)
        {
            _entries[path] = new Entry { Path = path, Size = size, LastWriteTicks = lastWriteUtc.Ticks, Sha256 = sha256 };
        }
    }

    public void Remove(string path)
    {
        lock (_lock)
        {
            _entries.Remove(path);
        }
    }

    /// <summary>A missing or damaged cache only means the launcher hashes all files again.</summary>
    public static HashCache Load(string file, Action<string>? log = null)
    {
        HashCache cache = new HashCache();
        if (!File.Exists(file))
        {
            return cache;
        }

        try
        {
            using FileStream stream = File.OpenRead(file);
            List<Entry>? entries = (List<Entry>?)Serializer().ReadObject(stream);
            foreach (Entry entry in entries ?? new List<Entry>())
            {
                // Entries without a path, or with a value ManifestJson.IsSha256 rejects, are
                // dropped one by one while the rest are kept.
                if (entry?.Path != null && ManifestJson.IsSha256(entry.Sha256))
                {
                    cache._entries[entry.Path] = entry;
                }
            }
        }
        catch (Exception ex) when (ex is SerializationException || ex is IOException || ex is UnauthorizedAccessException)
        {
            log?.Invoke($"The hash cache {file} is damaged ({ex.Message}). The launcher hashes all files again.");
            // Entries read before the failure are cleared too, so a damaged file yields an empty
            // cache rather than a partial one.
            cache._entries.Clear();
        }

        return cache;
    }

    public void Save(string file)
    {
        List<Entry> entries;
        lock (_lock)
        {
            // A copy is taken under the lock so the slow write below runs without blocking TryGet
            // and Set.
            entries = new List<Entry>(_entries.Values);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        // Writing to a .tmp first and then replacing means an interrupted write leaves the
        // previous cache file whole.
        string stage = file + ".tmp";
        using (FileStream stream = File.Create(stage))
        {
            Serializer().WriteObject(stream, entries);
        }

        FileOps.MoveReplace(stage, file);
    }

    private static DataContractJsonSerializer Serializer()
    {
        return new DataContractJsonSerializer(typeof(List<Entry>));
    }

    [DataContract]
    private sealed class Entry
    {
        [DataMember(Name = "p")] public string Path { get; set; } = "";
        [DataMember(Name = "s")] public long Size { get; set; }
        [DataMember(Name = "t")] public long LastWriteTicks { get; set; }
        [DataMember(Name = "h")] public string Sha256 { get; set; } = "";
    }
}
