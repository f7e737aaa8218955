using System.Threading;

namespace Lorvafen.Launcher.Core;

/// <summary>The client folder as UpdatePlanner reads it, by manifest path.</summary>
public interface ILocalFiles
{
    /// <summary>Null when the file is missing.</summary>
    long? SizeOf(string path);

    string HashOf(string path, CancellationToken ct);
}
