using System;
using System.Runtime.InteropServices;
using System.Text;
using Claunia.PropertyList;

namespace NortaRo
{
  public sealed partial class IdevDetector
  {
    public unsafe IdevDetector()
    {
      m_onAttach = OnNativeAttach;
      m_onDetach = OnNativeDetach;
      m_detector = ios.detection.Detection.Create(
        Marshal.GetFunctionPointerForDelegate(m_onAttach),
        Marshal.GetFunctionPointerForDelegate(m_onDetach));
    }

    ~IdevDetector()
    {
      Dispose(false);
    }

    private static unsafe void ios_detection_startIDeviceWatcherOfType(ios.detection.iOSDeviceDetector* detector)
    {
      ios.detection.Detection.Start(detector);
    }

    private static unsafe void ios_detection_stopIDeviceWatcherOfType(ios.detection.iOSDeviceDetector* detector)
    {
      ios.detection.Detection.Stop(detector);
    }

    /// <summary>
    /// Stops and frees the native watcher once; later calls find it gone.
    /// </summary>
    private unsafe void ReleaseHandle()
    {
      ios.detection.iOSDeviceDetector* detector = m_detector;
      m_detector = null;
      if (detector != null)
      {
        ios.detection.Detection.Stop(detector);
        ios.detection.Detection.Destroy(detector);
      }
    }

    private static unsafe string FromUtf8(sbyte* s)
    {
      return s == null ? null : new string(s, 0, Length(s), Encoding.UTF8);
    }

    private static unsafe int Length(sbyte* s)
    {
      int n = 0;
      while (s[n] != 0) n++;
      return n;
    }

    /// <summary>
    /// Reads a native std::string (MSVC layout: 16-byte inline buffer or pointer, then size and
    /// capacity).
    /// </summary>
    private static unsafe string FromStdString(std.ct* str)
    {
      if (str == null) return null;
      byte* p = (byte*)str;
      ulong size = *(ulong*)(p + 16);
      ulong capacity = *(ulong*)(p + 24);
      byte* data = capacity >= 16 ? *(byte**)p : p;
      return Encoding.UTF8.GetString(data, (int)size);
    }

    private unsafe void OnNativeAttach(ios.detection.Device* info, void* amDevice)
    {
      if (info == null) return;
      string udid = FromUtf8(info->udid);
      var dict = new NSDictionary();
      dict["udid"] = NSObject.Wrap(udid ?? "");
      if (info->name != null) dict["displayName"] = NSObject.Wrap(FromUtf8(info->name));
      if (info->productType != null) dict["productType"] = NSObject.Wrap(FromUtf8(info->productType));
      if (info->productVersion != null) dict["os.version"] = NSObject.Wrap(FromUtf8(info->productVersion));
      if (info->serialNumber != null) dict["serialNumber"] = NSObject.Wrap(FromUtf8(info->serialNumber));
      dict["paired"] = new NSNumber(info->paired != 0);
      dict["backup.willEncrypt"] = new NSNumber(info->willEncrypt != 0);
      raise_OnAttach(udid, dict, (nint)amDevice);
    }

    private unsafe void OnNativeDetach(std.ct* udid)
    {
      raise_OnDetach(FromStdString(udid));
    }
  }
}
