using System;
using System.IO;

namespace Lorvafen.Launcher.Core;

public enum SelfUpdateAction
{
    None,
    UpdateAvailable,
    UpdateRequired,
    Blocked,
}

/// <summary>
/// The launcher's own update: whether to take it, and the swap of the running exe.
/// </summary>
public static class SelfUpdate
{
    public static SelfUpdateAction Decide(Version current, ClientManifest manifest, bool justUpdated)
    {
        // The assembly's version has four parts; only three are compared, so 1.0.0.0 is 1.0.0.
        Version running = new Version(current.Major, current.Minor, Math.Max(current.Build, 0));
        Version minimum = ManifestJson.ParseVersion(manifest.MinLauncherVersion, "minLauncherVersion");
        Version? offered = manifest.Launcher == null ? null : ManifestJson.ParseVersion(manifest.Launcher.Version, "launcher.version");

        // A launcher that was just updated does not update again, so a mislabelled entry cannot
        // restart it forever.
        if (running < minimum)
        {
            return offered != null && offered >= minimum && !justUpdated ? SelfUpdateAction.UpdateRequired : SelfUpdateAction.Blocked;
        }

        return offered != null && offered > running && !justUpdated ? SelfUpdateAction.UpdateAvailable : SelfUpdateAction.None;
    }

    /// <summary>Windows lets a running exe be renamed but not overwritten, so it steps aside to .old first.</summary>
    public static void Swap(string current, string next)
    {
        string old = current + ".old";
        FileOps.DeleteIfExists(old);
        File.Move(current, old);
        File.Move(next, current);
    }

    public static void TryRemoveOld(string exePath)
    {
        try
        {
            FileOps.DeleteIfExists(exePath + ".old");
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // The old process may still hold its exe; the next start removes it.
        }
    }
}
