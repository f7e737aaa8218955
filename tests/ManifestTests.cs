/*
 * Covers manifest building and parsing: ManifestBuilder.Build from a folder plus a previous
 * manifest, ClientNotes.Parse of a small markdown text, ManifestJson.Parse refusing unusable
 * input, and the version and path rules of ManifestJson and ManifestPath.
 */
using System.IO;
using System.Text;
using Lorvafen.Launcher.Core;
using Xunit;

namespace Lorvafen.Launcher.Tests;

public sealed class ManifestTests
{
    /// <summary>
    /// A well-formed lowercase 64-digit hex value, used wherever a test needs a valid hash.
    /// </summary>
    private const string Hash = "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";

    [Fact]
    public void BuildCarriesRemovedPathsForwardAndLeavesExcludedFilesOut()
    {
        using TestFolder client = new TestFolder();
        client.Write("Main.exe", "game");
        client.Write("config.ini", "defaults");
        // The part file, the .launcher folder and the launcher's .old file must all stay out of
        // the manifest.
        client.Write("data/a.bin.part", "half");
        client.Write(".launcher/hash-cache.json", "[]");
        client.Write("MU-LORVAFEN-Launcher.exe.old", "old launcher");
        ClientManifest previous = new ClientManifest();
        previous.Files.Add(new ManifestFile { Path = "old.txt" });
        // main.exe differs from Main.exe only by case and does not reach Removed, so that
        // comparison ignores case.
        previous.Files.Add(new ManifestFile { Path = "main.exe" });
        previous.Removed.Add("ancient.txt");

        ClientManifest manifest = ManifestBuilder.Build(client.Root, new ManifestBuildOptions { ClientVersion = "2.0", Previous = previous });

        // Files come out in ordinal order, capital M before lowercase c.
        Assert.Equal(new[] { "Main.exe", "config.ini" }, manifest.Files.ConvertAll(f => f.Path));
        Assert.True(manifest.Files[1].Preserve);
        Assert.Equal(FileHasher.Sha256OfBytes(Encoding.UTF8.GetBytes("game")), manifest.Files[0].Sha256);
        // Removed merges the old Removed list with previous files no longer present, sorted:
        // ancient.txt, then old.txt.
        Assert.Equal(new[] { "ancient.txt", "old.txt" }, manifest.Removed);
    }

    [Fact]
    public void ParsesClientNotes()
    {
        // The HTML comment is skipped, the heading becomes the title, and the indented line joins
        // the item before it.
        ClientNotes notes = ClientNotes.Parse("<!-- draft -->\r\n# Parche 2\r\n- Nuevo mapa\r\n  con jefes\r\n- Arreglos\r\n", "2026-12-01");

        Assert.Equal("Parche 2", notes.Title);
        Assert.Equal("2026-12-01", notes.Date);
        Assert.Equal(new[] { "Nuevo mapa con jefes", "Arreglos" }, notes.Items);
        // Text before any item, or a title with no items, is refused.
        Assert.Throws<InvalidDataException>(() => ClientNotes.Parse("text before any item", ""));
        Assert.Throws<InvalidDataException>(() => ClientNotes.Parse("# Only a title", ""));
    }

    /// <summary>
    /// Each input fails: not JSON, null, a path climbing out, absolute paths in two styles, an
    /// uppercase hash, and a launcher entry with an empty hash.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    [InlineData("{\"files\":[{\"path\":\"../outside.txt\",\"sha256\":\"" + Hash + "\"}]}")]
    [InlineData("{\"files\":[{\"path\":\"C:/Windows/win.ini\",\"sha256\":\"" + Hash + "\"}]}")]
    [InlineData("{\"files\":[{\"path\":\"/etc/passwd\",\"sha256\":\"" + Hash + "\"}]}")]
    [InlineData("{\"files\":[{\"path\":\"Main.exe\",\"sha256\":\"E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855\"}]}")]
    [InlineData("{\"launcher\":{\"version\":\"1.1.0\",\"sha256\":\"\"}}")]
    public void ParseRefusesWhatIsNotAUsableManifest(string json)
    {
        Assert.Throws<InvalidDataException>(() => ManifestJson.Parse(Encoding.UTF8.GetBytes(json)));
    }

    [Fact]
    public void ParseGivesLeftOutMembersTheirDefaultsAndNormalizesPaths()
    {
        // The backslash in the path becomes a slash, and absent members take their defaults.
        ClientManifest manifest = ManifestJson.Parse(Encoding.UTF8.GetBytes("{\"schema\":1,\"files\":[{\"path\":\"data\\\\a.bin\",\"sha256\":\"" + Hash + "\"}]}"));

        Assert.Equal("1.0.0", manifest.MinLauncherVersion);
        Assert.Equal("", manifest.ClientVersion);
        Assert.Empty(manifest.Removed);
        Assert.Equal("data/a.bin", manifest.Files[0].Path);
        // Serialize then Parse keeps the normalized path unchanged.
        Assert.Equal(manifest.Files[0].Path, ManifestJson.Parse(ManifestJson.Serialize(manifest)).Files[0].Path);
    }

    [Fact]
    public void VersionsAndPathsFollowTheManifestRules()
    {
        // A two-part version gets a zero third part; four parts or words fail.
        Assert.Equal(new System.Version(1, 3, 0), ManifestJson.ParseVersion("1.3", "minLauncherVersion"));
        Assert.Throws<InvalidDataException>(() => ManifestJson.ParseVersion("1.3.0.1", "minLauncherVersion"));
        Assert.Throws<InvalidDataException>(() => ManifestJson.ParseVersion("latest", "minLauncherVersion"));

        // A path that starts inside but climbs out through .. is still refused.
        Assert.Throws<InvalidDataException>(() => ManifestPath.ToLocal("client", "data/../../x"));
        Assert.Throws<InvalidDataException>(() => ManifestPath.Normalize(""));
        Assert.Equal("data/a.bin", ManifestPath.FromLocal("client", Path.Combine("client", "data", "a.bin")));
        // The protection check ignores case.
        Assert.True(ManifestPath.IsProtected("CONFIG.INI"));
        Assert.True(ManifestPath.IsLauncherOwned(".launcher/manifest.json"));
        Assert.False(ManifestPath.IsLauncherOwned("launcher.txt"));
    }
}
