using System;
using System.Runtime.InteropServices;

namespace NortaRo
{
  /// <summary>
  /// The handle is the native device reference that the detector reported on attach; the device
  /// service itself is the host (see stubs/native/ios.detection).
  /// </summary>
  public partial class IdevDeviceHandle
  {
    public IdevDeviceHandle(nint amDevice)
      : this()
    {
      SetHandle(amDevice);
    }

    public bool IsInLockdown
    {
      get { return m_lockdown; }
    }

    /// <summary>
    /// Opens the lockdown session of the device; with no device behind the handle there is none to
    /// open.
    /// </summary>
    public void EnterLockdown()
    {
      if (IsInvalid || IsClosed)
        throw new IdevException(null, IdevErrorCode.DeviceGone);
      m_lockdown = true;
      GC.KeepAlive(this);
    }

    protected override bool ReleaseHandle()
    {
      m_lockdown = false;
      handle = IntPtr.Zero;
      return true;
    }
  }
}
