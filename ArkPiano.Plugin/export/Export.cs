/*
 * Build step: reads the compiled "Ark Piano.dll", marks Module.VstEntry as the unmanaged export
 * VSTPluginMain and writes the result as a 64-bit, not IL-only image to the given path.
 */
using System.IO;
using dnlib.DotNet;
using dnlib.DotNet.MD;
using dnlib.DotNet.Writer;
using dnlib.PE;

static class Export
{
    static void Main(string[] args)
    {
        var module = ModuleDefMD.Load(File.ReadAllBytes(args[0]));
        var entry = module.Find("Module", false).FindMethod("VstEntry");
        entry.ExportInfo = new MethodExportInfo("VSTPluginMain");
        entry.IsUnmanagedExport = true;
        var options = new ModuleWriterOptions(module);
        options.PEHeadersOptions.Machine = Machine.AMD64;
        options.Cor20HeaderOptions.Flags &= ~ComImageFlags.ILOnly;
        Directory.CreateDirectory(Path.GetDirectoryName(args[1]));
        module.Write(args[1], options);
    }
}
