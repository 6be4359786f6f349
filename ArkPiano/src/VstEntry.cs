/*
 * Wraps a host callback pointer as a delegate, probes it once and returns a new plugin's pointer,
 * or zero.
 */
using System;
using System.Runtime.InteropServices;

namespace ArkPiano
{
 public static class VstEntry
 {
  public static IntPtr Open(IntPtr host)
  {
   if(host==IntPtr.Zero)return IntPtr.Zero;
   var callback=Marshal.GetDelegateForFunctionPointer<Plugin.Dispatch>(host);
   if(callback(IntPtr.Zero,1,0,IntPtr.Zero,IntPtr.Zero,0)==IntPtr.Zero)return IntPtr.Zero;
   return new Plugin(callback).Ptr;
  }
 }
}
