/*
 * Brings a client folder in line with a manifest in two passes. Check hashes the folder through a
 * lazily loaded hash cache and gets a plan from UpdatePlanner. ApplyAsync takes that plan, fetches
 * the listed files with up to four workers, copies files that share a hash, deletes the removals,
 * and then saves the cache and the manifest it installed. Each download lands in a .part file and
 * is checked for size and SHA-256 before it replaces the destination, with retries on transient
 * faults. The manifest saved under .launcher is the only list RemoveClient deletes from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvafen.Launcher.Core
{
    /// <summary>
    /// Brings the client folder in line with a manifest.
    /// </summary>
    public sealed class ClientUpdater
    {
        /// <summary>
        /// Counts every attempt, not retries: 3 means a first try plus at most two retries.
        /// </summary>
        public const int MaxAttempts = 3;
        public const string PartSuffix = ".part";

        // Temporary file for an unpacked gzip object.
        public const string UnpackedSuffix = ".unpacked.part";

        /// <summary>
        /// ApplyAsync starts fewer workers when there are fewer files: 2 files give 2 workers, and
        /// 0 files give 1 worker that finds the queue empty.
        /// </summary>
        private const int ParallelDownloads = 4;

        private readonly IContentSource _source;
        private readonly Action<string> _log;
        /// <summary>
        /// Filled on the first read of Cache, and kept afterwards, so Check and ApplyAsync on one
        /// updater work with the same entries.
        /// </summary>
        private HashCache _cache;

        public ClientUpdater(string root, IContentSource source, Action<string> log)
        {
            // Stored as a full path; RemoveClient's folder walk stops once a parent path is no
            // longer longer than Root.
            Root = Path.GetFullPath(root);
            _source = source;
            _log = log;
        }

        public string Root { get; }
        public string StateFolder { get { return Path.Combine(Root, ".launcher"); } }
        public string CacheFile { get { return Path.Combine(StateFolder, "hash-cache.json"); } }
        public string LastManifestFile { get { return Path.Combine(StateFolder, "manifest.json"); } }

        private HashCache Cache { get { return _cache ?? (_cache = HashCache.Load(CacheFile, _log)); } }

        public async Task<ClientManifest> GetManifestAsync(CancellationToken ct)
        {
            // Parse errors from ManifestJson are not caught here and reach the caller.
            var bytes = await _source.GetManifestAsync(ct).ConfigureAwait(false);
            var manifest = ManifestJson.Parse(bytes);
            _log("Manifest " + _source.Description + ": client " + manifest.ClientVersion
                 + ", " + manifest.Files.Count + " files.");
            return manifest;
        }

        /// <summary>The last manifest this launcher installed, or null.</summary>
        public ClientManifest LoadLastManifest()
        {
            if (!File.Exists(LastManifestFile)) return null;
            // Only InvalidDataException and IOException turn into null; any other exception
            // propagates.
            try
            {
                return ManifestJson.Parse(File.ReadAllBytes(LastManifestFile));
            }
            catch (Exception e) when (e is InvalidDataException || e is IOException)
            {
                _log("The saved manifest " + LastManifestFile + " is damaged (" + e.Message + "). The launcher ignores it.");
                return null;
            }
        }

        /// <summary>Pass 1: compare the manifest against the folder.</summary>
        public UpdatePlan Check(ClientManifest manifest, bool repair, IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            // Captured for the callback; the report where done equals total is forced, so the
            // final count gets past the throttle.
            var total = manifest.Files.Count;
            var report = Throttle(progress);
            var local = new DiskLocalFiles(Root, Cache, repair);
            var plan = UpdatePlanner.Plan(manifest, local,
                new InlineProgress<int>(done =>
                {
                    report(new UpdateProgress
                    {
                        Stage = UpdateStage.Checking,
                        FilesDone = done,
                        FilesTotal = total
                    }, done == total);
                }),
                ct);
            // Hash the folder once, not on every press.
            SaveCache();
            _log("Check: " + plan.CheckedFiles + " files, " + plan.ToDownload.Count + " to download ("
                 + plan.DownloadBytes + " bytes), " + plan.ToRemove.Count + " to remove.");
            return plan;
        }

        /// <summary>Pass 2: fetch and verify, four files at a time.</summary>
        public async Task ApplyAsync(ClientManifest manifest, UpdatePlan plan, IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            // Each call builds its own throttle, so Check's last report does not delay the first
            // download report.
            var report = Throttle(progress);
            var filesTotal = plan.ToDownload.Count;
            var bytesTotal = plan.DownloadBytes;
            // Workers update these counters with Interlocked; ReportDownload reads them without a
            // lock, so its two counts may come from slightly different moments.
            var filesDone = 0;
            var bytesDone = 0L;

            void ReportDownload(bool force)
            {
                report(new UpdateProgress
                {
                    Stage = UpdateStage.Downloading,
                    FilesDone = Volatile.Read(ref filesDone),
                    FilesTotal = filesTotal,
                    BytesDone = Interlocked.Read(ref bytesDone),
                    BytesTotal = bytesTotal
                }, force);
            }

            // One group per SHA-256, so each distinct object is fetched once. Groups are ordered
            // by the first file's download size, largest first: with sizes 900, 50 and 10, the 900
            // group starts first instead of running alone at the end.
            var groups = plan.ToDownload.GroupBy(f => f.Sha256, StringComparer.Ordinal)
                .Select(g => g.ToList())
                .OrderByDescending(g => g[0].DownloadSize)
                .ToList();
            // Shared by all workers; every Count check and Dequeue happens under lock(queue).
            var queue = new Queue<List<ManifestFile>>(groups);

            // First failure stops the others.
            using (var failFast = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Takes groups until the queue is empty. For each group it downloads the first
                // needed file, copies that file to the rest, and records every file in the cache
                // and the counters.
                async Task Worker()
                {
                    while (true)
                    {
                        List<ManifestFile> group;
                        lock (queue)
                        {
                            if (queue.Count == 0) break;
                            group = queue.Dequeue();
                        }

                        // A preserved file that is already there is counted, not fetched.
                        var needed = new List<ManifestFile>();
                        foreach (var f in group)
                        {
                            // A preserved or protected file that exists is kept as it is, whatever
                            // its hash; one that is missing is downloaded like any other.
                            if (f.Preserve || ManifestPath.IsProtected(f.Path))
                            {
                                if (File.Exists(ManifestPath.ToLocal(Root, f.Path)))
                                {
                                    Interlocked.Increment(ref filesDone);
                                    continue;
                                }
                            }
                            needed.Add(f);
                        }
                        // Every file in the group was already counted as present.
                        if (needed.Count == 0) continue;

                        // The download target of the first needed file also serves as the copy
                        // source for the others in the group.
                        var first = ManifestPath.ToLocal(Root, needed[0].Path);
                        await DownloadVerifiedAsync(needed[0], first,
                            n => { Interlocked.Add(ref bytesDone, n); ReportDownload(false); },
                            failFast.Token).ConfigureAwait(false);

                        // The other files with the same hash are copied from the first download.
                        for (var i = 0; i < needed.Count; i++)
                        {
                            var f = needed[i];
                            var local = ManifestPath.ToLocal(Root, f.Path);
                            // The first file is already in place from the download.
                            if (!ReferenceEquals(f, needed[0]))
                            {
                                // Same bytes; verified, but copying is cheaper than re-fetching.
                                Directory.CreateDirectory(Path.GetDirectoryName(local));
                                // Copying to .part and then moving means the destination never
                                // holds a half-written copy.
                                File.Copy(first, local + PartSuffix, true);
                                FileOps.MoveReplace(local + PartSuffix, local);
                            }
                            var info = new FileInfo(local);
                            // Size and write time are read back from disk after the move and
                            // stored with the manifest's hash.
                            Cache.Set(f.Path, info.Length, info.LastWriteTimeUtc, f.Sha256);
                            Interlocked.Increment(ref filesDone);
                        }
                        ReportDownload(false);
                    }
                }

                // Math.Min(4, Math.Max(filesTotal, 1)): 10 files give 4 workers, and 2 give 2.
                var workers = Enumerable.Range(0, Math.Min(ParallelDownloads, Math.Max(filesTotal, 1)))
                    .Select(_ => Task.Run(async () =>
                    {
                        // A fault in one worker cancels failFast, whose token every download uses,
                        // so the other workers stop; the rethrow keeps this task faulted.
                        try { await Worker().ConfigureAwait(false); }
                        catch { failFast.Cancel(); throw; }
                    })).ToArray();
                try
                {
                    await Task.WhenAll(workers).ConfigureAwait(false);
                }
                catch
                {
                    // Keep the hashes of the files that did finish, and report the
                    // first real fault rather than a cancellation it caused.
                    SaveCache();
                    // Workers stopped by failFast fault with OperationCanceledException, so the
                    // first other exception, in worker order, is the real cause. If the caller
                    // cancelled ct, the cancellation is rethrown instead. ExceptionDispatchInfo
                    // keeps the cause's original stack trace.
                    var cause = workers.Where(w => w.IsFaulted).Select(w => w.Exception.InnerException)
                        .FirstOrDefault(e => !(e is OperationCanceledException));
                    if (cause != null && !ct.IsCancellationRequested)
                        ExceptionDispatchInfo.Capture(cause).Throw();
                    // On failure the saved manifest is not replaced, so it still lists the
                    // previous install.
                    throw;
                }

                // Bypass the throttle so the final count is shown.
                ReportDownload(true);

                // Removals start only after every download has succeeded.
                report(new UpdateProgress { Stage = UpdateStage.Removing,
                    FilesDone = filesTotal, FilesTotal = filesTotal, BytesDone = bytesTotal, BytesTotal = bytesTotal }, true);
                // Each removed path also leaves the cache, so a later file at that path is hashed
                // again.
                foreach (var path in plan.ToRemove)
                {
                    FileOps.DeleteIfExists(ManifestPath.ToLocal(Root, path));
                    Cache.Remove(path);
                    _log("Removed " + path + ".");
                }

                // The cache is saved before the manifest, and the saved manifest becomes the list
                // that RemoveClient uses.
                SaveCache();
                SaveLastManifest(manifest);
                report(new UpdateProgress { Stage = UpdateStage.Done,
                    FilesDone = filesTotal, FilesTotal = filesTotal, BytesDone = bytesTotal, BytesTotal = bytesTotal }, true);
                _log("Update done: " + filesTotal + " files, " + bytesTotal + " bytes, " + plan.ToRemove.Count + " removed.");
            }
        }

        public Task DownloadVerifiedAsync(ManifestFile file, string destination, Action<long> onBytes, CancellationToken ct)
        {
            // A manifest file may be gzip, and its download size can differ from its final size.
            return DownloadVerifiedAsync(file.ObjectPath, file.DownloadSize, file.IsGzip, file.Sha256, file.Size, destination, onBytes, ct);
        }

        /// <summary>One verified object: .part, SHA-256 and size, then rename. Again up to three times.</summary>
        public Task DownloadVerifiedAsync(LauncherEntry launcher, string destination, Action<long> onBytes, CancellationToken ct)
        {
            // A launcher entry is always a plain object whose size equals its file size; for the
            // hash "ab12…" the object path is "objects/ab/ab12…".
            return DownloadVerifiedAsync(ObjectLayout.RelativePath(launcher.Sha256), launcher.Size, false, launcher.Sha256, launcher.Size, destination, onBytes, ct);
        }

        private async Task DownloadVerifiedAsync(string objectPath, long objectSize, bool gzip, string sha256, long size,
                                                 string destination, Action<long> onBytes, CancellationToken ct)
        {
            // Holds the last transient fault, for the final message.
            Exception last = null;
            for (var attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                // The same .part name is used on every attempt, so the cleanup below clears what a
                // failed attempt left behind.
                var part = destination + PartSuffix;
                // Bytes of a failed attempt are taken back from the total.
                var counted = 0L;
                try
                {
                    // Both temporary files from an earlier attempt or run are cleared before
                    // writing starts.
                    FileOps.DeleteIfExists(part);
                    FileOps.DeleteIfExists(destination + UnpackedSuffix);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));

                    // Adds to this attempt's count and to the caller's total, so a retry can
                    // subtract exactly what this attempt added.
                    void CountBytes(long n)
                    {
                        counted += n;
                        onBytes(n);
                    }

                    // A plain object carries the file's own hash; a gzip object is
                    // checked once unpacked.
                    await _source.DownloadAsync(objectPath, objectSize, part, CountBytes, ct).ConfigureAwait(false);
                    // The size check is skipped when the manifest gives no positive size. A
                    // ChecksumException is not retried, because IsTransient excludes it.
                    if (objectSize > 0 && new FileInfo(part).Length != objectSize)
                    {
                        throw new ChecksumException(objectPath + " is " + new FileInfo(part).Length
                            + " bytes. The manifest gives " + objectSize + ".");
                    }

                    if (!gzip)
                    {
                        // For a plain object, the object's bytes are the file's bytes, so its hash
                        // must equal the file hash.
                        var objectHash = FileHasher.Sha256OfFile(part, ct);
                        if (!string.Equals(objectHash, sha256, StringComparison.Ordinal))
                        {
                            throw new ChecksumException("The object for " + destination + " has SHA-256 "
                                + objectHash + ". The manifest gives " + sha256 + ".");
                        }
                    }

                    // Unpacking goes to a second temporary file, which then replaces the destination.
                    if (gzip)
                    {
                        var unpacked = destination + UnpackedSuffix;
                        // Unpack returns null on success or a message. The .gz part is deleted
                        // before the throw, so a failed object leaves no .part file.
                        var failure = Unpack(part, unpacked, sha256, size, ct);
                        FileOps.DeleteIfExists(part);
                        if (failure != null) throw new ChecksumException(failure);
                        // The unpacked file replaces the destination only after its size and hash
                        // have matched.
                        FileOps.MoveReplace(unpacked, destination);
                    }
                    else
                    {
                        FileOps.MoveReplace(part, destination);
                    }
                    // Success ends the retry loop.
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { FileOps.DeleteIfExists(part); throw; }
                catch (Exception e) when (attempt < MaxAttempts && IsTransient(e))
                {
                    // This branch is reached only on attempts 1 and 2. On the last attempt a
                    // transient fault goes to the general catch and propagates unchanged. An
                    // OperationCanceledException lands here only when ct itself was not cancelled,
                    // for example an HTTP timeout.
                    last = e;
                    // Names the object, not the destination.
                    _log("Download " + attempt + "/" + MaxAttempts + " for " + objectPath + " failed (" + e.Message + "); retrying.");
                    FileOps.DeleteIfExists(part);
                    // Takes back this attempt's bytes, so the byte total does not count one object
                    // twice.
                    onBytes(-counted);
                    // Waits 500 ms after the first failure and 1000 ms after the second; the wait
                    // also stops on cancellation.
                    await Task.Delay(500 * attempt, ct).ConfigureAwait(false);
                }
                catch
                {
                    FileOps.DeleteIfExists(part);
                    throw;
                }
            }
            throw new InvalidOperationException("Download of " + destination + " failed " + MaxAttempts + " times. Last error: " + (last ?? new Exception()).Message);
        }

        /// <summary>Unpacks to a temporary file and verifies its size and SHA-256 there.</summary>
        private static string Unpack(string gzipFile, string output, string sha256, long size, CancellationToken ct)
        {
            // Mismatches and bad gzip data come back as messages rather than exceptions, so the
            // caller can delete the .gz part first.
            try
            {
                using (var hasher = SHA256.Create())
                {
                    using (var gz = new GZipStream(File.OpenRead(gzipFile), CompressionMode.Decompress))
                    using (var dst = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None, 64 << 10))
                    {
                        var buffer = new byte[64 << 10];
                        int read;
                        while ((read = gz.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Cancellation is checked once per block of up to 64 KiB.
                            ct.ThrowIfCancellationRequested();
                            dst.Write(buffer, 0, read);
                            // Writing and hashing use the same buffer in one pass, so the file is
                            // not read a second time.
                            hasher.TransformBlock(buffer, 0, read, null, 0);
                        }
                        // A zero-length final block completes the hash of everything written.
                        hasher.TransformFinalBlock(buffer, 0, 0);
                        if (dst.Length != size)
                        {
                            return "The object for " + output + " unpacks to " + dst.Length + " bytes. The manifest gives " + size + ".";
                        }
                    }
                    // Lowercase hex without dashes: the bytes 0xAB 0x01 give "ab01". The
                    // comparison with == is ordinal, so the manifest hash must also be lowercase
                    // hex.
                    var unpacked = BitConverter.ToString(hasher.Hash).Replace("-", "").ToLowerInvariant();
                    return unpacked == sha256 ? null : "The object for " + output + " unpacks to SHA-256 " + unpacked + ". The manifest gives " + sha256 + ".";
                }
            }
            catch (InvalidDataException e)
            {
                return "The object for " + output + " is not valid gzip: " + e.Message;
            }
        }

        /// <summary>
        /// Deletes every file the client installed, and nothing else.
        /// Returns the number of files removed.
        /// </summary>
        public static int RemoveClient(string root, Action<string> log)
        {
            // The source refuses every request, so removal works only from the files on disk.
            var updater = new ClientUpdater(root, new NoContentSource(), log);
            return updater.RemoveClient();
        }

        // RemoveClient downloads nothing, so this source refuses every request.
        private sealed class NoContentSource : IContentSource
        {
            public string Description { get { return "none"; } }
            public Task<byte[]> GetManifestAsync(CancellationToken ct) { throw new InvalidOperationException("RemoveClient must not download a manifest."); }
            public Task DownloadAsync(string objectPath, long size, string partFile, Action<long> onBytes, CancellationToken ct) { throw new InvalidOperationException("RemoveClient must not download an object."); }
        }

        private int RemoveClient()
        {
            // Without a saved manifest, nothing is known to be installed, so nothing is deleted.
            var manifest = LoadLastManifest();
            if (manifest == null)
            {
                _log("Remove client: no saved manifest, so the launcher removes nothing.");
                return 0;
            }
            var removed = 0;
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Paths in Removed are included as well, so files from an earlier version the manifest
            // lists there are deleted too.
            foreach (var path in manifest.Files.Select(f => f.Path).Concat(manifest.Removed))
            {
                // Protected and launcher-owned paths are kept even though the manifest lists them.
                if (ManifestPath.IsProtected(path) || ManifestPath.IsLauncherOwned(path)) continue;
                var local = ManifestPath.ToLocal(Root, path);
                // .part and .unpacked.part too: both hold this file's bytes.
                foreach (var leftover in new[] { local, local + PartSuffix, local + UnpackedSuffix })
                {
                    // Each existing variant adds one, so a single path can add up to three to the
                    // count.
                    if (File.Exists(leftover))
                    {
                        File.Delete(leftover);
                        removed++;
                    }
                }
                // Collects every parent below Root: for Root C:\Game and the file
                // C:\Game\data\maps\a.bin, it adds C:\Game\data\maps and C:\Game\data, but not
                // C:\Game.
                var dir = Path.GetDirectoryName(local);
                while (dir != null && dir.Length > Root.Length)
                {
                    dirs.Add(dir);
                    dir = Path.GetDirectoryName(dir);
                }
            }
            // Deepest first; only folders that are left empty.
            foreach (var dir in dirs.OrderByDescending(d => d.Length))
            {
                // Sorting by length removes a child before its parent is tested. A folder that
                // still holds anything, such as user files, stays.
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            }
            // Removes the cache and the saved manifest with everything else in the folder.
            if (Directory.Exists(StateFolder)) Directory.Delete(StateFolder, true);
            _log("Remove client: " + removed + " files removed.");
            return removed;
        }

        public void SaveLastManifest(ClientManifest manifest)
        {
            Directory.CreateDirectory(StateFolder);
            // Writing to .tmp and then moving means LastManifestFile holds either the old manifest
            // or the whole new one.
            var temp = LastManifestFile + ".tmp";
            File.WriteAllBytes(temp, ManifestJson.Serialize(manifest));
            FileOps.MoveReplace(temp, LastManifestFile);
        }

        /// <summary>
        /// A failed save is only logged, because the cache can be rebuilt by hashing. Exceptions
        /// other than IO and access errors still propagate.
        /// </summary>
        private void SaveCache()
        {
            try
            {
                Cache.Save(CacheFile);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _log("The launcher cannot save the hash cache " + CacheFile + ": " + e.Message);
            }
        }

        private static bool IsTransient(Exception e)
        {
            // FileNotFoundException is excluded, so an object missing from a folder source fails
            // at once instead of being tried three times.
            return e is HttpRequestException || e is TimeoutException || e is OperationCanceledException
                || (e is IOException && !(e is FileNotFoundException) && !(e is ChecksumException));
        }

        /// <summary>At most ten reports a second; a forced report always goes out.</summary>
        private static Action<UpdateProgress, bool> Throttle(IProgress<UpdateProgress> progress)
        {
            var clock = Stopwatch.StartNew();
            // Starting at -1000 lets the first report through at once.
            long last = -1000;
            // Four workers share the download stage, and the gate keeps their
            // timestamps ordered.
            var gate = new object();
            return (value, force) =>
            {
                if (progress == null) return;
                lock (gate)
                {
                    // With reports at 0, 50 and 120 ms, the ones at 0 and 120 go out. A forced
                    // report also restarts the 100 ms window. Report runs outside the lock.
                    if (!force && clock.ElapsedMilliseconds - last < 100) return;
                    last = clock.ElapsedMilliseconds;
                }
                progress.Report(value);
            };
        }

        /// <summary>
        /// The planner's progress calls run synchronously on the thread that calls Check.
        /// </summary>
        private sealed class InlineProgress<T> : IProgress<T>
        {
            private readonly Action<T> _action;
            public InlineProgress(Action<T> action) { _action = action; }
            // Runs the action inline, without posting to a SynchronizationContext.
            public void Report(T value) { _action(value); }
        }
    }
}
