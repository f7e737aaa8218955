using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lorvafen.Launcher.Core;

/// <summary>
/// Manifest paths are relative to the client folder and use '/'.
/// </summary>
public static class ManifestPath
{
    /// <summary>The client runs on Windows, where case does not tell two files apart.</summary>
    public static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Files the player owns once they exist, such as the client's settings; ManifestBuilder
    /// preserves them by default.
    /// </summary>
    public static readonly IReadOnlyList<string> Protected = new[] { "config.ini" };

    // Kept in step with the AssemblyName in Lorvafen.Launcher.csproj.
    private const string LauncherExe = "MU-LORVAFEN-Launcher.exe";

    /// <exception cref="InvalidDataException">The path is empty, rooted or climbs out of the client folder.</exception>
    public static string Normalize(string path)
    {
        string normalized = path.Replace('\\', '/');
        // A leading '/' leaves an empty first segment, and a drive letter roots the path on Windows.
        if (normalized.Split('/').Any(s => s.Length == 0 || s == "." || s == "..") || (normalized.Length > 1 && normalized[1] == ':'))
        {
            throw new InvalidDataException($"The path \"{path}\" is not a relative path inside the client folder.");
        }

        return normalized;
    }

    /// <summary>Normalizing first means a manifest can never name a file outside root.</summary>
    public static string ToLocal(string root, string path)
    {
        return Path.Combine(root, Normalize(path).Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>The file's path under root, with '/'; net48 has no Path.GetRelativePath.</summary>
    public static string FromLocal(string root, string file)
    {
        string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(file).Substring(prefix.Length).Replace(Path.DirectorySeparatorChar, '/');
    }

    public static bool IsProtected(string path)
    {
        return Protected.Contains(path, Comparer);
    }

    /// <summary>The launcher's state folder and its own exe, which no manifest may delete or publish.</summary>
    public static bool IsLauncherOwned(string path)
    {
        return path.StartsWith(".launcher/", StringComparison.OrdinalIgnoreCase) || Comparer.Equals(path, LauncherExe);
    }
}
