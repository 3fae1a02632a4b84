/*
 * Scans a partition for a signature by reading bytes relative to a block number and freeing three
 * native structures on disposal. Either constructor runs commonInit, and if that throws, the base
 * disposal runs so a half-built object still releases what the base holds. Disposal releases the
 * native structures first and then always reaches the base Dispose, even if the release throws.
 */
using System;
using System.Runtime.InteropServices;
using Claunia.PropertyList;

namespace NortaRo;

internal partial class DeepRefsPartition : DeepAbstract
{
	private unsafe _refs_pscan_t_* m_pscan;

	private unsafe _apc_bench_t_* m_bench;

	private unsafe _refs_pscan_hops_t_* m_hops;

	private PartitionScanner m_pscanScanner;

	/// <summary>
	/// The partition scanner variant passes a null deep scanner and block 0 to the base.
	/// </summary>
	public DeepRefsPartition(PartitionScanner scanner)
		: base(null, 0uL)
	{
		m_pscanScanner = scanner;
		var initialized = false;
		try
		{
			commonInit();
			initialized = true;
		}
		finally
		{
			if (!initialized)
			{
				base.Dispose(true);
			}
		}
	}

	public DeepRefsPartition(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
		m_pscanScanner = null;
		var initialized = false;
		try
		{
			commonInit();
			initialized = true;
		}
		finally
		{
			if (!initialized)
			{
				base.Dispose(true);
			}
		}
	}

	private void ReleaseManaged()
	{
		ReleaseNative();
	}

	private unsafe void ReleaseNative()
	{
		// m_hops alone decides whether the three blocks are freed, and every pointer is set to
		// null afterwards, so a second call does nothing. The 4376 bytes of pressure match the
		// sizes deleted: 80 + 24 + 4272.
		if (m_hops != null)
		{
			GC.RemoveMemoryPressure(4376L);
			Module1.delete(m_hops, 80uL);
			m_hops = null;
			Module1.delete(m_bench, 24uL);
			m_bench = null;
			Module1.delete(m_pscan, 4272uL);
			m_pscan = null;
		}
	}

	public override NSDictionary encodeToDictionary()
	{
		return base.encodeToDictionary();
	}

	public override void initWithDictionary(NSDictionary dic)
	{
		base.initWithDictionary(dic);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
	{
		// The start offset is blocksize times nblock, so blocksize 4096 and nblock 3 read from
		// byte 12288. The call succeeds when ScanBytes returns non-null.
		return ScanBytes(0L, (ulong)scanner.blocksize * nblock, (ulong)size, buffer) != null;
	}

	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				ReleaseManaged();
			}
			finally
			{
				base.Dispose(true);
			}
			return;
		}
		try
		{
			ReleaseNative();
		}
		finally
		{
			base.Dispose(false);
		}
	}
}
