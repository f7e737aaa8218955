using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvafen.Launcher.Core;

/// <summary>Where a published client comes from: a web host or a folder on disk.</summary>
public interface IContentSource
{
    /// <summary>Names the source in the log.</summary>
    string Description { get; }

    Task<byte[]> GetManifestAsync(CancellationToken ct);

    /// <summary>Writes the object to partFile and reports each chunk written, so progress follows the bytes.</summary>
    Task DownloadAsync(string objectPath, long size, string partFile, Action<long> onBytes, CancellationToken ct);
}
