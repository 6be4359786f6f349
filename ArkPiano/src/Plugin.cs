/*
 * The VST2 instrument that the host loads. The constructor builds the AEffect in unmanaged memory
 * and keeps the plugin referenced until effClose frees it. Dispatcher answers the host's opcodes,
 * queues MIDI events for the next block and opens the editor, whose button shows the chords
 * dialog. Replacing plays each queued event at its frame offset and fills both outputs from Piano.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ArkPiano
{
 public sealed class Plugin
 {
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]public delegate IntPtr Dispatch(IntPtr effect,int opcode,int index,IntPtr value,IntPtr ptr,float opt);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]public delegate void Process(IntPtr effect,IntPtr inputs,IntPtr outputs,int frames);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]public delegate void SetParameter(IntPtr effect,int index,float value);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]public delegate float GetParameter(IntPtr effect,int index);
  // The host holds only raw pointers, so every plugin it opened stays here until effClose.
  private static readonly HashSet<Plugin> open=new HashSet<Plugin>();
  private const int Width=420,Height=120;
  private readonly Dispatch host,dispatcher;
  private readonly Process replacing;
  private readonly SetParameter setParameter=delegate{};
  private readonly GetParameter getParameter=delegate{return 0f;};
  private readonly Piano piano=new Piano();
  // Each queued event is {deltaFrames,status,data1,data2}.
  private readonly List<int[]> events=new List<int[]>();
  private float[] left=new float[0],right=new float[0];
  private readonly IntPtr rect=Marshal.AllocHGlobal(8);
  private Control editor;
  public readonly IntPtr Ptr=Marshal.AllocHGlobal(192);

  public Plugin(Dispatch host)
  {
   this.host=host;dispatcher=Dispatcher;replacing=Replacing;
   for(int i=0;i<192;i+=8)Marshal.WriteInt64(Ptr,i,0);
   Marshal.WriteInt32(Ptr,0,0x56737450);
   Marshal.WriteIntPtr(Ptr,8,Marshal.GetFunctionPointerForDelegate(dispatcher));
   Marshal.WriteIntPtr(Ptr,24,Marshal.GetFunctionPointerForDelegate(setParameter));
   Marshal.WriteIntPtr(Ptr,32,Marshal.GetFunctionPointerForDelegate(getParameter));
   // One program per preset, no parameters, no inputs and two outputs; flags HasEditor,
   // CanReplacing and IsSynth.
   Marshal.WriteInt32(Ptr,40,Piano.Names.Length);Marshal.WriteInt32(Ptr,52,2);Marshal.WriteInt32(Ptr,56,1|16|256);
   Marshal.WriteInt32(Ptr,112,0x41524B50);
   Marshal.WriteIntPtr(Ptr,120,Marshal.GetFunctionPointerForDelegate(replacing));
   // ERect: top and left 0, then bottom and right.
   Marshal.WriteInt32(rect,0,0);Marshal.WriteInt16(rect,4,(short)Height);Marshal.WriteInt16(rect,6,(short)Width);
   lock(open)open.Add(this);
  }

  private IntPtr Dispatcher(IntPtr effect,int opcode,int index,IntPtr value,IntPtr ptr,float opt)
  {
   switch(opcode)
   {
    case 1: editor?.Dispose();Marshal.FreeHGlobal(rect);Marshal.FreeHGlobal(Ptr);lock(open)open.Remove(this);break;
    case 2: if((long)value>=0&&(long)value<Piano.Names.Length)piano.Preset=(int)value;break;
    case 3: return (IntPtr)piano.Preset;
    case 5: Text(ptr,Piano.Names[piano.Preset],24);break;
    case 10: piano.Rate=opt;break;
    case 12: if(value==IntPtr.Zero)piano.Reset();break;
    case 13: Marshal.WriteIntPtr(ptr,rect);return (IntPtr)1;
    case 14: editor?.Dispose();editor=new Editor(ptr);editor.CreateControl();return (IntPtr)1;
    case 15: editor?.Dispose();editor=null;break;
    case 25:
     lock(events)for(int i=0,n=Marshal.ReadInt32(ptr);i<n;i++)
     {
      IntPtr e=Marshal.ReadIntPtr(ptr,16+8*i);
      // Only MIDI events (type 1) play; the others are skipped.
      if(Marshal.ReadInt32(e)==1)events.Add(new int[]{Marshal.ReadInt32(e,8),Marshal.ReadByte(e,24),Marshal.ReadByte(e,25),Marshal.ReadByte(e,26)});
     }
     return (IntPtr)1;
    case 29: if(index<0||index>=Piano.Names.Length)break;Text(ptr,Piano.Names[index],24);return (IntPtr)1;
    case 35: return (IntPtr)2;
    case 45: Text(ptr,"Ark Piano",32);return (IntPtr)1;
    case 47: Text(ptr,"BRASATO Softwares",64);return (IntPtr)1;
    case 48: Text(ptr,"Ark Piano",64);return (IntPtr)1;
    case 51: string can=Marshal.PtrToStringAnsi(ptr);return (IntPtr)(can=="receiveVstEvents"||can=="receiveVstMidiEvent"?1:0);
    case 58: return (IntPtr)2400;
   }
   return IntPtr.Zero;
  }

  private void Replacing(IntPtr effect,IntPtr inputs,IntPtr outputs,int frames)
  {
   if(left.Length<frames){left=new float[frames];right=new float[frames];}
   lock(events)
   {
    int next=0;
    for(int i=0;i<frames;i++)
    {
     // An event starts at its deltaFrames offset; one that falls past the block starts on its last
     // frame.
     for(;next<events.Count&&(events[next][0]<=i||i==frames-1);next++)piano.Event(events[next][1],events[next][2],events[next][3]);
     piano.Sample(out left[i],out right[i]);
    }
    events.RemoveRange(0,next);
   }
   Marshal.Copy(left,0,Marshal.ReadIntPtr(outputs,0),frames);Marshal.Copy(right,0,Marshal.ReadIntPtr(outputs,8),frames);
  }

  // Writes s zero-terminated into a host buffer of max bytes.
  private static void Text(IntPtr ptr,string s,int max){byte[] b=Encoding.ASCII.GetBytes(s);int n=Math.Min(b.Length,max-1);Marshal.Copy(b,0,ptr,n);Marshal.WriteByte(ptr,n,0);}

  private sealed class Editor:UserControl
  {
   private readonly IntPtr parent;
   internal Editor(IntPtr parent)
   {
    this.parent=parent;BackColor=Color.FromArgb(27,20,36);ForeColor=Color.WhiteSmoke;Font=new Font("Segoe UI",10f);Size=new Size(Plugin.Width,Plugin.Height);
    Controls.Add(new Label{Text="Ark Piano",Bounds=new Rectangle(17,12,386,34),Font=new Font("Segoe UI",18f,FontStyle.Bold)});
    Button chords=new Button{Text="Montar progressão de acordes",Bounds=new Rectangle(19,62,260,32),ForeColor=Color.Black};
    chords.Click+=delegate{ChordMaker.Show(this);};
    Controls.Add(chords);
   }
   // The host's window becomes the parent through CreateParams (WS_CHILD), without user32, so
   // that Mono's Windows Forms does the same.
   protected override CreateParams CreateParams{get{CreateParams cp=base.CreateParams;cp.Parent=parent;cp.Style|=0x40000000;return cp;}}
  }
 }
}
