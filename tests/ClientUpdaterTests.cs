/*
 * Exercises ClientUpdater end to end on disk: each test writes a client folder, publishes it with
 * Publisher.Publish into a second folder, then runs Publisher.UpdateAsync into a third install
 * folder and inspects what landed there. The three folders and the log list belong to one test
 * instance and are deleted in Dispose. Updater ties the install root, a content source reading the
 * published manifest and _log.Add together, so tests can look for logged warnings. CountingSource
 * wraps the real source to count object fetches and to inject timeouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorvafen.Launcher.Core;
using Xunit;

namespace Lorvafen.Launcher.Tests;

public sealed class ClientUpdaterTests : IDisposable
{
    /// <summary>
    /// _client is the tree that gets published, _published holds manifest.json and its objects, and
    /// _install is the player's folder being updated.
    /// </summary>
    private readonly TestFolder _client = new TestFolder();
    private readonly TestFolder _published = new TestFolder();
    private readonly TestFolder _install = new TestFolder();
    /// <summary>
    /// Collects every line the updater and HashCache log, so tests can assert on warnings about
    /// damaged files.
    /// </summary>
    private readonly List<string> _log = new List<string>();

    public void Dispose()
    {
        _client.Dispose();
        _published.Dispose();
        _install.Dispose();
    }

    private string ManifestFile => _published.PathOf("manifest.json");

    /// <summary>
    /// Each call builds a fresh updater over the same install folder, so anything that must survive
    /// between calls, like the last manifest, has to come from disk.
    /// </summary>
    private ClientUpdater Updater(IContentSource? source = null) =>
        new ClientUpdater(_install.Root, source ?? new FolderContentSource(ManifestFile), _log.Add);

    [Fact]
    public async Task UpdatesAnEmptyFolderThenAChangedPublish()
    {
        _client.Write("Main.exe", "game 1");
        // a.bin and b.bin hold identical bytes, so five files need only four distinct objects.
        _client.Write("data/a.bin", "same bytes");
        _client.Write("data/b.bin", "same bytes");
        _client.Write("old.txt", "dropped in 2");
        _client.Write("config.ini", "defaults");
        ClientManifest first = Publisher.Publish(_client.Root, _published.Root);

        CountingSource source = new CountingSource(new FolderContentSource(ManifestFile));
        UpdatePlan plan = await Publisher.UpdateAsync(Updater(source));

        // Five files are planned, but DownloadBytes counts each object once: 6 + 10 + 12 + 8 = 36
        // bytes, and the source is asked four times.
        Assert.Equal(5, plan.ToDownload.Count);
        Assert.Equal("game 1".Length + "same bytes".Length + "dropped in 2".Length + "defaults".Length, plan.DownloadBytes);
        Assert.Equal(4, source.Fetched.Count);
        // b.bin was never fetched on its own, yet it still ends up with the shared bytes.
        Assert.Equal("same bytes", _install.Read("data/b.bin"));

        // The player edits config.ini; the second run must keep this text even though the
        // published default changes too.
        _install.Write("config.ini", "the player's own settings");
        File.Delete(_client.PathOf("old.txt"));
        _client.Write("Main.exe", "game 2");
        _client.Write("new.txt", "new in 2");
        _client.Write("config.ini", "defaults 2");
        // Passing the first manifest as previous lets the build list old.txt under Removed, which
        // is how the updater learns to delete it.
        Publisher.Publish(_client.Root, _published.Root, first, version: "2.0");

        plan = await Publisher.UpdateAsync(Updater());

        // Only the changed and the new file download; config.ini is left out despite its new
        // default.
        Assert.Equal(new[] { "Main.exe", "new.txt" }, plan.ToDownload.Select(f => f.Path).OrderBy(p => p, StringComparer.Ordinal));
        Assert.Equal(new[] { "old.txt" }, plan.ToRemove);
        Assert.Equal("game 2", _install.Read("Main.exe"));
        Assert.Equal("new in 2", _install.Read("new.txt"));
        Assert.False(_install.Exists("old.txt"));
        Assert.Equal("the player's own settings", _install.Read("config.ini"));
        // A new updater reads the saved manifest from disk and sees the new version.
        Assert.Equal("2.0", Updater().LoadLastManifest()!.ClientVersion);
        // A third run straight after finds nothing to do.
        Assert.True((await Publisher.UpdateAsync(Updater())).IsUpToDate);
    }

    [Fact]
    public async Task RetriesADownloadThatTimedOut()
    {
        _client.Write("Main.exe", "game 1");
        Publisher.Publish(_client.Root, _published.Root);
        // With TimeOuts = 1 the first request fails like an HttpClient timeout; the updater
        // retries, so two fetches are recorded and the file still arrives.
        CountingSource source = new CountingSource(new FolderContentSource(ManifestFile)) { TimeOuts = 1 };

        await Publisher.UpdateAsync(Updater(source));

        Assert.Equal(2, source.Fetched.Count);
        Assert.Equal("game 1", _install.Read("Main.exe"));
    }

    [Fact]
    public async Task RepairFindsChangedBytesThatThePlainCheckTakesFromTheCache()
    {
        _client.Write("Main.exe", "game 1");
        Publisher.Publish(_client.Root, _published.Root);
        await Publisher.UpdateAsync(Updater());

        // Same size and write time: only hashing can tell.
        string exe = _install.PathOf("Main.exe");
        DateTime written = File.GetLastWriteTimeUtc(exe);
        File.WriteAllText(exe, "GAME 1");
        File.SetLastWriteTimeUtc(exe, written);

        // The plain check trusts the cached hash because size and write time match and reports up
        // to date; only repair: true rehashes and catches the change.
        Assert.True((await Publisher.UpdateAsync(Updater())).IsUpToDate);
        UpdatePlan repair = await Publisher.UpdateAsync(Updater(), repair: true);

        Assert.Equal("Main.exe", Assert.Single(repair.ToDownload).Path);
        Assert.Equal("game 1", _install.Read("Main.exe"));
    }

    [Fact]
    public async Task UnpacksAndVerifiesAGzipObject()
    {
        // 10000 repeated characters compress well, so the stored object is far smaller than the
        // file.
        _client.Write("data/big.txt", new string('x', 10000));
        ClientManifest manifest = Publisher.Publish(_client.Root, _published.Root, gzip: true);

        UpdatePlan plan = await Publisher.UpdateAsync(Updater());

        // DownloadBytes counts the compressed size that travels, not the unpacked 10000.
        Assert.Equal(manifest.Files[0].GzipSize, plan.DownloadBytes);
        Assert.Equal(new string('x', 10000), _install.Read("data/big.txt"));
        // The temporary unpacked file must be gone once the real file is in place.
        Assert.False(_install.Exists("data/big.txt" + ClientUpdater.UnpackedSuffix));
    }

    [Fact]
    public async Task DamagedObjectEndsInChecksumExceptionWithNothingUnderTheRealName()
    {
        _client.Write("Main.exe", "game 1");
        ClientManifest manifest = Publisher.Publish(_client.Root, _published.Root);
        // Same-length but different bytes leave the manifest hash wrong for the object, so
        // verification fails after download.
        File.WriteAllText(_published.PathOf(manifest.Files[0].ObjectPath), "GAME 1");

        await Assert.ThrowsAsync<ChecksumException>(() => Publisher.UpdateAsync(Updater()));

        // Neither the real file nor the partial download remains, and no last manifest is saved
        // because the update never finished.
        Assert.False(_install.Exists("Main.exe"));
        Assert.False(_install.Exists("Main.exe" + ClientUpdater.PartSuffix));
        Assert.Null(Updater().LoadLastManifest());
    }

    [Fact]
    public async Task OfflineReadsTheLastManifestAndADamagedOneAsNull()
    {
        _client.Write("Main.exe", "game 1");
        Publisher.Publish(_client.Root, _published.Root);
        await Publisher.UpdateAsync(Updater());

        ClientManifest saved = Updater().LoadLastManifest()!;
        Assert.Equal("Main.exe", saved.Files.Single().Path);
        // Checking against the saved manifest needs no content source, which is what an offline
        // start relies on.
        Assert.True(Updater().Check(saved, false, null, CancellationToken.None).IsUpToDate);

        // Truncated JSON makes the saved manifest unreadable; LoadLastManifest returns null and
        // logs a line instead of throwing.
        File.WriteAllText(Updater().LastManifestFile, "{\"files\":");
        Assert.Null(Updater().LoadLastManifest());
        Assert.Contains(_log, line => line.Contains("is damaged"));
    }

    [Fact]
    public async Task RemoveClientRemovesOnlyWhatTheSavedManifestLists()
    {
        _client.Write("Main.exe", "game 1");
        _client.Write("data/a.bin", "a");
        _client.Write("maps/m.bin", "m");
        _client.Write("config.ini", "defaults");
        Publisher.Publish(_client.Root, _published.Root);
        await Publisher.UpdateAsync(Updater());
        // Files added after the update are not in the saved manifest, so removal must leave them.
        _install.Write("maps/mine.txt", "the player's");
        _install.Write("MU-LORVAFEN-Launcher.exe", "launcher");

        // Main.exe, data/a.bin and maps/m.bin make 3; config.ini is listed but kept, and the
        // launcher's files are never counted.
        int removed = ClientUpdater.RemoveClient(_install.Root, _log.Add);

        Assert.Equal(3, removed);
        Assert.False(_install.Exists("Main.exe"));
        // Emptied folders go too, including .launcher, while maps stays because mine.txt is still
        // in it.
        Assert.False(Directory.Exists(_install.PathOf("data")));
        Assert.False(Directory.Exists(_install.PathOf(".launcher")));
        Assert.True(_install.Exists("maps/mine.txt"));
        Assert.True(_install.Exists("config.ini"));
        Assert.True(_install.Exists("MU-LORVAFEN-Launcher.exe"));
    }

    [Fact]
    public void HashCacheSurvivesADamagedFile()
    {
        // A cut-off cache file gives an empty cache and a log line about rehashing, rather than an
        // exception.
        _install.Write("hash-cache.json", "[{\"p\":\"Main.exe\",");

        HashCache cache = HashCache.Load(_install.PathOf("hash-cache.json"), _log.Add);

        Assert.Equal(0, cache.Count);
        Assert.Contains(_log, line => line.Contains("hashes all files again"));
    }

    /// <summary>
    /// Records each object the updater asks for, to see that shared bytes are fetched once; the first
    /// TimeOuts requests end as HttpClient ends one that its own timer cancels.
    /// </summary>
    private sealed class CountingSource : IContentSource
    {
        private readonly IContentSource _inner;

        public CountingSource(IContentSource inner) => _inner = inner;

        public List<string> Fetched { get; } = new List<string>();

        public int TimeOuts { get; set; }

        public string Description => _inner.Description;

        public Task<byte[]> GetManifestAsync(CancellationToken ct) => _inner.GetManifestAsync(ct);

        public Task DownloadAsync(string objectPath, long size, string partFile, Action<long> onBytes, CancellationToken ct)
        {
            // The lock keeps the list and its count consistent if several objects download at
            // once.
            lock (Fetched)
            {
                // The object is recorded even when the request then times out, so a retry shows up
                // as a second entry.
                Fetched.Add(objectPath);
                if (Fetched.Count <= TimeOuts)
                {
                    throw new TaskCanceledException("The request timed out.");
                }
            }

            return _inner.DownloadAsync(objectPath, size, partFile, onBytes, ct);
        }
    }
}
