/*
 * Describes a probe whose matching rules are plain data: header and footer byte patterns, their
 * offsets, the layout and limits of a size field, an extension and a type name. Each numeric
 * option uses long.MaxValue to mean unset, and byte arrays and strings use null.
 * encodeToDictionary writes only the options that are set, nesting them in a "signatureOptions"
 * sub-dictionary next to the top-level nextchunk and the base class's entries. initWithDictionary
 * reads that same layout back, so unset options return as their sentinels. CopyOptions gives one
 * probe another's options directly, without going through a dictionary.
 */
using System;
using Claunia.PropertyList;

namespace NortaRo
{
    class DeepSmart: DeepAbstract
    {
        /// <summary>
        /// Stored at the top level of the dictionary, outside signatureOptions, and not copied by
        /// CopyOptions.
        /// </summary>
        public long nextchunk;

        /// <summary>
        /// Null means no pattern. encodeToDictionary skips a null array instead of writing an empty
        /// one, so on read a missing key leaves the field null.
        /// </summary>
        public byte[] Header, Header2, Footer;
        /// <summary>
        /// Each of these holds long.MaxValue when not configured. That value is never written out,
        /// so it cannot serve as a real option value.
        /// </summary>
        public long HeaderOffset, Header2Offset, MaxSize, SizeFix, SizeOffset, SizeByteSize, MinimumSizeOffset, MinimumSizeOffsetByteSize, FooterSizeFix;
        /// <summary>
        /// Not set by the constructor, so both start null as the field default, and each is written
        /// only when non-null.
        /// </summary>
        public string Extension, Type;
        public long SizeMultiplier;
        public long DetectedFilenameOffset;
        /// <summary>
        /// Unlike every other option, SizeBE is always written, false included.
        /// </summary>
        public bool SizeBE;

        /// <summary>
        /// Every option is first given its unset value (null, long.MaxValue or false). The try
        /// block assigns the same values again and also zeroes nextchunk. If any assignment throws
        /// before f0 is set, Dispose(true) runs in finally before the exception propagates.
        /// </summary>
        public DeepSmart (DeepScanner scanner, ulong block) : base (scanner, block)
        {
            Header = null;
            Header2 = null;
            Footer = null;
            HeaderOffset = long.MaxValue;
            Header2Offset = long.MaxValue;
            MaxSize = long.MaxValue;
            SizeFix = long.MaxValue;
            SizeOffset = long.MaxValue;
            SizeByteSize = long.MaxValue;
            MinimumSizeOffset = long.MaxValue;
            MinimumSizeOffsetByteSize = long.MaxValue;
            FooterSizeFix = long.MaxValue;
            SizeMultiplier = long.MaxValue;
            DetectedFilenameOffset = long.MaxValue;
            SizeBE = false;
            bool f0 = false;
            try {
                Header = null;
                Header2 = null;
                Footer = null;
                HeaderOffset = long.MaxValue;
                Header2Offset = long.MaxValue;
                MaxSize = long.MaxValue;
                SizeFix = long.MaxValue;
                SizeOffset = long.MaxValue;
                SizeByteSize = long.MaxValue;
                MinimumSizeOffset = long.MaxValue;
                MinimumSizeOffsetByteSize = long.MaxValue;
                FooterSizeFix = long.MaxValue;
                SizeMultiplier = long.MaxValue;
                DetectedFilenameOffset = long.MaxValue;
                nextchunk = 0;

                SizeBE = false;
                f0 = true;
            } finally {
                if (!f0) {
                    Dispose (true);
                }
            }
        }

        /// <summary>
        /// Copies every option field from orig, but not nextchunk and not base-class state. The
        /// byte arrays are reference types, so afterwards both probes share the same Header,
        /// Header2 and Footer arrays, and an element changed through one is seen by the other. A
        /// null orig throws NullReferenceException on the first read.
        /// </summary>
        public void CopyOptions(DeepSmart orig)
        {
            Header = orig.Header;
            Header2 = orig.Header2;
            Footer = orig.Footer;
            HeaderOffset = orig.HeaderOffset;
            Header2Offset = orig.Header2Offset;
            MaxSize = orig.MaxSize;
            SizeFix = orig.SizeFix;
            SizeOffset = orig.SizeOffset;
            SizeByteSize = orig.SizeByteSize;
            MinimumSizeOffset = orig.MinimumSizeOffset;
            MinimumSizeOffsetByteSize = orig.MinimumSizeOffsetByteSize;
            FooterSizeFix = orig.FooterSizeFix;
            Extension = orig.Extension;
            Type = orig.Type;
            SizeMultiplier = orig.SizeMultiplier;
            SizeBE = orig.SizeBE;
            DetectedFilenameOffset = orig.DetectedFilenameOffset;
        }

