using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace Lorvafen.Launcher.Core
{
    // client/manifest.json.
    [DataContract]
    public sealed class ClientManifest
    {
        public const int CurrentSchema = 1;

        /// <summary>
        /// A newly constructed manifest carries CurrentSchema. When reading JSON, the value comes
        /// from the document.
        /// </summary>
        [DataMember(Name = "schema", Order = 0)] public int Schema { get; set; } = CurrentSchema;
        [DataMember(Name = "clientVersion", Order = 1)] public string ClientVersion { get; set; } = "";
        [DataMember(Name = "minLauncherVersion", Order = 2)] public string MinLauncherVersion { get; set; } = "1.0.0";
        [DataMember(Name = "launcher", Order = 3, EmitDefaultValue = false)] public LauncherEntry Launcher { get; set; }
        [DataMember(Name = "files", Order = 4)] public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();
        [DataMember(Name = "removed", Order = 5)] public List<string> Removed { get; set; } = new List<string>();

        // Optional client notes; not written when absent.
        [DataMember(Name = "notes", Order = 6, EmitDefaultValue = false)] public ClientNotes Notes { get; set; }
    }

    // The client notes: a title, a date and one or more items.
    [DataContract]
    public sealed class ClientNotes
    {
        [DataMember(Name = "title", Order = 0)] public string Title { get; set; } = "";
        [DataMember(Name = "date", Order = 1)] public string Date { get; set; } = "";
        [DataMember(Name = "items", Order = 2)] public List<string> Items { get; set; } = new List<string>();

        // Format of the notes text: a "# " title line and one item per "- " line; the date is passed
        // in separately. Lines starting with <!-- are comments. Any other non-empty line joins the item
        // it follows, so a long note can wrap over several lines.
        public static ClientNotes Parse(string text, string date)
        {
            var notes = new ClientNotes { Date = date };
            // Lines are split on '\n' only. Trim removes a trailing '\r', so CRLF text parses the
            // same.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("<!--", StringComparison.Ordinal))
                    continue;
                // Only the first "# " line sets the title. A later "# " line is neither an item
                // nor a title, so it joins the previous item or throws if no item exists yet.
                if (line.StartsWith("# ", StringComparison.Ordinal) && notes.Title.Length == 0)
                    notes.Title = line.Substring(2).Trim();
                else if (line.StartsWith("- ", StringComparison.Ordinal))
                    notes.Items.Add(line.Substring(2).Trim());
                else if (notes.Items.Count > 0)
                    notes.Items[notes.Items.Count - 1] += " " + line;
                else
                    throw new InvalidDataException("The notes line \"" + line + "\" is not a title (# ) or an item (- ). Start each item with \"- \".");
            }
            // Empty text, or text made only of comments, fails here rather than producing empty
            // notes.
            if (notes.Title.Length == 0 || notes.Items.Count == 0)
                throw new InvalidDataException("The notes need a title line (# Title) and at least one item line (- Item).");
            return notes;
        }
    }

    // One game file.
    [DataContract]
    public sealed class ManifestFile
    {
        [DataMember(Name = "path", Order = 0)] public string Path { get; set; } = "";
        [DataMember(Name = "size", Order = 1)] public long Size { get; set; }
        [DataMember(Name = "sha256", Order = 2)] public string Sha256 { get; set; } = "";

        [DataMember(Name = "preserve", Order = 3, EmitDefaultValue = false)] public bool Preserve { get; set; }

        // Set when the object is gzip-compressed; the download is then counted in this size.
        [DataMember(Name = "gzipSize", Order = 4, EmitDefaultValue = false)] public long GzipSize { get; set; }
        /// <summary>
        /// A gzipSize of zero or less counts as uncompressed. Because EmitDefaultValue is false,
        /// zero is also left out when the manifest is written.
        /// </summary>
        public bool IsGzip { get { return GzipSize > 0; } }

        // Size of the download, compressed or not.
        public long DownloadSize { get { return IsGzip ? GzipSize : Size; } }

        /// <summary>
        /// The object path depends only on the hash and the compression flag, not on Path, so files
        /// with equal content share one object.
        /// </summary>
        public string ObjectPath { get { return ObjectLayout.RelativePath(Sha256, IsGzip); } }
    }

    // The launcher entry, used for the launcher's own update.
    [DataContract]
    public sealed class LauncherEntry
    {
        [DataMember(Name = "version", Order = 0)] public string Version { get; set; } = "";
        [DataMember(Name = "size", Order = 1)] public long Size { get; set; }
        [DataMember(Name = "sha256", Order = 2)] public string Sha256 { get; set; } = "";
    }

    public sealed class UpdateProgress
    {
        public UpdateStage Stage { get; set; }
        public int FilesDone { get; set; }
        public int FilesTotal { get; set; }
        public long BytesDone { get; set; }
        public long BytesTotal { get; set; }
    }

    /// <summary>
    /// Deriving from IOException lets callers that handle I/O errors also catch a hash mismatch.
    /// </summary>
    public sealed class ChecksumException : IOException
    {
        public ChecksumException(string message) : base(message) { }
    }
}
