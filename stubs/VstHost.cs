/*
 * Stand-in for the VST2 host program, which this machine lacks; it plays the host's part and no
 * more. It loads "Ark Piano.dll" from a plugin folder and calls Module.VstEntry, the method that
 * the export VSTPluginMain reaches, by reflection, since a native export can't be called under
 * Mono. Its callback is an ArkPiano.Plugin.Dispatch of the engine in that same folder, and the
 * AEffect's pointers are called through the delegates that come back (../shared/vst2-abi.md).
 *   render <folder> <out.wav> <program> <note>...  plays each note for half a second into a WAV
 *   editor <folder>                                 opens the plugin's editor in a window
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

public sealed class VstHost
{
    private const int Rate = 44100, Block = 512;
    private readonly Assembly engine;
    private readonly Delegate callback;
    private readonly int version;
    public readonly IntPtr Effect;

    /// <summary>
    /// Loads the plugin as the host does; Effect is what VSTPluginMain gave back. The callback
    /// answers audioMasterVersion with version and 0 to the rest.
    /// </summary>
    public VstHost(string folder, int version = 2400)
    {
        this.version = version;
        // With the engine missing there is no Plugin.Dispatch; the plugin must then give zero anyway.
        string path = Path.Combine(folder, "ArkPiano.Engine.bin");
        engine = File.Exists(path) ? Assembly.LoadFrom(path) : null;
        callback = Delegate.CreateDelegate(engine != null ? engine.GetType("ArkPiano.Plugin+Dispatch") : typeof(Callback), this, "Answer");
        Effect = Entry(folder, Marshal.GetFunctionPointerForDelegate(callback));
    }

    private delegate IntPtr Callback(IntPtr effect, int opcode, int index, IntPtr value, IntPtr ptr, float opt);

    private IntPtr Answer(IntPtr effect, int opcode, int index, IntPtr value, IntPtr ptr, float opt)
    {
        return opcode == 1 ? (IntPtr)version : IntPtr.Zero;
    }

    /// <summary>
    /// What the export VSTPluginMain of "Ark Piano.dll" in folder returns for the host callback.
    /// </summary>
    public static IntPtr Entry(string folder, IntPtr host)
    {
        Assembly plugin = Assembly.LoadFrom(Path.Combine(folder, "Ark Piano.dll"));
        return (IntPtr)plugin.GetType("Module", true).GetMethod("VstEntry").Invoke(null, new object[] { host });
    }

    private Delegate Pointer(int offset, string type)
    {
        return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Effect, offset), engine.GetType("ArkPiano.Plugin+" + type));
    }

    public IntPtr Call(int opcode, int index = 0, long value = 0, IntPtr ptr = default(IntPtr), float opt = 0)
    {
        return (IntPtr)Pointer(8, "Dispatch").DynamicInvoke(Effect, opcode, index, (IntPtr)value, ptr, opt);
    }

    /// <summary>
    /// Calls a dispatcher opcode that writes a string into a buffer of size bytes.
    /// </summary>
    public string Text(int opcode, int index, int size)
    {
        IntPtr buffer = Marshal.AllocHGlobal(size);
        try { Call(opcode, index, 0, buffer); return Marshal.PtrToStringAnsi(buffer); }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Sends MIDI events, each {deltaFrames, status, data1, data2}, as one VstEvents through
    /// effProcessEvents.
    /// </summary>
    public void Send(List<int[]> events)
    {
        IntPtr list = Marshal.AllocHGlobal(16 + 8 * events.Count), block = Marshal.AllocHGlobal(32 * events.Count + 1);
        Marshal.WriteInt32(list, 0, events.Count);
        Marshal.WriteIntPtr(list, 8, IntPtr.Zero);
        for (int i = 0; i < events.Count; i++)
        {
            IntPtr e = block + 32 * i;
            Marshal.Copy(new byte[32], 0, e, 32);
            Marshal.WriteInt32(e, 0, 1);
            Marshal.WriteInt32(e, 4, 32);
            Marshal.WriteInt32(e, 8, events[i][0]);
            for (int j = 1; j < 4; j++) Marshal.WriteByte(e, 23 + j, (byte)events[i][j]);
            Marshal.WriteIntPtr(list, 16 + 8 * i, e);
        }
        try { Call(25, 0, 0, list); }
        finally { Marshal.FreeHGlobal(list); Marshal.FreeHGlobal(block); }
    }

    /// <summary>
    /// One processReplacing call of left.Length frames into the two outputs.
    /// </summary>
    public void Process(float[] left, float[] right)
    {
        int frames = left.Length;
        IntPtr l = Marshal.AllocHGlobal(4 * frames), r = Marshal.AllocHGlobal(4 * frames), outputs = Marshal.AllocHGlobal(16);
        Marshal.WriteIntPtr(outputs, 0, l);
        Marshal.WriteIntPtr(outputs, 8, r);
        try
        {
            Pointer(120, "Process").DynamicInvoke(Effect, IntPtr.Zero, outputs, frames);
            Marshal.Copy(l, left, 0, frames);
            Marshal.Copy(r, right, 0, frames);
        }
        finally { Marshal.FreeHGlobal(l); Marshal.FreeHGlobal(r); Marshal.FreeHGlobal(outputs); }
    }

    /// <summary>
    /// Plays the notes one after another, each held half a second, then a second of release, and
    /// returns the interleaved stereo frames.
    /// </summary>
    public float[] Play(int program, int[] notes)
    {
        Call(0);
        Call(10, 0, 0, IntPtr.Zero, Rate);
        Call(11, 0, Block);
        Call(12, 0, 1);
        Call(2, 0, program);
        int hold = Rate / 2, total = notes.Length * hold + Rate;
        float[] stereo = new float[2 * total];
        for (int at = 0; at < total; at += Block)
        {
            int frames = Math.Min(Block, total - at);
            List<int[]> events = new List<int[]>();
            for (int i = 0; i < notes.Length; i++)
            {
                int on = i * hold, off = on + hold;
                if (on >= at && on < at + frames) events.Add(new[] { on - at, 0x90, notes[i], 100 });
                if (off >= at && off < at + frames) events.Add(new[] { off - at, 0x80, notes[i], 0 });
            }
            if (events.Count > 0) Send(events);
            float[] left = new float[frames], right = new float[frames];
            Process(left, right);
            for (int i = 0; i < frames; i++) { stereo[2 * (at + i)] = left[i]; stereo[2 * (at + i) + 1] = right[i]; }
        }
        return stereo;
    }

    private static int Render(string folder, string wav, int program, string[] notes)
    {
        int[] pitches = new int[notes.Length];
        for (int i = 0; i < notes.Length; i++)
            if (!int.TryParse(notes[i], out pitches[i]) || pitches[i] < 0 || pitches[i] > 127)
            {
                Console.Error.WriteLine("Nota inválida: " + notes[i] + " (use números de 0 a 127).");
                return 2;
            }
        VstHost host = Load(folder);
        if (host == null) return 1;
        float[] stereo = host.Play(program, pitches);
        string name = host.Text(5, 0, 24);
        host.Call(1);
        float peak = 0;
        using (BinaryWriter w = new BinaryWriter(File.Create(wav)))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 2 * stereo.Length);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(Rate); w.Write(Rate * 4); w.Write((short)4); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(2 * stereo.Length);
            foreach (float s in stereo)
            {
                peak = Math.Max(peak, Math.Abs(s));
                w.Write((short)(32767 * Math.Max(-1f, Math.Min(1f, s))));
            }
        }
        Console.WriteLine("Programa " + program + ": " + name + ", pico " + peak.ToString("0.000") + ", gravado em " + wav);
        return 0;
    }

    private static int Editor(string folder)
    {
        VstHost host = Load(folder);
        if (host == null) return 1;
        host.Call(0);
        IntPtr slot = Marshal.AllocHGlobal(8);
        host.Call(13, 0, 0, slot);
        IntPtr rect = Marshal.ReadIntPtr(slot);
        Marshal.FreeHGlobal(slot);
        Form window = new Form { Text = "Ark Piano (host de teste)", FormBorderStyle = FormBorderStyle.FixedSingle, MaximizeBox = false };
        window.ClientSize = new Size(Marshal.ReadInt16(rect, 6) - Marshal.ReadInt16(rect, 2), Marshal.ReadInt16(rect, 4) - Marshal.ReadInt16(rect, 0));
        window.Load += delegate { host.Call(14, 0, 0, window.Handle); };
        window.FormClosed += delegate { host.Call(15); host.Call(1); };
        Application.Run(window);
        return 0;
    }

    private static VstHost Load(string folder)
    {
        VstHost host = new VstHost(folder);
        if (host.Effect != IntPtr.Zero) return host;
        Console.Error.WriteLine("VSTPluginMain devolveu 0: o plug-in não foi carregado de " + folder + ".");
        return null;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length >= 5 && args[0] == "render") return Render(args[1], args[2], int.Parse(args[3]), args.Skip(4).ToArray());
        if (args.Length == 2 && args[0] == "editor") return Editor(args[1]);
        Console.Error.WriteLine("Uso: VstHost render <pasta> <saida.wav> <programa> <nota>... | VstHost editor <pasta>");
        return 2;
    }
}
