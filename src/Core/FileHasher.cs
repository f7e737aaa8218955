using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace Lorvafen.Launcher.Core;

/// <summary>
/// SHA-256 hashes of files and bytes, as lowercase hex.
/// </summary>
public static class FileHasher
{
    /// <remarks>A large read with SequentialScan lets the system read ahead.</remarks>
    private const int BufferSize = 1024 * 1024;

    /// <summary>Streams the file through SHA-256 with a large buffer, cancellable for big client files.</summary>
    public static string Sha256OfFile(string path, CancellationToken ct = default)
    {
        using SHA256 sha = SHA256.Create();
        using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);

        byte[] buffer = new byte[BufferSize];
        int read;
        // Cancellation is checked between 1 MiB reads, so a cancel takes effect within one buffer.
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            sha.TransformBlock(buffer, 0, read, null, 0);
        }

        // TransformFinalBlock with zero bytes closes the hash after all data went through
        // TransformBlock. Hash is only set after this call.
        sha.TransformFinalBlock(buffer, 0, 0);
        return ToHex(sha.Hash);
    }

    public static string Sha256OfBytes(byte[] data)
    {
        using SHA256 sha = SHA256.Create();
        return ToHex(sha.ComputeHash(data));
    }

    private static string ToHex(byte[] hash)
    {
        // BitConverter gives "AB-CD"; dropping the dashes and lowering the case gives "abcd", 64
        // characters for SHA-256.
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}
