using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lorvafen.Launcher.Core;

public enum UpdateStage
{
    Checking,
    Downloading,
    Removing,
    Done,
}

/// <summary>What an update has to do: the result of pass 1, the input of pass 2.</summary>
public sealed class UpdatePlan
{
    public int CheckedFiles { get; set; }
    public List<ManifestFile> ToDownload { get; } = new List<ManifestFile>();
    public List<string> ToRemove { get; } = new List<string>();
    public long DownloadBytes { get; set; }
    public bool IsUpToDate => ToDownload.Count == 0 && ToRemove.Count == 0;
}

/// <summary>
/// Compares a manifest against the client folder.
/// </summary>
public static class UpdatePlanner
{
    public static UpdatePlan Plan(ClientManifest manifest, ILocalFiles local, IProgress<int> progress, CancellationToken ct)
    {
        UpdatePlan plan = new UpdatePlan { CheckedFiles = manifest.Files.Count };
        int done = 0;
        foreach (ManifestFile file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            if (NeedsDownload(file, local, ct))
            {
                plan.ToDownload.Add(file);
            }

            progress?.Report(++done);
        }

        // The same rule RemoveClient keeps: the player's files and the launcher's own are never
        // deleted, even when a manifest lists them.
        plan.ToRemove.AddRange(manifest.Removed.Where(path =>
            !ManifestPath.IsProtected(path) && !ManifestPath.IsLauncherOwned(path) && local.SizeOf(path) != null));

        // ApplyAsync fetches one object per hash, so files with the same bytes count once.
        plan.DownloadBytes = plan.ToDownload.GroupBy(f => f.Sha256, StringComparer.Ordinal).Sum(g => g.First().DownloadSize);
        return plan;
    }

    private static bool NeedsDownload(ManifestFile file, ILocalFiles local, CancellationToken ct)
    {
        long? size = local.SizeOf(file.Path);
        if (size == null)
        {
            return true;
        }

        // Once it exists, the player's copy of a preserved file stays whatever it holds, so it is
        // not even hashed.
        if (file.Preserve || ManifestPath.IsProtected(file.Path))
        {
            return false;
        }

        // A different size already tells the file apart without reading it.
        return size != file.Size || !string.Equals(local.HashOf(file.Path, ct), file.Sha256, StringComparison.Ordinal);
    }
}
