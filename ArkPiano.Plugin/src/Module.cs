/*
 * Loads an engine assembly from a file beside this one and passes the host handle to its static
 * Open method, returning IntPtr.Zero on any failure.
 */
using System;
using System.IO;
using System.Reflection;

class Module
{
    public static IntPtr VstEntry(IntPtr host) {
        try {
            string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string enginePath = Path.Combine(directoryName, "ArkPiano.Engine.bin");
            var assembly = Assembly.LoadFrom(enginePath);
            // Passing true makes a missing type throw, which the catch turns into IntPtr.Zero.
            var entryClass = assembly.GetType("ArkPiano.VstEntry", true);
            return (IntPtr)entryClass.GetMethod("Open").Invoke(null, new object[] { host });
        }
        catch (Exception) { }
        return IntPtr.Zero;
    }
}
