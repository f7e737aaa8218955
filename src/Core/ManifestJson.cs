using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Lorvafen.Launcher.Core;

/// <summary>
/// Reads and writes manifest.json.
/// </summary>
public static class ManifestJson
{
    /// <exception cref="InvalidDataException">The bytes are not a manifest the updater can use.</exception>
    public static ClientManifest Parse(byte[] json)
    {
        ClientManifest? manifest;
        try
        {
            using MemoryStream stream = new MemoryStream(json);
            manifest = (ClientManifest?)Serializer().ReadObject(stream);
        }
        catch (SerializationException ex)
        {
            throw new InvalidDataException("The manifest is not valid JSON.", ex);
        }

        if (manifest == null)
        {
            throw new InvalidDataException("The manifest is null.");
        }

        // The serializer runs no initializers, so a member the document leaves out is given the
        // class's own default here.
        manifest.ClientVersion ??= "";
        manifest.MinLauncherVersion ??= "1.0.0";
        manifest.Files ??= new List<ManifestFile>();
        manifest.Removed ??= new List<string>();
        if (manifest.Notes != null)
        {
            manifest.Notes.Title ??= "";
            manifest.Notes.Date ??= "";
            manifest.Notes.Items ??= new List<string>();
        }

        foreach (ManifestFile file in manifest.Files)
        {
            file.Path = ManifestPath.Normalize(file.Path ?? "");
            CheckSha256(file.Sha256, file.Path);
        }

        if (manifest.Launcher != null)
        {
            manifest.Launcher.Version ??= "";
            CheckSha256(manifest.Launcher.Sha256, "the launcher");
        }

        return manifest;
    }

    public static byte[] Serialize(ClientManifest manifest)
    {
        using MemoryStream stream = new MemoryStream();
        Serializer().WriteObject(stream, manifest);
        return stream.ToArray();
    }

    /// <summary>FileHasher and Unpack write lower case, so only lower-case hex compares equal.</summary>
    public static bool IsSha256(string? value)
    {
        return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
    }

    /// <summary>Reads "1.3" or "1.3.0" as 1.3.0, so versions always compare on three parts.</summary>
    /// <exception cref="InvalidDataException">The value is not such a version.</exception>
    public static Version ParseVersion(string value, string name)
    {
        if (!Version.TryParse(value, out Version? version) || version.Revision >= 0)
        {
            throw new InvalidDataException($"The {name} \"{value}\" is not a version such as 1.3.0.");
        }

        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
    }

    private static void CheckSha256(string value, string owner)
    {
        if (!IsSha256(value))
        {
            throw new InvalidDataException($"The manifest gives {owner} the SHA-256 \"{value}\", which is not 64 lower-case hex digits.");
        }
    }

    private static DataContractJsonSerializer Serializer()
    {
        return new DataContractJsonSerializer(typeof(ClientManifest));
    }
}
