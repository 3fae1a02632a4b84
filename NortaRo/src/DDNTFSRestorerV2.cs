/*
 * Saves and restores scan and restore state through property-list dictionaries, and frees native
 * buffers on disposal. Each encodeToDictionary gets a dictionary from its base and then adds its
 * own fields under string keys. The matching initWithDictionary lets the base read first, then
 * copies back each key it finds and leaves a field unchanged when its key is absent. DeepAAC and
 * DeepAMR get a buffer from Module1.@new in the constructor and zero it, copy it into NSData on
 * save and back on load, and free it in __del_refs_internal before the base Dispose runs.
 * QuickNTFS and QuickEXT4 only carry where a partition lies in the image.
 */
using System;
using Claunia.PropertyList;
using System.Runtime.InteropServices;

namespace NortaRo
{
    unsafe internal partial class DDNTFSRestorerV2 : AbstractRestorer, IDisposable
    {
        /// <summary>
        /// Saved in the dictionary so a restore can resume from this offset.
        /// </summary>
        private UInt64 m_offset;
        /// <summary>
        /// These native pointers and lastAF are not written by encodeToDictionary, so a restore
        /// from a saved dictionary brings back m_offset and whatever the base saves, and nothing
        /// else.
        /// </summary>
        private AbstractFile lastAF;
        private TskDiskReader* rd;
        private NtfsFileReader* lastReader;

        /// <summary>
        /// Forwards to the same cleanup that both Dispose paths run.
        /// </summary>
        void __del_refs() {
            __del_refs_internal();
        }

        /// <summary>
        /// Takes the base's dictionary and adds the offset under "m_offset". For example, an offset
        /// of 9223372036854775808 (2^63) is stored as -9223372036854775808, and initWithDictionary
        /// turns it back into 9223372036854775808.
        /// </summary>
        public override NSDictionary encodeToDictionary() {
            var dict = base.encodeToDictionary();
            // If the base returns no dictionary, a new one is made so m_offset is always written.
            if (dict == null) {
                dict = new NSDictionary();
            }

            // The value is stored as a signed long. initWithDictionary casts it back to ulong,
            // which gives the same 64 bits.
            var m_offset_obj = NSNumber.Wrap((long)m_offset);
            dict["m_offset"] = m_offset_obj;

            // Keeps this object reachable until the dictionary is built, so it cannot be collected
            // and finalized while the method still reads its fields. The same call ends the other
            // methods below.
            GC.KeepAlive(this);
            return dict;
        }

        /// <summary>
        /// The base reads its keys first. A null dictionary does nothing beyond the base call. A
        /// missing "m_offset" key keeps the current offset.
        /// </summary>
        public override void initWithDictionary(NSDictionary dic) {
            NSObject obj = null;
            base.initWithDictionary(dic);
            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("m_offset", out obj)) {
                    // The cast expects an NSNumber, so any other stored type throws
                    // InvalidCastException. A stored -1 becomes 18446744073709551615.
                    m_offset = (ulong)((NSNumber)obj).ToLong();
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Both paths do the same work, so the native readers are released whichever way disposal
        /// happens.
        /// </summary>
        new protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0) {
            if (A_0) {
                __del_refs_internal();
            } else {
                __del_refs_internal();
            }
        }

        /// <summary>
        /// Because this Dispose is declared with new, a call through an AbstractRestorer-typed
        /// reference runs the base version. A call through IDisposable maps to this one, because
        /// the class lists the interface again. SuppressFinalize stops a finalizer from running the
        /// cleanup a second time.
        /// </summary>
        new public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);

            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Where an NTFS partition lies in the device image and the object that analyses it.
    /// </summary>
    unsafe internal class QuickNTFS
    {
        public AbstractFileSystem afs;                 /* analize object for the filesystem */
        /// <summary>
        /// A raw pointer with no Dispose in this class, so nothing here releases it.
        /// </summary>
        public TSK_IMG_INFO* m_tskImg;
        /// <summary>
        /// Together with m_partLength, this gives the byte range of the partition. For example,
        /// offset 1048576 and length 2097152 cover bytes 1048576 to 3145727 of the device.
        /// </summary>
        public ulong m_partOffset;                     /* the offset in device, where partition data begins */
        public ulong m_partLength;                     /* length of partition */
    }

