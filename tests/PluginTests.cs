// The plugin as the host loads it from dist/, through the stand-in host, and the DLL's export.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using ArkPiano;
using Xunit;

public class PluginTests
{
    [Fact]
    public void HostLoadsPlaysAndClosesThePlugin()
    {
        VstHost host = new VstHost(Dist.Folder);
        // These offsets are read straight from the AEffect that the constructor filled in,
        // checking the magic, program count, output count and ID.
        Assert.Equal(0x56737450, Marshal.ReadInt32(host.Effect, 0));
        Assert.Equal(Piano.Names.Length, Marshal.ReadInt32(host.Effect, 40));
        Assert.Equal(2, Marshal.ReadInt32(host.Effect, 52));
        Assert.Equal(0x41524B50, Marshal.ReadInt32(host.Effect, 112));
        // A note-on starts at its deltaFrames offset, and a suspend silences it.
        float[] left = new float[512], right = new float[512];
        host.Send(new List<int[]> { new[] { 300, 0x90, 60, 100 } });
        host.Process(left, right);
        // Frames 0 to 300 must be silent and sound must follow, so the note starts no earlier than
        // its deltaFrames offset of 300.
        Assert.True(left.Take(301).All(s => s == 0) && left.Skip(301).Any(s => s != 0));
        // Opcode 12 with value 0 resets the piano, so the next block is entirely zero.
        host.Call(12, 0, 0);
        host.Process(left, right);
        Assert.True(left.All(s => s == 0));
        Assert.True(host.Play(2, new[] { 60 }).Max(s => Math.Abs(s)) > 0.05f);
        // Play has switched to program 2, so its name is the one reported.
        Assert.Equal("Tines de Vidro", host.Text(5, 0, 24));
        host.Call(2, 0, 3);
        Assert.Equal((IntPtr)3, host.Call(3));
        Assert.Equal("Piano de Fita", host.Text(5, 0, 24));
        // After effClose the AEffect memory is freed, so this host's Effect must not be used
        // again.
        host.Call(1);
        // A null host callback is turned away before any probe.
        Assert.Equal(IntPtr.Zero, VstHost.Entry(Dist.Folder, IntPtr.Zero));
        // A host that answers the version probe with 0 gets no plugin.
        Assert.Equal(IntPtr.Zero, new VstHost(Dist.Folder, 0).Effect);
    }

    [Fact]
    public void PluginDllExportsVstPluginMain()
    {
        using (PEReader pe = new PEReader(File.OpenRead(Path.Combine(Dist.Folder, "Ark Piano.dll"))))
        {
            Assert.Equal(Machine.Amd64, pe.PEHeaders.CoffHeader.Machine);
            BlobReader exports = pe.GetSectionData(pe.PEHeaders.PEHeader.ExportTableDirectory.RelativeVirtualAddress).GetReader();
            // In the PE export directory, offset 24 holds the number of names and offset 32 the
            // address of the name-pointer table.
            exports.Offset = 24;
            int count = exports.ReadInt32();
            exports.Offset = 32;
            BlobReader names = pe.GetSectionData(exports.ReadInt32()).GetReader();
            List<string> found = new List<string>();
            for (int i = 0; i < count; i++)
            {
                // Each table entry is the address of a zero-terminated ASCII name.
                BlobReader name = pe.GetSectionData(names.ReadInt32()).GetReader();
                found.Add(name.ReadUTF8(name.IndexOf(0)));
            }
            Assert.Contains("VSTPluginMain", found);
        }
    }
}
