using Claunia.PropertyList;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NortaRo
{
	internal partial class DeepExfat : DeepAbstract
	{
		/// <summary>
		/// Disposed only when disposing explicitly, after the base object.
		/// </summary>
		private readonly ExfatSession m_ownSess;
		private ExfatSession m_sess;
		private unsafe _exfat_deepscan_t_* m_dscan;
		private void Destroy()
		{
			ReleaseNative();
		}

		private unsafe void ReleaseNative()
		{
			_exfat_deepscan_t_* ptr = m_dscan;
			if (ptr != null)
			{
				// The first 8 bytes of the scan struct are read before it is scrapped and deleted,
				// since the struct is gone afterwards; that value is then passed to
				// disownSafely__exfat_session.
				long num = *(long*)ptr;
				Module1.scrap__exfat_deepscan(ptr);
				Module1.delete(m_dscan, 1072uL);
				Module1.disownSafely__exfat_session(num);
				m_dscan = null;
			}
		}

		public ExfatSession session()
		{
			return m_sess;
		}

		public unsafe void makeReadyWithTskFs(TSK_FS_INFO* fs)
		{
			Module1.makeReadyWithTskFs__exfat_deepscan(m_dscan, fs);
			GC.KeepAlive(this);
		}

		public void collectFiles(ExfatLoop lp)
		{
			// Roles 4, offset 0 and 512-byte sectors; each setter returns the loop so the calls
			// chain.
			lp.setRoles(4u).setOffset(0uL).setSectorSize(512uL);
			GC.KeepAlive(this);
		}

		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			try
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
			finally
			{
				// Nested finally blocks, so the owned session is disposed even if base disposal
				// throws.
				try
				{
					base.Dispose(A_0);
				}
				finally
				{
					if (A_0)
					{
						m_ownSess.Dispose();
					}
				}
			}
		}
	}
}
