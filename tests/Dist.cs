// Where the tests find the build's dist/ folder and make their own temporary folders.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

static class Dist
{
    public static readonly string Folder = typeof(Dist).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "dist").Value;

    public static string Temp()
    {
        string path = Path.Combine(Path.GetTempPath(), "ark-piano-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
