/*
 * Saves and restores a deep ZPR scan's resume state through a property-list dictionary: chunk
 * position, last chunk id, parse state, search flags and a fixed-size native byte block.
 * encodeToDictionary adds each field under a key equal to its name on top of the base class's
 * entries. initWithDictionary reads the same keys back, so the two methods must change together.
 * Disposal hands the native block to Cg.delete before the base Dispose runs.
 */
using Claunia.PropertyList;
using System;
using System.Runtime.InteropServices;

namespace NortaRo
{
    unsafe internal partial class DeepZPR : DeepAbstract
    {
        /// <summary>
        /// Byte count copied out of and back into m_block. It is static and writable, so changing
        /// it affects the save and restore of every instance.
        /// </summary>
        public static int DeepZPRBlockSize = 14;
        public bool searchZPR;
        public bool searchZBR;

        private ZprParseState m_parse_state;
        private byte* m_block;
        private int m_nextchunk;
        private bool isZPR;
        private UInt16 m_lastChunkId;

        void __del_refs() {
            __del_refs_internal();
        }

        /// <summary>
        /// Clears m_block after passing it to Cg.delete, so a second call finds null and does
        /// nothing.
        /// </summary>
        void __del_refs_internal() {
            byte* block = m_block;
            if (block != null) {
                Cg.delete(block, 1);
                m_block = null;
            }
        }

        public override NSDictionary encodeToDictionary() {
            NSDictionary dic = base.encodeToDictionary();

            NSNumber m_nextchunk_obj = NSNumber.Wrap(m_nextchunk);
            dic["m_nextchunk"] = m_nextchunk_obj;

            NSNumber m_lastChunkId_obj = NSNumber.Wrap(m_lastChunkId);
            dic["m_lastChunkId"] = m_lastChunkId_obj;

            // The enum is stored as its int value and read back through ToLong with a cast, so
            // renumbering ZprParseState would misread saved dictionaries.
            NSNumber _parse_state_obj = NSNumber.Wrap((int)m_parse_state);
            dic["m_parse_state"] = _parse_state_obj;

            byte[] valueArray = new byte[DeepZPRBlockSize];
            Marshal.Copy((IntPtr)m_block, valueArray, 0, DeepZPRBlockSize);
            NSData _block = NSObject.Wrap(valueArray);
            dic["m_block"] = _block;

            // searchZPR
            NSNumber searchZPR_obj = NSObject.Wrap(searchZPR);
            dic["searchZPR"] = searchZPR_obj;

            // searchZBR
            NSNumber searchZBR_obj = NSObject.Wrap(searchZBR);
            dic["searchZBR"] = searchZBR_obj;

            // isZPR
            NSNumber isZPR_obj = NSObject.Wrap(isZPR);
            dic["isZPR"] = isZPR_obj;

            // Keeps this instance reachable until after the copy out of m_block.
            GC.KeepAlive(this);
            return dic;
        }

        /// <summary>
        /// Each key is optional. A missing key, or a null dic, leaves that field at its current
        /// value.
        /// </summary>
        public override void initWithDictionary(NSDictionary dic) {
            base.initWithDictionary(dic);

            NSObject obj = null;

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("m_lastChunkId", out obj)) {
                    m_lastChunkId = (ushort)(NSNumber)obj;
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("m_nextchunk", out obj)) {
                    m_nextchunk = (int)((NSNumber)obj).ToLong();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("m_parse_state", out obj)) {
                    m_parse_state = (ZprParseState)((NSNumber)obj).ToLong();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("m_block", out obj)) {
                    byte[] valueArray = (byte[])obj.ToObject();
                    // Copies exactly DeepZPRBlockSize bytes into the existing native block.
                    // Marshal.Copy throws if the stored data is shorter than that.
                    Marshal.Copy(valueArray, 0, (IntPtr)m_block, DeepZPRBlockSize);
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("searchZPR", out obj)) {
                    searchZPR = ((NSNumber)obj).ToBool();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("searchZBR", out obj)) {
                    searchZBR = ((NSNumber)obj).ToBool();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("isZPR", out obj)) {
                    isZPR = ((NSNumber)obj).ToBool();
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Both branches release the block first. The finally makes sure base.Dispose still runs
        /// with the same flag even if the release throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0) {
            if (A_0) {
                try {
                    __del_refs_internal();
                } finally {
                    base.Dispose(true);
                }
            } else {
                try {
                    __del_refs_internal();
                } finally {
                    base.Dispose(false);
                }
            }
        }
    }
}
