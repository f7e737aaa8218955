/*
 * Tests SelfUpdate: Decide weighs the running version against the manifest's minimum and offered
 * launcher versions, and Swap with TryRemoveOld replace the launcher exe beside the running copy.
 */
using System;
using System.IO;
using Lorvafen.Launcher.Core;
using Xunit;

namespace Lorvafen.Launcher.Tests;

public sealed class SelfUpdateTests
{
    [Theory]
    [InlineData("1.0.0", null, false, SelfUpdateAction.None)]
    [InlineData("1.0", "1.1.0", false, SelfUpdateAction.UpdateAvailable)]
    [InlineData("1.0.0", "1.1.0", true, SelfUpdateAction.None)]
    [InlineData("1.2.0", "1.2.0", false, SelfUpdateAction.UpdateRequired)]
    [InlineData("1.2.0", "1.1.0", false, SelfUpdateAction.Blocked)]
    [InlineData("1.2.0", "1.2.0", true, SelfUpdateAction.Blocked)]
    public void DecidesFromTheManifest(string minimum, string? offered, bool justUpdated, SelfUpdateAction expected)
    {
        ClientManifest manifest = new ClientManifest
        {
            MinLauncherVersion = minimum,
            Launcher = offered == null ? null : new LauncherEntry { Version = offered },
        };

        // The assembly's version, as MainWindow passes it.
        Assert.Equal(expected, SelfUpdate.Decide(new Version(1, 0, 0, 0), manifest, justUpdated));
    }

    [Fact]
    public void SwapsTheRunningExeAsideAndRemovesItOnTheNextStart()
    {
        using TestFolder folder = new TestFolder();
        string exe = folder.PathOf("MU-LORVAFEN-Launcher.exe");
        folder.Write("MU-LORVAFEN-Launcher.exe", "running");
        folder.Write("MU-LORVAFEN-Launcher.exe.new", "next");
        folder.Write("MU-LORVAFEN-Launcher.exe.old", "older still");

        // The running exe moves to .old, replacing the one already there, and .new takes its name.
        SelfUpdate.Swap(exe, exe + ".new");

        Assert.Equal("next", File.ReadAllText(exe));
        Assert.Equal("running", File.ReadAllText(exe + ".old"));
        Assert.False(File.Exists(exe + ".new"));

        SelfUpdate.TryRemoveOld(exe);
        // A second call with nothing left to remove must not throw.
        SelfUpdate.TryRemoveOld(exe);
        Assert.False(File.Exists(exe + ".old"));
    }
}
