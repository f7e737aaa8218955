/*
 * Test helpers: TestFolder gives each test its own temp directory with relative-path read and
 * write calls, and Publisher drives the core library the way a publish and an update run do, so
 * each test reads as a short script.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Lorvafen.Launcher.Core;

namespace Lorvafen.Launcher.Tests;

/// <summary>A temporary folder for one test, deleted afterwards.</summary>
internal sealed class TestFolder : IDisposable
{
    public TestFolder()
    {
        // A new GUID per instance keeps tests that run in parallel out of each other's folders.
        Root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    /// <summary>
    /// Tests write forward slashes like manifest paths; this maps them to the local separator.
    /// </summary>
    public string PathOf(string relative) => Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));

    public void Write(string relative, string text)
    {
        // Missing parent folders are created first, so nested paths like data/a.bin can be written
        // directly.
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relative))!);
        File.WriteAllText(PathOf(relative), text);
    }

    public string Read(string relative) => File.ReadAllText(PathOf(relative));

    public bool Exists(string relative) => File.Exists(PathOf(relative));

    /// <summary>
    /// The recursive delete removes everything the test wrote, nested folders included.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}

internal static class Publisher
{
    /// <summary>Publishes a client folder as the README's example does: manifest.json and one object per hash.</summary>
    public static ClientManifest Publish(string client, string target, ClientManifest? previous = null, bool gzip = false, string version = "1.0")
    {
        ClientManifest manifest = ManifestBuilder.Build(client, new ManifestBuildOptions { ClientVersion = version, Previous = previous });
        foreach (ManifestFile file in manifest.Files)
        {
            // Files are read back from the client folder by their manifest path.
            byte[] bytes = File.ReadAllBytes(ManifestPath.ToLocal(client, file.Path));
            if (gzip)
            {
                using MemoryStream packed = new MemoryStream();
                // The inner block must end before ToArray so the gzip footer is flushed into the
                // stream.
                using (GZipStream gz = new GZipStream(packed, CompressionLevel.Optimal))
                {
                    gz.Write(bytes);
                }

                bytes = packed.ToArray();
                // GzipSize records the stored object size, which the updater counts as download
                // bytes.
                file.GzipSize = bytes.Length;
            }

            string objectFile = ManifestPath.ToLocal(target, file.ObjectPath);
            Directory.CreateDirectory(Path.GetDirectoryName(objectFile)!);
            File.WriteAllBytes(objectFile, bytes);
        }

        // manifest.json is written last, after every object it names exists.
        File.WriteAllBytes(Path.Combine(target, "manifest.json"), ManifestJson.Serialize(manifest));
        return manifest;
    }

    /// <summary>One update run as MainWindow.RunAsync makes it: manifest, check, then apply or save.</summary>
    public static async Task<UpdatePlan> UpdateAsync(ClientUpdater updater, bool repair = false)
    {
        ClientManifest manifest = await updater.GetManifestAsync(CancellationToken.None);
        UpdatePlan plan = updater.Check(manifest, repair, null, CancellationToken.None);
        // A run with nothing to do still saves the manifest, so the offline copy matches the
        // latest publish.
        if (plan.IsUpToDate)
        {
            updater.SaveLastManifest(manifest);
        }
        else
        {
            await updater.ApplyAsync(manifest, plan, null, CancellationToken.None);
        }

        return plan;
    }
}
