/*
 * Managed wrapper around a native iOS device detector pointer that starts and stops device
 * watching and exposes device attach and detach as .NET events. Watch and Cancel pass m_detector
 * to the native start and stop functions. raise_OnAttach and raise_OnDetach invoke whatever
 * handlers are subscribed at that moment. Destroy and both Dispose paths end in ReleaseHandle.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Claunia.PropertyList;

namespace NortaRo
{
  public sealed partial class IdevDetector : IDisposable
  {
    /// <summary>
    /// Cdecl callback signatures; instances held in m_onAttach and m_onDetach stay reachable as
    /// long as this object.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate void AttachDelegate(ios.detection.Device* info, void* amDevice);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate void DetachDelegate(std.ct* udid);

    private unsafe ios.detection.iOSDeviceDetector* m_detector;

    private AttachDelegate m_onAttach;

    private DetachDelegate m_onDetach;

    private IdevAttachDevice m_attachHandlers;

    private IdevDetachDevice m_detachHandlers;

    private void Destroy()
    {
      ReleaseHandle();
    }

    public event IdevAttachDevice OnAttach
    {
      // Synchronized accessors lock on this instance, so concurrent subscriptions cannot lose a
      // handler in the Combine or Remove read-modify-write.
      [MethodImpl(MethodImplOptions.Synchronized)]
      add
      {
        m_attachHandlers = (IdevAttachDevice)global::System.Delegate.Combine(m_attachHandlers, value);
        GC.KeepAlive(this);
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove
      {
        m_attachHandlers = (IdevAttachDevice)global::System.Delegate.Remove(m_attachHandlers, value);
        GC.KeepAlive(this);
      }
    }

    /// <summary>
    /// Copies the delegate to a local before the null check, so a concurrent unsubscribe cannot
    /// empty it between the check and the call.
    /// </summary>
    protected void raise_OnAttach(string udid, NSDictionary info, nint amDevice)
    {
      IdevAttachDevice idevAttachDevice;
      idevAttachDevice = m_attachHandlers;
      if (idevAttachDevice != null)
      {
        idevAttachDevice(udid, info, amDevice);
      }
    }

    public event IdevDetachDevice OnDetach
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add
      {
        m_detachHandlers = (IdevDetachDevice)global::System.Delegate.Combine(m_detachHandlers, value);
        GC.KeepAlive(this);
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove
      {
        m_detachHandlers = (IdevDetachDevice)global::System.Delegate.Remove(m_detachHandlers, value);
        GC.KeepAlive(this);
      }
    }

    protected void raise_OnDetach(string udid)
    {
      IdevDetachDevice idevDetachDevice;
      idevDetachDevice = m_detachHandlers;
      if (idevDetachDevice != null)
      {
        idevDetachDevice(udid);
      }
    }

    public unsafe void Watch()
    {
      ios_detection_startIDeviceWatcherOfType(m_detector);
      GC.KeepAlive(this);
    }

    public unsafe void Cancel()
    {
      ios_detection_stopIDeviceWatcherOfType(m_detector);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Both branches call ReleaseHandle, so explicit disposal and finalizer-style calls behave
    /// alike.
    /// </summary>
    protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
      if (disposing)
      {
        ReleaseHandle();
        return;
      }
      ReleaseHandle();
    }

    /// <summary>
    /// SuppressFinalize keeps any finalizer from running again after an explicit Dispose.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }
  }
}
