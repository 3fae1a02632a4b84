/*
 * Owns a native zlib stream and an output buffer, both null after construction, with CHUNK_SIZE at
 * 65535 and SMALL_CHUNK_SIZE at 0. Disposing ends and frees whichever of them is set, then
 * disposes the base.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NortaRo
{
	internal partial class DeepDMF : DeepAbstract
	{
		protected unsafe z_stream_s* z_strm;
		protected unsafe byte* out_buf;
		protected uint SMALL_CHUNK_SIZE;
		protected uint CHUNK_SIZE;

		public unsafe DeepDMF(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			bool flag = false;
			try
			{
				z_strm = null;
				out_buf = null;
				SMALL_CHUNK_SIZE = 0u;
				CHUNK_SIZE = 65535u;
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		private void Destroy()
		{
			ReleaseNative();
		}

		private unsafe void ReleaseNative()
		{
			z_stream_s* a = z_strm;
			if (a != null)
			{
				// inflateEnd releases the stream's internal state, so it must run before the
				// struct itself is deleted.
				Module1.inflateEnd(a);
				Module1.delete(z_strm, 88uL);
				z_strm = null;
			}
			byte* a2 = out_buf;
			if (a2 != null)
			{
				Module1.delete(a2, 1uL);
				out_buf = null;
			}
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
				base.Dispose(A_0);
			}
		}
	}
}
