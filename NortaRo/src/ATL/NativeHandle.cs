/*
 * Wraps one 64-bit native handle in an 8-byte sequential struct; Release passes a pointer to it to
 * the shared native release routine.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NortaRo;

namespace ATL
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeHandle
    {
        #pragma warning disable 
        private Int64 _handle;
        public static unsafe void Release(NativeHandle* handle)
        {
            GlobalMembers.releaseNativeHandle((NativeHandle*)(handle)) ;
        }

    }
}
