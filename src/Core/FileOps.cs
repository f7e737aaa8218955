using System;
using System.IO;
using System.Threading;

namespace Lorvafen.Launcher.Core;

internal static class FileOps
{
    /// <summary>Up to ten tries with a growing pause between them, then the error goes to the caller.</summary>
    private const int MoveAttempts = 10;

    /// <summary>
    /// Moves the source over the destination, replacing a file already there.
    /// </summary>
    /// <remarks>
    /// Windows refuses to rename over a file that another process has open, so a running client or an antivirus
    /// that has just read the file both land on the retry below.
    /// </remarks>
    public static void MoveReplace(string source, string destination)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                MoveReplaceOnce(source, destination);
                return;
            }
            catch (IOException ex) when (attempt < MoveAttempts && ex is not FileNotFoundException && ex is not DirectoryNotFoundException && File.Exists(source))
            {
                // The pauses grow from 100 ms to 900 ms, about 4.5 s over the nine retries before
                // the tenth error is thrown.
                Thread.Sleep(100 * attempt);
            }
            catch (UnauthorizedAccessException) when (attempt < MoveAttempts && File.Exists(source))
            {
                // A file held open for a moment can also show as access denied.
                Thread.Sleep(100 * attempt);
            }
        }
    }

    private static void MoveReplaceOnce(string source, string destination)
    {
        if (File.Exists(destination))
        {
            // File.Replace refuses a read only target.
            FileAttributes attributes = File.GetAttributes(destination);
            if ((attributes & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(destination, attributes & ~FileAttributes.ReadOnly);
            }

            // File.Replace is used only when the destination exists, since it fails on a missing
            // target. File.Move covers the other case.
            File.Replace(source, destination, null);
            return;
        }

        File.Move(source, destination);
    }

    public static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
