/*
 * SafeHandle treating zero as invalid; it starts at zero and owns its handle, so only a handle set
 * to a non-zero value gets released.
 */
using System;
using System.Runtime.InteropServices;

namespace NortaRo
{
  public partial class IdevDeviceHandle : SafeHandle
  {
    private bool m_lockdown;

    public override bool IsInvalid
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        bool result = handle == IntPtr.Zero;
        GC.KeepAlive(this);
        return result;
      }
    }

    public IdevDeviceHandle()
      : base(0, true)
    {
    }
  }
}
