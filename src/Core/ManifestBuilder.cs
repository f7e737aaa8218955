/*
 * Walks a built client folder, hashing each file that is not excluded into a manifest entry,
 * sorting the entries and filling in version fields from the options. The paths the previous
 * manifest carried but this build lacks become the removed list, and protected and launcher-owned
 * paths never land there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Lorvafen.Launcher.Core;

/// <summary>Values for the manifest that carry over from one run to the next.</summary>
public sealed class ManifestBuildOptions
{
    public string ClientVersion { get; set; } = "";
    public string MinLauncherVersion { get; set; } = "1.0.0";
    public LauncherEntry? Launcher { get; set; }
    /// <summary>
    /// Defaults to a copy of ManifestPath.Protected; Build normalizes each entry before matching.
    /// </summary>
    public ICollection<string> Preserve { get; set; } = new List<string>(ManifestPath.Protected);
    /// <summary>
    /// Only used to work out the removed list; null gives an empty one.
    /// </summary>
    public ClientManifest? Previous { get; set; }
}

/// <summary>
/// Builds the manifest for a folder of client files.
/// </summary>
public static class ManifestBuilder
{
    public static ClientManifest Build(string sourceFolder, ManifestBuildOptions options, Action<string>? onFile = null, CancellationToken ct = default)
    {
        if (!Directory.Exists(sourceFolder))
        {
            throw new DirectoryNotFoundException($"The client folder {sourceFolder} does not exist. Build the client first.");
        }

        // The result is discarded; the call runs before any hashing, so a version it rejects stops
        // the build before the slow part.
        ManifestJson.ParseVersion(options.MinLauncherVersion, "minLauncherVersion");
        if (string.IsNullOrWhiteSpace(options.ClientVersion))
        {
            throw new ArgumentException("The client version is empty. Give a version such as 1.3.0.", nameof(options));
        }

        // Preserve entries are normalized and compared the same way as file paths, so a
        // differently written entry still marks its file.
        HashSet<string> preserved = new HashSet<string>(options.Preserve.Select(ManifestPath.Normalize), ManifestPath.Comparer);

        List<ManifestFile> files = new List<ManifestFile>();
        foreach (string file in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            string path = ManifestPath.Normalize(ManifestPath.FromLocal(sourceFolder, file));
            // Excluded files are skipped before onFile, so progress only shows files that go into
            // the manifest.
            if (IsExcluded(path))
            {
                continue;
            }

            onFile?.Invoke(path);
            files.Add(new ManifestFile { Path = path, Size = new FileInfo(file).Length, Sha256 = FileHasher.Sha256OfFile(file, ct), Preserve = preserved.Contains(path) });
        }

        // Ordinal order makes the file list the same from run to run, whatever order the file
        // system enumerates in.
        files.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));

        return new ClientManifest
        {
            ClientVersion = options.ClientVersion,
            MinLauncherVersion = options.MinLauncherVersion,
            Launcher = options.Launcher,
            Files = files,
            Removed = RemovedPaths(options.Previous, files),
        };
    }

    /// <summary>Every path a previous manifest listed that the new build no longer has.</summary>
    /// <remarks>Paths removed earlier stay listed, so a client at an older version still removes them.</remarks>
    public static List<string> RemovedPaths(ClientManifest? previous, IEnumerable<ManifestFile> current)
    {
        if (previous == null)
        {
            return new List<string>();
        }

        HashSet<string> listed = new HashSet<string>(current.Select(f => f.Path), ManifestPath.Comparer);

        // Example: previous files a.dat and b.dat, earlier removed c.dat, and a new build with
        // only a.dat give b.dat and c.dat, deduplicated and in ordinal order.
        return previous.Files.Select(f => f.Path).Concat(previous.Removed)
            .Where(path => !listed.Contains(path) && !ManifestPath.IsProtected(path) && !ManifestPath.IsLauncherOwned(path))
            .Distinct(ManifestPath.Comparer)
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Files that never belong in a client folder, such as a <c>.part</c> left by an unfinished run.</summary>
    public static bool IsExcluded(string path)
    {
        // The suffix and name checks ignore case.
        return ManifestPath.IsLauncherOwned(path)
            || path.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".orig", StringComparison.OrdinalIgnoreCase)
            || path.Equals("MU-LORVAFEN-Launcher.exe.new", StringComparison.OrdinalIgnoreCase)
            || path.Equals("MU-LORVAFEN-Launcher.exe.old", StringComparison.OrdinalIgnoreCase);
    }
}
