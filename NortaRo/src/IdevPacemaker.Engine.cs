using System;
using System.Diagnostics;
using System.Threading;

namespace NortaRo;

internal partial class IdevPacemaker : IDisposable
{
	/// <summary>
	/// Checks that the device is still there while its scan runs; once it is gone (or the scan is
	/// finished) the timer stops, and a lost device cancels the scan.
	/// </summary>
	private void PingDevice(object state)
	{
		var scan = m_scan.Target as ScannerRezult;
		var device = m_amDevice;
		if (scan == null || scan.completed)
		{
			Stop();
			return;
		}
		if (device == null || device.IsClosed || device.IsInvalid || !device.IsInLockdown)
		{
			Module1.jiz("[iOS] Device {0} is gone, the scan stops.", new object[1] { m_deviceUdid });
			Stop();
			scan.isCancelled = true;
			return;
		}
		if ((ulong)Stopwatch.GetTimestamp() >= m_reportAfter)
		{
			Module1.jiz("[iOS] Device {0} still answers.", new object[1] { m_deviceUdid });
			m_reportAfter = (ulong)Stopwatch.GetTimestamp() + (ulong)(Stopwatch.Frequency * 30L);
		}
	}

	public void Stop()
	{
		Timer timer = Interlocked.Exchange(ref m_timer, null);
		timer?.Dispose();
	}

	public void Dispose()
	{
		Stop();
	}
}