        /// <summary>
        /// Keys inside the signatureOptions sub-dictionary. Both encodeToDictionary and
        /// initWithDictionary use these constants, so they stay in step. Changing a value makes
        /// dictionaries written with the old key unreadable for that option.
        /// </summary>
        const string DSOptionsHeader = "DSOptionsHeader";
        const string DSOptionsHeader2 = "DSOptionsHeader2";
        const string DSOptionsFooter = "DSOptionsFooter";
         const string DSOptionsHeaderOffset = "DSOptionsHeaderOffset";
        const string DSOptionsHeader2Offset = "DSOptionsHeader2Offset";
        const string DSOptionsMaxSize = "DSOptionsMaxSize";
        const string DSOptionsSizeOffset = "DSOptionsSizeOffset";
        const string DSOptionsSizeFix = "DSOptionsSizeFix";
        const string DSOptionsSizeBE = "DSOptionsSizeBE";
        const string DSOptionsSizeMultiplier = "DSOptionsSizeMultiplier";
        const string DSOptionsSizeByteSize = "DSOptionsSizeByteSize";
        const string DSOptionsMinimumSizeOffset = "DSOptionsMinimumSizeOffset";
        const string DSOptionsMinimumSizeOffsetByteSize = "DSOptionsMinimumSizeOffsetByteSize";
        const string DSOptionsFooterSizeFix = "DSOptionsFooterSizeFix";
        const string DSOptionsExtesion = "DSOptionsExtesion";
        const string DSOptionsType = "DSOptionsType";
        const string DSOptionsDetectedFilenameOffset = "DSOptionsDetectedFilenameOffset";

        /// <summary>
        /// Returns the base dictionary with nextchunk added and a new options dictionary stored
        /// under "signatureOptions". That sub-dictionary is always added, even when only
        /// DSOptionsSizeBE ends up in it. For example, a probe with only Header set and MaxSize =
        /// 1048576 yields signatureOptions holding DSOptionsHeader, DSOptionsSizeBE and
        /// DSOptionsMaxSize, and nothing else.
        /// </summary>
        public override NSDictionary encodeToDictionary ()
        {
            NSDictionary dict = base.encodeToDictionary ();

            {
                NSNumber b = NSNumber.Wrap (nextchunk);
                dict ["nextchunk"] = b;
            }

            NSDictionary optiondict = new NSDictionary ();

            {
                byte[] items = Header;
                if (items != null) {
                    // Wrapping a byte array gives the NSData entry that initWithDictionary later
                    // unwraps with ToObject.
                    NSData data = NSObject.Wrap(items);
                    optiondict [DSOptionsHeader] = data;
                }
            }

            {
                byte[] items = Header2;
                if (items != null) {
                    NSData data = NSObject.Wrap(items);
                    optiondict [DSOptionsHeader2] = data;
                }
            }

            {
                byte[] items = Footer;
                if (items != null) {
                    NSData data = NSObject.Wrap(items);
                    optiondict [DSOptionsFooter] = data;
                }
            }


            {
                NSNumber val = NSObject.Wrap(SizeBE);
                optiondict [DSOptionsSizeBE] = val;
            }



            {
                long val = HeaderOffset;
                // Skipping long.MaxValue keeps the sentinel out of the stored data. On read, the
                // missing key then leaves the field at its constructor value.
                if (val != long.MaxValue) {
                    NSNumber value = NSObject.Wrap(val);
                    optiondict [DSOptionsHeaderOffset] = value;
                }
            }

            {
                long val = Header2Offset;
                if (val != long.MaxValue) {
                    NSNumber value = NSObject.Wrap(val);
                    optiondict [DSOptionsHeader2Offset] = value;
                }
            }


            {
                long val = MaxSize;
                if (val != long.MaxValue) {
                    NSNumber value = NSObject.Wrap(val);
                    optiondict [DSOptionsMaxSize] = value;
                }
            }




            {
                long val = SizeOffset;
                if (val != long.MaxValue) {
                    NSNumber value = NSObject.Wrap(val);
                    optiondict [DSOptionsSizeOffset] = value;
                }
            }

            {
                long val = SizeFix;
                if (val != long.MaxValue) {
                    NSNumber value = NSObject.Wrap(val);
                    optiondict [DSOptionsSizeFix] = value;
                }
            }

            {
                long val = SizeMultiplier;
                if (val != long.MaxValue) {
                    NSNumber value = NSObject.Wrap(val);
                    optiondict [DSOptionsSizeMultiplier] = value;
                }
            }

            {
                long val = SizeByteSize;
                if (val != long.MaxValue) {
                    NSNumber value = NSObject.Wrap(val);
                    optiondict [DSOptionsSizeByteSize] = value;
                }
            }




            {
                long val = MinimumSizeOffset;
                if (val != long.MaxValue) {
                    NSNumber value = NSObject.Wrap(val);
                    optiondict [DSOptionsMinimumSizeOffset] = value;
                }
            }

            {
                long val = MinimumSizeOffsetByteSize;
                if (val != long.MaxValue) {
                    NSNumber value = NSObject.Wrap(val);
                    optiondict [DSOptionsMinimumSizeOffsetByteSize] = value;
                }
            }

            {
                long val = FooterSizeFix;
                if (val != long.MaxValue) {
                    NSNumber value = NSObject.Wrap(val);
                    optiondict [DSOptionsFooterSizeFix] = value;
                }
            }

            {
                string val = Extension;
                if (val != null) {
                    NSObject item = NSObject.Wrap(val);
                    optiondict[DSOptionsExtesion] = item;
                }
            }

            {
                string val = Type;
                if (val != null) {
                    NSObject item = NSObject.Wrap(val);
                    optiondict[DSOptionsType] = item;
                }
            }

            {
                long val = DetectedFilenameOffset;
                if (val != long.MaxValue) {
                    NSNumber value = NSObject.Wrap(val);
                    optiondict [DSOptionsDetectedFilenameOffset] = value;
                }
            }


            dict ["signatureOptions"] = optiondict;

            GC.KeepAlive (this);
            return dict;
        }

