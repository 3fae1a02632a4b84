/*
 * ExfatLoop owns a native scan-loop pointer along with an offset and a sector size. Their setters
 * return the loop, so calls chain as collectFiles does, and disposing the loop scraps and deletes
 * the native pointer. ExfatSpindle gathers a session, a sentry, a disk-image pointer and an
 * offset, again through setters that return the object for chaining.
 */
using Claunia.PropertyList;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NortaRo
{
	internal partial class ExfatLoop : IDisposable
	{
		private ExfatSession m_sess;
		private ulong offset;
		private ulong sectorSize;
		private unsafe _exfat_xscan_loop_t_* m_lp;
		private bool m_stepFirst;
		private void Destroy()
		{
			ReleaseNative();
		}

		/// <summary>
		/// Like the other release methods, this checks for null and clears m_lp, so it
		/// may run more than once.
		/// </summary>
		private unsafe void ReleaseNative()
		{
			if (m_lp != null)
			{
				Module1.scrap__exfat_xscan_loop(m_lp);
				Module1.delete(m_lp, 80uL);
				m_lp = null;
			}
			GC.KeepAlive(this);
		}

		public ExfatLoop setOffset(ulong v)
		{
			offset = v;
			return this;
		}

		public ExfatLoop setSectorSize(ulong v)
		{
			sectorSize = v;
			return this;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			if (A_0)
			{
				ReleaseNative();
			}
			else
			{
				ReleaseNative();
			}
		}

		/// <summary>
		/// SuppressFinalize follows the release, so the runtime does not finalize this object
		/// afterwards.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
	internal class ExfatSpindle
	{
		private ExfatSession m_sess;
		private unsafe _apc_sentry_t_* m_sentry;
		private unsafe TSK_IMG_INFO* m_tskImg;
		private ulong m_offset;
		/// <summary>
		/// Only the session is given here; the sentry and image start null and the offset 0 until
		/// the setters run.
		/// </summary>
		public unsafe ExfatSpindle(ExfatSession sess)
		{
			m_sess = sess;
			m_sentry = null;
			m_tskImg = null;
			m_offset = 0uL;
		}

		public unsafe ExfatSpindle setSentry(_apc_sentry_t_* v)
		{
			m_sentry = v;
			return this;
		}

		public ExfatSpindle setOffset(ulong v)
		{
			m_offset = v;
			return this;
		}

		public unsafe ExfatSpindle setTskImg(TSK_IMG_INFO* v)
		{
			m_tskImg = v;
			return this;
		}
	}
}
