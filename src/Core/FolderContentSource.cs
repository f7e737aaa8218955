/*
 * Serves a manifest and its objects from a local folder. The manifest is read whole. Each object
 * path is resolved against the manifest's folder and copied into the caller's part file in 80 KiB
 * blocks, reporting each block.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvafen.Launcher.Core
{
    /// <summary>
    /// Serves a published folder from disk.
    /// </summary>
    public sealed class FolderContentSource : IContentSource
    {
        private readonly string _folder;

        /// <param name="manifestFile">The manifest file; objects are looked up beside it.</param>
        public FolderContentSource(string manifestFile)
        {
            ManifestFile = Path.GetFullPath(manifestFile);
            _folder = Path.GetDirectoryName(ManifestFile);
        }

        public string ManifestFile { get; }
        public string Description { get { return ManifestFile; } }

        public Task<byte[]> GetManifestAsync(CancellationToken ct)
        {
            return Task.FromResult(File.ReadAllBytes(ManifestFile));
        }

        public async Task DownloadAsync(string objectPath, long size, string partFile, Action<long> onBytes, CancellationToken ct)
        {
            // Forward slashes in object paths become the platform separator.
            var source = Path.Combine(_folder, objectPath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(source))
            {
                // IsTransient in ClientUpdater excludes FileNotFoundException, so a missing object
                // is not retried.
                throw new FileNotFoundException("The object " + objectPath + " is not in " + _folder + ". The publish is not complete.", source);
            }
            using (var input = File.OpenRead(source))
            using (var output = new FileStream(partFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[80 << 10];
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                    // Reported after each write, so the bytes reported add up to the bytes
                    // written.
                    onBytes(read);
                }
            }
        }
    }
}