    /// <summary>
    /// The same layout as QuickNTFS, used for EXT4 partitions.
    /// </summary>
    unsafe internal class QuickEXT4
    {
        public AbstractFileSystem afs;                 /* analize object for the filesystem */
        /// <summary>
        /// Same roles as the QuickNTFS fields: the image pointer, then the partition's start offset
        /// and length in bytes.
        /// </summary>
        public TSK_IMG_INFO* m_tskImg;
        public ulong m_partOffset;                     /* the offset in device, where partition data begins */
        public ulong m_partLength;                     /* length of partition */
    }

    unsafe internal partial class Deep1CD : DeepAbstract
    {
        /// <summary>
        /// Passes the scanner and block straight to the base; this constructor sets no state of its
        /// own.
        /// </summary>
        public Deep1CD(DeepScanner scanner, ulong block) : base(scanner, block) { }
    }

    unsafe internal partial class Deep3DM : DeepAbstract
    {
        /// <summary>
        /// Not set by the constructor, so it starts as null.
        /// </summary>
        public byte* fLocation;
        public Deep3DM(DeepScanner scanner, ulong block) : base(scanner, block) { }
    }

    unsafe internal partial class Deep7Z : DeepAbstract
    {
        public Deep7Z(DeepScanner scanner, ulong block) : base(scanner, block) { }
    }

    unsafe internal partial class DeepAA : DeepAbstract
    {
        public DeepAA(DeepScanner scanner, ulong block) : base(scanner, block) { }
    }

    /// <summary>
    /// Scan state for AAC, MPEG audio and MP3. The search flags choose the formats, the is flags
    /// record which one matched, and the tag strings name the recovered file.
    /// </summary>
    unsafe internal partial class DeepAAC : DeepAbstract
    {
        /// <summary>
        /// This many bytes of m_aac_block are saved and restored, so the native buffer must hold at
        /// least this many bytes.
        /// </summary>
        public static int DeepAACBlockSize = 10;

        /// <summary>
        /// Saved and restored under keys that match the field names, like the three is flags below.
        /// </summary>
        public bool searchAAC;
        public bool searchMPA;
        public bool searchMP3;

        public bool isAAC;
        public bool isMPA;
        public bool isMP3;

        /// <summary>
        /// Native buffer of DeepAACBlockSize bytes. It is zeroed in the constructor, and
        /// __del_refs_internal sets it to null after freeing.
        /// </summary>
        private byte* m_aac_block;
        private int m_nextchunk;

        /// <summary>
        /// Saved under "frameCount" without the m_ prefix. The same holds for the header,
        /// first-frame, ID3 and Xing fields below, while m_aac_block and m_nextchunk keep the
        /// prefix.
        /// </summary>
        private int m_frameCount;

        private UInt32 m_adtsFixedHeader;

        /// <summary>
        /// The two enum fields are stored as their int value.
        /// </summary>
        private MPAVersion m_firstFrameVersion;
        private MPALayer m_firstFrameLayer;
        private UInt32 m_firstFrameBitrate;
        private UInt32 m_firstFrameSamplesPerSec;

        private UInt32 m_ID3FrameSize;

        private UInt32 m_xingNumberOfFrames;
        private UInt32 m_xingFileSize;

        /// <summary>
        /// A tag string that is null is left out of the dictionary, so on restore that field keeps
        /// its current value.
        /// </summary>
        private String m_Title;
        /// <summary>
        /// The five tag strings feed makeFileNameByMeta and are saved only when not null.
        /// </summary>
        private String m_Artist;
        private String m_Album;
        private String m_Year;
        private String m_Comment;

        /// <summary>
        /// The buffer size comes from DeepAACBlockSize here, and every later copy reads that static
        /// field again, so the field and the buffer must agree. Zeroing means a save before any
        /// scan writes 10 zero bytes.
        /// </summary>
        public DeepAAC(DeepScanner scanner, ulong block) : base(scanner, block) {
            m_aac_block = (byte*)Module1.@new((ulong)DeepAACBlockSize);
            new Span<byte>(m_aac_block, DeepAACBlockSize).Clear();
        }

        void __del_refs() {
            __del_refs_internal();
        }

        /// <summary>
        /// Frees the buffer only when it is set, so running this again after a free does nothing.
        /// </summary>
        void __del_refs_internal() {
            byte* aac_block = m_aac_block;
            if (aac_block != null) {
                Cg.delete(aac_block, 1);
                m_aac_block = null;
            }
        }