        /// <summary>
        /// Reads nextchunk from the top level. If signatureOptions is present, it switches dic to
        /// that sub-dictionary and reads each option key from it. Options whose keys are missing
        /// keep their current values, so on a freshly constructed probe they stay unset. A
        /// signatureOptions value that is not an NSDictionary, or an option of the wrong stored
        /// type such as a string under DSOptionsMaxSize, makes its cast throw InvalidCastException.
        /// </summary>
        public override void initWithDictionary (NSDictionary dic)
        {
            NSObject val = null;
            
            base.initWithDictionary (dic);
            

            if (dic != null) {
                val = null;
                if (dic.TryGetValue ("nextchunk", out val)) {
                    nextchunk = ((NSNumber)val).ToLong ();
                }


                val = null;
                if (dic.TryGetValue ("signatureOptions", out val)) {
                    // From here on, dic refers to the nested options dictionary rather than the
                    // outer one.
                    dic = (NSDictionary)val;

                    if (dic.TryGetValue (DSOptionsSizeBE, out val)) {
                        SizeBE = ((NSNumber)val).ToBool ();
                    }

                    if (dic.TryGetValue (DSOptionsHeader, out val)) {
                        // The stored value is unwrapped with ToObject and cast to byte[], which
                        // matches the NSData that encodeToDictionary writes for this key.
                        Header = (byte[])val.ToObject ();
                    }

                    if (dic.TryGetValue (DSOptionsHeader2, out val)) {
                        Header2 = (byte[])val.ToObject ();
                    }

                    if (dic.TryGetValue (DSOptionsFooter, out val)) {
                        Footer = (byte[])val.ToObject ();
                    }

                    if (dic.TryGetValue (DSOptionsHeaderOffset, out val)) {
                        HeaderOffset = ((NSNumber)val).ToLong ();
                    }

                    if (dic.TryGetValue (DSOptionsHeader2Offset, out val)) {
                        Header2Offset = ((NSNumber)val).ToLong ();
                    }

                    if (dic.TryGetValue (DSOptionsMaxSize, out val)) {
                        MaxSize = ((NSNumber)val).ToLong ();
                    }

                    if (dic.TryGetValue (DSOptionsSizeOffset, out val)) {
                        SizeOffset = ((NSNumber)val).ToLong ();
                    }

                    if (dic.TryGetValue (DSOptionsSizeFix, out val)) {
                        SizeFix = ((NSNumber)val).ToLong ();
                    }

                    if (dic.TryGetValue (DSOptionsSizeMultiplier, out val)) {
                        SizeMultiplier = ((NSNumber)val).ToLong ();
                    }

                    if (dic.TryGetValue (DSOptionsSizeByteSize, out val)) {
                        SizeByteSize = ((NSNumber)val).ToLong ();
                    }

                    if (dic.TryGetValue (DSOptionsMinimumSizeOffset, out val)) {
                        MinimumSizeOffset = ((NSNumber)val).ToLong ();
                    }

                    if (dic.TryGetValue (DSOptionsMinimumSizeOffsetByteSize, out val)) {
                        MinimumSizeOffsetByteSize = ((NSNumber)val).ToLong ();
                    }

                    if (dic.TryGetValue (DSOptionsFooterSizeFix, out val)) {
                        FooterSizeFix = ((NSNumber)val).ToLong ();
                    }

                    if (dic.TryGetValue (DSOptionsExtesion, out val)) {
                        Extension = (string)val.ToObject ();
                    }

                    if (dic.TryGetValue (DSOptionsType, out val)) {
                        Type = (string)val.ToObject ();
                    }

                    if (dic.TryGetValue (DSOptionsDetectedFilenameOffset, out val)) {
                        DetectedFilenameOffset = ((NSNumber)val).ToLong ();
                    }
                }
            }
            
            GC.KeepAlive (this);
        }

        
    }
}
