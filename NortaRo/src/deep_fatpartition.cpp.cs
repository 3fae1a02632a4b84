/*
 * Tracks a detection count and the last VBR position for a DeepAbstract subclass. Only the
 * position is saved to and restored from a property-list dictionary, and the signature scan passes
 * ScanBytes a block number scaled by the block size.
 */
using Claunia.PropertyList;
using System;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal class DeepFatPartition : DeepAbstract
	{
		public int m_detected;
		public ulong m_lastVbrPosition;
		public DeepFatPartition(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			m_detected = 0;
			m_lastVbrPosition = 0uL;
		}

		public override NSDictionary encodeToDictionary()
		{
			NSDictionary dict = base.encodeToDictionary();
			// The unsigned position is stored as a signed long; the ulong cast when reading turns
			// it back into the same value.
			dict["m_lastVbrPosition"] = NSObject.Wrap((long)m_lastVbrPosition);
			GC.KeepAlive(this);
			return dict;
		}

		public override void initWithDictionary(NSDictionary dic)
		{
			NSObject value = null;
			base.initWithDictionary(dic);
			if (dic != null)
			{
				value = null;
				if (dic.TryGetValue("m_lastVbrPosition", out value))
				{
					m_lastVbrPosition = (ulong)((NSNumber)value).ToLong();
				}
				GC.KeepAlive(this);
			}
		}

		public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
		{
			return ScanBytes(0L, (ulong)scanner.blocksize * nblock, (ulong)size, buffer) != null;
		}
	}
}