        /// <summary>
        /// Uses the base's dictionary without a null check, unlike the restorer above, so the base
        /// must return one here. Every key written here must be spelled the same way in
        /// initWithDictionary.
        /// </summary>
        public override NSDictionary encodeToDictionary() {
            NSDictionary dic = base.encodeToDictionary();

            byte[] valueArray = new byte[DeepAACBlockSize];
            // Copies native bytes into a managed array before wrapping, so m_aac_block must still
            // be set. This means saving after Dispose is not possible.
            Marshal.Copy((IntPtr)m_aac_block, valueArray, 0, DeepAACBlockSize);
            NSData _aac_block = NSObject.Wrap(valueArray);
            dic["m_aac_block"] = _aac_block;

            // m_nextchunk
            NSNumber m_nextchunk_obj = NSObject.Wrap(m_nextchunk);
            dic["m_nextchunk"] = m_nextchunk_obj;

            // frameCount
            NSNumber frameCount_obj = NSObject.Wrap(m_frameCount);
            dic["frameCount"] = frameCount_obj;

            // adtsFixedHeader
            NSNumber adtsFixedHeader_obj = NSObject.Wrap(m_adtsFixedHeader);
            dic["adtsFixedHeader"] = adtsFixedHeader_obj;

            // firstFrameVersion
            NSNumber firstFrameVersion_obj = NSObject.Wrap((int)m_firstFrameVersion);
            // initWithDictionary turns this int back into MPAVersion with a plain cast.
            dic["firstFrameVersion"] = firstFrameVersion_obj;

            // firstFrameLayer
            NSNumber firstFrameLayer_obj = NSObject.Wrap((int)m_firstFrameLayer);
            dic["firstFrameLayer"] = firstFrameLayer_obj;

            // firstFrameBitrate
            NSNumber firstFrameBitrate_obj = NSObject.Wrap(m_firstFrameBitrate);
            dic["firstFrameBitrate"] = firstFrameBitrate_obj;

            // firstFrameSamplesPerSec
            NSNumber firstFrameSamplesPerSec_obj = NSObject.Wrap(m_firstFrameSamplesPerSec);
            dic["firstFrameSamplesPerSec"] = firstFrameSamplesPerSec_obj;

            // ID3FrameSize
            NSNumber ID3FrameSize_obj = NSObject.Wrap(m_ID3FrameSize);
            dic["ID3FrameSize"] = ID3FrameSize_obj;

            // xingNumberOfFrames
            NSNumber xingNumberOfFrames_obj = NSObject.Wrap(m_xingNumberOfFrames);
            dic["xingNumberOfFrames"] = xingNumberOfFrames_obj;

            // xingFileSize
            NSNumber xingFileSize_obj = NSObject.Wrap(m_xingFileSize);
            dic["xingFileSize"] = xingFileSize_obj;

            // title
            var title = m_Title;
            if (title != null) {
                var title_obj = NSObject.Wrap(title);
                dic["title"] = title_obj;
            }

            // artist
            var artist = m_Artist;
            if (artist != null) {
                var artist_obj = NSObject.Wrap(artist);
                dic["artist"] = artist_obj;
            }

            // album
            var album = m_Album;
            if (album != null) {
                var album_obj = NSObject.Wrap(album);
                dic["album"] = album_obj;
            }

            // year
            var year = m_Year;
            if (year != null) {
                var year_obj = NSObject.Wrap(year);
                dic["year"] = year_obj;
            }

            // comment
            var comment = m_Comment;
            if (comment != null) {
                var comment_obj = NSObject.Wrap(comment);
                dic["comment"] = comment_obj;
            }

            // searchAAC
            NSNumber searchAAC_obj = NSObject.Wrap(searchAAC);
            dic["searchAAC"] = searchAAC_obj;

            // searchMPA
            NSNumber searchMPA_obj = NSObject.Wrap(searchMPA);
            dic["searchMPA"] = searchMPA_obj;

            // searchMP3
            NSNumber searchMP3_obj = NSObject.Wrap(searchMP3);
            dic["searchMP3"] = searchMP3_obj;

            // isAAC
            NSNumber isAAC_obj = NSObject.Wrap(isAAC);
            dic["isAAC"] = isAAC_obj;

            // isMPA
            NSNumber isMPA_obj = NSObject.Wrap(isMPA);
            dic["isMPA"] = isMPA_obj;

            // isMP3
            NSNumber isMP3_obj = NSObject.Wrap(isMP3);
            dic["isMP3"] = isMP3_obj;

            GC.KeepAlive(this);
            return dic;
        }

