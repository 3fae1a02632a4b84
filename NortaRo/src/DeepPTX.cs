/*
 * Carries the state of a scanner whose data is XOR-encoded: a native 9-byte block, a key table, a
 * decoded buffer, the next chunk and last decoded block positions, header strings and search
 * flags. encodeToDictionary and initWithDictionary copy that state to and from a property-list
 * dictionary under matching keys. unxor decodes bytes in place with the key table, and genXorDelta
 * solves for a step value. The native block is owned here and freed by releaseBlock.
 */
using Claunia.PropertyList;
using System;
using System.Runtime.InteropServices;

namespace NortaRo
{
    internal partial class DeepPTX : DeepAbstract
    {
        public override unsafe NSDictionary encodeToDictionary()
        {
            NSDictionary dict = base.encodeToDictionary();
            // Exactly DeepPTXBlockSize bytes are copied out, so m_block must point to at least
            // that many bytes when encoding.
            byte[] array = new byte[DeepPTX.DeepPTXBlockSize];
            Marshal.Copy((IntPtr)((void*)this.m_block), array, 0, DeepPTX.DeepPTXBlockSize);
            dict["block"] = NSObject.Wrap(array);
            byte[] xor = this.xxor;
            if (xor != null)
            {
                dict["xxor"] = NSObject.Wrap(xor);
            }
            byte[] unxored = this.buffer_unxored;
            if (unxored != null)
            {
                dict["buffer_unxored"] = NSObject.Wrap(unxored);
            }
            // Numeric state and flags are always written, while the four header strings are
            // written only when non-empty, so on restore a string left out keeps its current
            // value.
            dict["nextchunk"] = NSObject.Wrap(this.m_nextchunk);
            // Written as a signed 64-bit number and cast back to ulong on load, which keeps its
            // bits unchanged.
            dict["lastUnxoredBlock"] = NSObject.Wrap((long)this.m_lastUnxoredBlock);
            dict["xor_type"] = NSObject.Wrap(this.xor_type);
            dict["blockCount"] = NSObject.Wrap(this.m_blockCount);
            dict["version"] = NSObject.Wrap(this.m_version);
            if (!string.IsNullOrEmpty(this.fileName))
            {
                dict["fileName"] = NSObject.Wrap(this.fileName);
            }
            if (!string.IsNullOrEmpty(this.fileType))
            {
                dict["fileType"] = NSObject.Wrap(this.fileType);
            }
            if (!string.IsNullOrEmpty(this.fileVersion))
            {
                dict["fileVersion"] = NSObject.Wrap(this.fileVersion);
            }
            if (!string.IsNullOrEmpty(this.productName))
            {
                dict["productName"] = NSObject.Wrap(this.productName);
            }
            dict["is_be"] = NSObject.Wrap(this.is_be);
            dict["searchPTX"] = NSObject.Wrap(this.searchPTX);
            dict["searchPTXP"] = NSObject.Wrap(this.searchPTXP);
            dict["searchPTS"] = NSObject.Wrap(this.searchPTS);
            dict["searchPTF"] = NSObject.Wrap(this.searchPTF);
            GC.KeepAlive(this);
            return dict;
        }

