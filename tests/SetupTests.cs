// The installer's job: Setup.Install into a VST2 folder, and its refusals.
using System;
using System.IO;
using Xunit;

public class SetupTests
{
    [Fact]
    public void InstallPutsThePayloadsAndTheMarker()
    {
        string vst = Path.Combine(Dist.Temp(), "VST2"), target = Path.Combine(vst, "Ark Piano");
        // Installing twice over its own copy must succeed, not be refused as foreign.
        Setup.Install(vst, Setup.Release);
        Setup.Install(vst, Setup.Release);
        foreach (string file in new[] { "Ark Piano.dll", "ArkPiano.Engine.bin" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(Dist.Folder, file)), File.ReadAllBytes(Path.Combine(target, file)));
        Assert.Equal(new[] { Setup.Product, Setup.Release }, File.ReadAllLines(Path.Combine(target, Setup.Marker)));
        // The folder holds exactly the two payloads plus the marker, nothing else.
        Assert.Equal(3, Directory.GetFileSystemEntries(target).Length);
        // The parent of the VST2 folder must contain only that folder, so the install leaves no
        // stray files beside it.
        Assert.Single(Directory.GetFileSystemEntries(Path.GetDirectoryName(vst)));
    }

    [Fact]
    public void InstallRefusesANewerVersionForeignFilesAndAnUnknownCopy()
    {
        string vst = Path.Combine(Dist.Temp(), "VST2"), target = Path.Combine(vst, "Ark Piano"), marker = Path.Combine(target, Setup.Marker);
        Setup.Install(vst, Setup.Release);
        File.WriteAllLines(marker, new[] { Setup.Product, "9.0" });
        // A marker naming a newer release makes Install refuse with InvalidOperationException
        // instead of downgrading.
        Assert.Throws<InvalidOperationException>(() => Setup.Install(vst, Setup.Release));
        File.WriteAllLines(marker, new[] { "Outro", Setup.Release });
        // A marker naming another product means the copy isn't treated as this one.
        Assert.Contains("não pôde ser identificada", Assert.Throws<IOException>(() => Setup.Install(vst, Setup.Release)).Message);
        File.Delete(marker);
        File.WriteAllText(Path.Combine(target, "leia-me.txt"), "");
        // Without a marker, an unknown extra file in the folder makes Install refuse to touch it.
        Assert.Contains("não gerencia", Assert.Throws<IOException>(() => Setup.Install(vst, Setup.Release)).Message);
        File.Delete(Path.Combine(target, "leia-me.txt"));
        // With no marker, a copy whose bytes match its payloads is recognised; one that differs is not.
        Setup.Install(vst, Setup.Release);
        File.Delete(marker);
        File.WriteAllBytes(Path.Combine(target, "ArkPiano.Engine.bin"), new byte[] { 1 });
        Assert.Contains("não reconhece", Assert.Throws<IOException>(() => Setup.Install(vst, Setup.Release)).Message);
        // The refused install leaves the altered file exactly as it was.
        Assert.Single(File.ReadAllBytes(Path.Combine(target, "ArkPiano.Engine.bin")));
    }
}