        /// <summary>
        /// Each key is read on its own, in a different order from the save; order does not matter
        /// because lookup is by name. A tag stored as anything other than a string throws at its
        /// cast.
        /// </summary>
        public override void initWithDictionary(NSDictionary dic) {
            base.initWithDictionary(dic);

            NSObject obj = null;

            if (dic != null) {
                obj = null;
                // A stored array longer than the buffer is cut off. For example, 12 stored bytes
                // give only the first 10.
                if (dic.TryGetValue("m_aac_block", out obj)) {
                    // The cast expects NSData, whose ToObject yields the byte array.
                    byte[] valueArray = (byte[])obj.ToObject();
                    // Exactly DeepAACBlockSize bytes are copied, so a stored array shorter than
                    // that throws.
                    Marshal.Copy(valueArray, 0, (IntPtr)m_aac_block, DeepAACBlockSize);
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("m_nextchunk", out obj)) {
                    m_nextchunk = (int)((NSNumber)obj);
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("frameCount", out obj)) {
                    m_frameCount = (int)((NSNumber)obj);
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("adtsFixedHeader", out obj)) {
                    m_adtsFixedHeader = (uint)((NSNumber)obj);
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("firstFrameVersion", out obj)) {
                    // The number is cast back to the enum without a range check.
                    m_firstFrameVersion = (MPAVersion)(int)((NSNumber)obj);
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("firstFrameLayer", out obj)) {
                    m_firstFrameLayer = (MPALayer)(int)((NSNumber)obj);
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("firstFrameBitrate", out obj)) {
                    m_firstFrameBitrate = (uint)((NSNumber)obj);
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("firstFrameSamplesPerSec", out obj)) {
                    m_firstFrameSamplesPerSec = (uint)((NSNumber)obj);
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("ID3FrameSize", out obj)) {
                    m_ID3FrameSize = (uint)((NSNumber)obj);
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("xingNumberOfFrames", out obj)) {
                    m_xingNumberOfFrames = (uint)((NSNumber)obj);
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("xingFileSize", out obj)) {
                    m_xingFileSize = (uint)((NSNumber)obj);
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("title", out obj)) {
                    m_Title = (String)obj.ToObject();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("artist", out obj)) {
                    m_Artist = (String)obj.ToObject();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("album", out obj)) {
                    m_Album = (String)obj.ToObject();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("year", out obj)) {
                    m_Year = (String)obj.ToObject();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("comment", out obj)) {
                    m_Comment = (String)obj.ToObject();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("searchAAC", out obj)) {
                    // A stored value that is not an NSNumber throws InvalidCastException here, as
                    // with every flag below.
                    searchAAC = ((NSNumber)obj).ToBool();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("searchMPA", out obj)) {
                    searchMPA = ((NSNumber)obj).ToBool();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("searchMP3", out obj)) {
                    searchMP3 = ((NSNumber)obj).ToBool();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("isAAC", out obj)) {
                    isAAC = ((NSNumber)obj).ToBool();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("isMPA", out obj)) {
                    isMPA = ((NSNumber)obj).ToBool();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("isMP3", out obj)) {
                    isMP3 = ((NSNumber)obj).ToBool();
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Builds a file name from tags in this order: artist_title; then artist or title joined
        /// with album; then that value or the album alone, joined with year; then that value alone;
        /// then the comment. Returns null when no tag is set. For example, artist "A" with album
        /// "B" gives "A_B", and album "B" with year "2" gives "B_2".
        /// </summary>
        string makeFileNameByMeta() {
            // Traces: artist "A", title "T", album "B" give "A_T". Title "T" with album "B" gives
            // "T_B". Artist "A" with year "Y" and no album gives "A_Y". Year "2" with only a
            // comment "C" gives "C".
            string res = null;
            var artist = m_Artist;
            if (artist != null) {
                var title = m_Title;
                if (title != null) {
                    var meta = String.Format("{0}_{1}", artist, title);
                    GC.KeepAlive(this);
                    return meta;
                }
            }

            // Reached when artist or title is null, so res holds whichever of the two is set, or
            // null.
            if (artist != null) {
                res = artist;
            } else {
                var title = m_Title;
                if (title != null) {
                    res = title;
                }
            }

            if (res != null) {
                var album = m_Album;
                if (album != null) {
                    var meta = String.Format("{0}_{1}", res, album);
                    GC.KeepAlive(this);
                    return meta;
                }
            }

            // This is reached only when artist and album are not both set. If the album is set
            // here, it replaces any title kept in res.
            var album2 = m_Album;
            if (album2 != null) {
                res = album2;
            }

            // For example, album "B" with year "2" gives "B_2", and album "B" alone gives "B".
            if (res != null) {
                var year = m_Year;
                if (year != null) {
                    var meta = String.Format("{0}_{1}", res, year);
                    GC.KeepAlive(this);
                    return meta;
                }

                GC.KeepAlive(this);
                return res;

            }

            // The comment is used only when artist, title and album are all null.
            var comment = m_Comment;
            if (comment != null) {
                return comment;
            }

            // Also returned when year is the only tag set, because year is appended only to an
            // existing value.
            return null;
        }

        /// <summary>
        /// Frees the native buffer before the base Dispose. The finally makes the base run with the
        /// same flag even if freeing throws.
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

    unsafe internal partial class DeepAEP : DeepAbstract
    {
        /// <summary>
        /// Both fields are cleared in the constructor and saved, so a scan can resume partway
        /// through a file.
        /// </summary>
        private bool procceedXtra;
        /// <summary>
        /// Saved under "m_nextchunk" and read back through ToLong, then cast to int.
        /// </summary>
        private int m_nextchunk;

        public DeepAEP(DeepScanner scanner, ulong block) : base(scanner, block) {
            procceedXtra = false;
            m_nextchunk = 0;
        }

        /// <summary>
        /// Keys match the field names, so initWithDictionary looks up the same two strings.
        /// </summary>
        public override NSDictionary encodeToDictionary() {
            NSDictionary dic = base.encodeToDictionary();

            // procceedXtra
            NSNumber procceedXtra_obj = NSObject.Wrap(procceedXtra);
            dic["procceedXtra"] = procceedXtra_obj;

            // m_nextchunk
            NSNumber m_nextchunk_obj = NSNumber.Wrap(m_nextchunk);
            dic["m_nextchunk"] = m_nextchunk_obj;

            GC.KeepAlive(this);
            return dic;
        }

        public override void initWithDictionary(NSDictionary dic) {
            base.initWithDictionary(dic);

            NSObject obj = null;

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("procceedXtra", out obj)) {
                    procceedXtra = ((NSNumber)obj).ToBool();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("m_nextchunk", out obj)) {
                    m_nextchunk = (int)((NSNumber)obj).ToLong();
                }
            }

            GC.KeepAlive(this);
        }
    }

    unsafe internal partial class DeepAFDESIGN : DeepAbstract
    {
        /// <summary>
        /// Not set by the constructor, so it starts as null.
        /// </summary>
        public byte* fLocation;
        public DeepAFDESIGN(DeepScanner scanner, ulong block) : base(scanner, block) { }
    }

    unsafe internal partial class DeepAIF : DeepAbstract
    {
        public bool searchAIF;
        public bool searchLXO;
        public bool searchLWO;

        /// <summary>
        /// If initialising fails, the base resources are disposed before the exception leaves the
        /// constructor.
        /// </summary>
        public DeepAIF(DeepScanner scanner, ulong block) : base(scanner, block) {
            // Set to true only as the last step, so the finally treats any exit before that as
            // failure.
            bool success = false;

            try {

                this.searchAIF = false;
                this.searchLXO = false;
                this.searchLWO = false;

                success = true;
            } finally {
                if (!success) {      // something gone wrong
                    base.Dispose(true); // free already allocated resources
                }
            }
        }

        /// <summary>
        /// The three flags are saved under their own field names.
        /// </summary>
        public override NSDictionary encodeToDictionary() {
            NSDictionary dic = base.encodeToDictionary();

            // searchAIF
            NSNumber searchAIF_obj = NSObject.Wrap(searchAIF);
            dic["searchAIF"] = searchAIF_obj;

            // searchLXO
            NSNumber searchLXO_obj = NSObject.Wrap(searchLXO);
            dic["searchLXO"] = searchLXO_obj;

            // searchLWO
            NSNumber searchLWO_obj = NSObject.Wrap(searchLWO);
            dic["searchLWO"] = searchLWO_obj;

            GC.KeepAlive(this);
            return dic;
        }

        /// <summary>
        /// A missing flag key keeps the value that the constructor set to false.
        /// </summary>
        public override void initWithDictionary(NSDictionary dic) {
            base.initWithDictionary(dic);

            NSObject obj = null;

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("searchAIF", out obj)) {
                    searchAIF = ((NSNumber)obj).ToBool();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("searchLXO", out obj)) {
                    searchLXO = ((NSNumber)obj).ToBool();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("searchLWO", out obj)) {
                    searchLWO = ((NSNumber)obj).ToBool();
                }
            }

            GC.KeepAlive(this);
        }
    }