        public override unsafe void initWithDictionary(NSDictionary dic)
        {
            NSObject obj = null;
            // Base state is restored first; a null dictionary then leaves this class's fields as
            // they are.
            base.initWithDictionary(dic);
            if (dic != null)
            {
                obj = null;
                if (dic.TryGetValue("block", out obj))
                {
                    // The saved bytes go into the existing native block, so m_block must already
                    // be allocated and the saved array must hold at least DeepPTXBlockSize bytes.
                    Marshal.Copy((byte[])obj.ToObject(), 0, (IntPtr)((void*)this.m_block), DeepPTX.DeepPTXBlockSize);
                }
                if (dic.TryGetValue("xxor", out obj))
                {
                    this.xxor = (byte[])obj.ToObject();
                }
                if (dic.TryGetValue("buffer_unxored", out obj))
                {
                    this.buffer_unxored = (byte[])obj.ToObject();
                }
                if (dic.TryGetValue("nextchunk", out obj))
                {
                    this.m_nextchunk = ((NSNumber)obj).ToLong();
                }
                if (dic.TryGetValue("lastUnxoredBlock", out obj))
                {
                    this.m_lastUnxoredBlock = (ulong)((NSNumber)obj).ToLong();
                }
                if (dic.TryGetValue("xor_type", out obj))
                {
                    this.xor_type = (byte)((NSNumber)obj);
                }
                if (dic.TryGetValue("blockCount", out obj))
                {
                    this.m_blockCount = (uint)((NSNumber)obj);
                }
                if (dic.TryGetValue("version", out obj))
                {
                    this.m_version = (byte)((NSNumber)obj);
                }
                if (dic.TryGetValue("fileName", out obj))
                {
                    this.fileName = (string)obj.ToObject();
                }
                if (dic.TryGetValue("fileType", out obj))
                {
                    this.fileType = (string)obj.ToObject();
                }
                if (dic.TryGetValue("fileVersion", out obj))
                {
                    this.fileVersion = (string)obj.ToObject();
                }
                if (dic.TryGetValue("productName", out obj))
                {
                    this.productName = (string)obj.ToObject();
                }
                if (dic.TryGetValue("is_be", out obj))
                {
                    this.is_be = ((NSNumber)obj).ToBool();
                }
                if (dic.TryGetValue("searchPTX", out obj))
                {
                    this.searchPTX = ((NSNumber)obj).ToBool();
                }
                if (dic.TryGetValue("searchPTS", out obj))
                {
                    this.searchPTS = ((NSNumber)obj).ToBool();
                }
                if (dic.TryGetValue("searchPTF", out obj))
                {
                    this.searchPTF = ((NSNumber)obj).ToBool();
                }
                if (dic.TryGetValue("searchPTXP", out obj))
                {
                    this.searchPTXP = ((NSNumber)obj).ToBool();
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Searches n from 0 to 255 for the first value whose product with mul, modulo 256, equals
        /// xor_value, and returns n or its negation truncated to a byte. For xor_value 6 and mul 3,
        /// the match is n = 2, which gives 2, or 254 when negative. If nothing matches, as with an
        /// even mul and an odd xor_value, it returns 0, the same result as a match at n = 0.
        /// </summary>
        public byte genXorDelta(byte xor_value, byte mul, [MarshalAs(UnmanagedType.U1)] bool negative)
        {
            ushort n = 0;
            do
            {
                if ((n * mul & 255) == xor_value)
                {
                    int delta;
                    if (negative)
                    {
                        delta = -n;
                    }
                    else
                    {
                        delta = n;
                    }
                    return (byte)delta;
                }
                n += 1;
            }
            while (n < 256);
            return 0;
        }

        /// <summary>
        /// XORs every byte from buffer_pos to the end with a key byte picked by its file position,
        /// advancing file_pos once per byte. With xor_type 1 the index is the position's low byte,
        /// so the key repeats every 256 bytes; otherwise it is bits 12 to 19, so one key byte
        /// covers each 4096-byte span. For example, file_pos 0x1234 gives index 0x34 under type 1
        /// and 0x01 otherwise. xxor needs 256 entries, and a buffer_pos past the end changes
        /// nothing.
        /// </summary>
        public void unxor(byte[] buffer, ulong file_pos, int buffer_pos)
        {
            int pos = buffer_pos;
            int last = buffer.Length - 1;
            if (buffer_pos <= last)
            {
                while (true)
                {
                    ulong index;
                    if (this.xor_type == 1)
                    {
                        index = (file_pos & 255UL);
                    }
                    else
                    {
                        index = (file_pos >> 12 & 255UL);
                    }
                    buffer[pos] = (byte)(this.xxor[(byte)index] ^ buffer[pos]);
                    file_pos += 1UL;
                    if (pos == last)
                    {
                        break;
                    }
                    pos++;
                }
            }
        }

        private void delete()
        {
            this.releaseBlock();
        }

        /// <summary>
        /// Nulls m_block after freeing it, so later calls from delete or Dispose skip the free.
        /// </summary>
        private unsafe void releaseBlock()
        {
            byte* block = this.m_block;
            if (block != null)
            {
                Module1.delete(block, 1UL);
                this.m_block = null;
            }
        }

        /// <summary>
        /// The block is released before base cleanup, and the finally block runs the base with the
        /// same disposing flag even if the release throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                try
                {
                    this.releaseBlock();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    this.releaseBlock();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        public bool searchPTX;

        public bool searchPTXP;

        public bool searchPTS;

        public bool searchPTF;

        static DeepPTX()
        {
            // xor_len matches the 256 key indexes unxor can produce; the block size fixes how many
            // native bytes are serialized.
            DeepPTX.xor_len = 256;
            DeepPTX.DeepPTXBlockSize = 9;
        }

        private static int DeepPTXBlockSize;

        private unsafe byte* m_block;

        private long m_nextchunk;

        private ulong m_lastUnxoredBlock;

        private byte[] xxor;

        private byte[] buffer_unxored;

        private byte xor_type;

        private byte xor_value;

        private byte xor_delta;

        private static ushort xor_len;

        private uint m_blockCount;

        private byte m_version;

        private bool is_be;

        private string fileName;

        private string fileType;

        private string fileVersion;

        private string productName;
    }
}
