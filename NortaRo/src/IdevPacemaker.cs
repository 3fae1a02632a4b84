/*
 * Keeps a device session alive while a scan runs. It holds the scan result only weakly, and it
 * keeps the device handle and its id. Watch enters lockdown, sets a reporting deadline and starts
 * a repeating timer that calls PingDevice.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace NortaRo;

internal partial class IdevPacemaker
{
	private WeakReference m_scan;

	private Timer m_timer;

	private ulong m_reportAfter;

	private string m_deviceUdid;

	private IdevDeviceHandle m_amDevice;

	public IdevPacemaker(ScannerRezult scan, string udid, IdevDeviceHandle device)
	{
		m_scan = new WeakReference(scan);
		m_deviceUdid = udid;
		m_amDevice = device;
	}

	public void Watch()
	{
		var device = m_amDevice;
		// Without an open handle no timer is created and only a log line is written.
		if (device != null && !device.IsClosed)
		{
			m_amDevice.EnterLockdown();
			Module1.jiz("[iOS] Start pacemaker for {0}.", new object[1] { m_deviceUdid });
			// The deadline is in Stopwatch ticks, 30 seconds from now. At a frequency of
			// 10,000,000 ticks per second, 300,000,000 ticks are added.
			m_reportAfter = (ulong)Stopwatch.GetTimestamp() + (ulong)(Stopwatch.Frequency * 30L);
			TimerCallback callback = PingDevice;
			// The first ping comes after 5000 ms and the pings then repeat every 5000 ms.
			m_timer = new Timer(callback, null, 5000, 5000);
		}
		else
		{
			Module1.jiz("[iOS] No device handle, don't start pacemaker for {0}.", new object[1] { m_deviceUdid });
			GC.KeepAlive(this);
		}
	}
}