    unsafe internal partial class DeepALS : DeepAbstract
    {
        /// <summary>
        /// Never assigned here, so it keeps the default of null.
        /// </summary>
        private byte* fLocation;
        public DeepALS(DeepScanner scanner, ulong block) : base(scanner, block) { }
    }

    /// <summary>
    /// Scan state for AMR and AWB. wideband records which kind matched.
    /// </summary>
    unsafe internal partial class DeepAMR : DeepAbstract
    {
        /// <summary>
        /// This many bytes of m_block are saved and restored, so the native buffer must hold at
        /// least this many bytes.
        /// </summary>
        public static int DeepAMRBlockSize = 4;

        /// <summary>
        /// Search flags saved and restored by name. wideband holds which kind matched.
        /// </summary>
        public bool searchAMR;
        public bool searchAWB;

        private int m_nextchunk;
        private byte* m_block;
        private bool wideband;

        /// <summary>
        /// Same pattern as DeepAAC, with DeepAMRBlockSize bytes, zeroed so an early save writes 4
        /// zero bytes.
        /// </summary>
        public DeepAMR(DeepScanner scanner, ulong block) : base(scanner, block) {
            m_block = (byte*)Module1.@new((ulong)DeepAMRBlockSize);
            new Span<byte>(m_block, DeepAMRBlockSize).Clear();
        }

        void __del_refs() {
            __del_refs_internal();
        }

        /// <summary>
        /// Frees the buffer only when it is set, then sets it to null, so a second call does
        /// nothing.
        /// </summary>
        void __del_refs_internal() {
            byte* block = m_block;
            if (block != null) {
                Cg.delete(block, 1);
                m_block = null;
            }
        }

        /// <summary>
        /// Saves the flags and m_nextchunk first, then the buffer. initWithDictionary reads them by
        /// the same names, so the order does not matter.
        /// </summary>
        public override NSDictionary encodeToDictionary() {
            NSDictionary dic = base.encodeToDictionary();

            NSNumber searchAMR_obj = NSObject.Wrap(searchAMR);
            dic["searchAMR"] = searchAMR_obj;

            NSNumber searchAWB_obj = NSObject.Wrap(searchAWB);
            dic["searchAWB"] = searchAWB_obj;

            NSNumber wideband_obj = NSObject.Wrap(wideband);
            dic["wideband"] = wideband_obj;

            NSNumber m_nextchunk_obj = NSObject.Wrap(m_nextchunk);
            dic["m_nextchunk"] = m_nextchunk_obj;

            // m_block must still be set here, since the copy reads DeepAMRBlockSize bytes from
            // native memory.
            byte[] valueArray = new byte[DeepAMRBlockSize];
            Marshal.Copy((IntPtr)m_block, valueArray, 0, DeepAMRBlockSize);
            NSData _block = NSObject.Wrap(valueArray);
            dic["m_block"] = _block;

            GC.KeepAlive(this);
            return dic;
        }

        public override void initWithDictionary(NSDictionary dic) {
            base.initWithDictionary(dic);

            NSObject obj = null;

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("searchAMR", out obj)) {
                    searchAMR = ((NSNumber)obj).ToBool();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("searchAWB", out obj)) {
                    searchAWB = ((NSNumber)obj).ToBool();
                }
            }

            if (dic != null) {
                obj = null;
                if (dic.TryGetValue("wideband", out obj)) {
                    wideband = ((NSNumber)obj).ToBool();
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
                if (dic.TryGetValue("m_block", out obj)) {
                    // Expects NSData. For example, 6 stored bytes give only the first 4.
                    byte[] valueArray = (byte[])obj.ToObject();
                    // Exactly DeepAMRBlockSize bytes are copied, so a stored array shorter than
                    // that throws.
                    Marshal.Copy(valueArray, 0, (IntPtr)m_block, DeepAMRBlockSize);
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Both paths free the native block first, and the finally still runs the base Dispose if
        /// freeing throws.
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

    unsafe internal partial class DeepARJ : DeepAbstract
    {
        /// <summary>
        /// Set to null explicitly, which is the same as the default.
        /// </summary>
        private byte* fLocation = null;
        /// <summary>
        /// Passes the scanner and block straight to the base.
        /// </summary>
        public DeepARJ(DeepScanner scanner, ulong block) : base(scanner, block) { }
    }
}
