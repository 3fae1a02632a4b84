/*
 * Holds two sets of boolean flags on a DeepAbstract subclass and saves or restores them through a
 * property-list dictionary. Every flag named isX has a partner named searchX with the same suffix,
 * 43 pairs in all. The constructor passes its arguments to the base class and then sets all 86
 * flags to false. encodeToDictionary extends the base dictionary with one number object per flag,
 * keyed by the field's own name, and initWithDictionary reads the same keys back, so a flag
 * survives a save and load only while its key is spelled the same in both methods. A second class
 * passes its constructor arguments straight to the base and adds no state of its own.
 */
namespace NortaRo
{
    internal partial class DeepRTF : DeepAbstract
    {
        /// <summary>
        /// The is-prefixed flags. All are public and mutable, so any caller may change them between
        /// a load and a save, and nothing in this class keeps one in step with its search-prefixed
        /// partner.
        /// </summary>
        public bool isRTF, isHTML, isXML, isMM, isICS, isEMLX, isMA, isXMP,
            isPS, isEPS, isH, isM, isCS, isXIB, isOLK, isFDX, isINX, isDXF, isPSS, isVCF,
            isTEX, isLYX, isFB2,
            isRSA, isPUB, isSVG,
            isLWS, isXMCD, isSWIFT, isWEBLOC, isPRPROJ;

        /// <summary>
        /// The search-prefixed flags, one for each is-prefixed flag with the same suffix. searchSHW
        /// and searchSBK are declared here, although their partners isSHW and isSBK are declared
        /// further down.
        /// </summary>
        public bool searchRTF, searchCS, searchHTML, searchXML,
            searchMM, searchICS, searchEMLX, searchMA,
            searchXMP, searchPS, searchEPS, searchH, searchM, searchPSS, searchXIB,
            searchPRPROJ,
            searchOLK, searchFDX, searchINX, searchDXF, searchVCF, searchTEX, searchLYX, searchFB2,
            searchRSA, searchPUB, searchSVG, searchLWS, searchXMCD, searchSWIFT, searchWEBLOC, searchSHW, searchSBK;

        /// <summary>
        /// Later declarations keep the same-suffix pairing. A new flag must be reset in the
        /// constructor and must appear in both encodeToDictionary and initWithDictionary under one
        /// key string, or its value is not saved or not restored.
        /// </summary>
        public bool isEPB, isPLIST, isGPX;
        public bool isENEX;
        /// <summary>
        /// The search-prefixed partners of isENEX, isEPB, isPLIST and isGPX, split across two
        /// declarations but reset, saved and loaded like the rest.
        /// </summary>
        public bool searchENEX, searchEPB, searchPLIST, searchGPX;
        public bool isMBOX;
        public bool searchMBOX;

        /// <summary>
        /// isSHW and isSBK are reset together with the first group of is-prefixed flags in the
        /// constructor, not with the other later declarations.
        /// </summary>
        public bool isSHW, isSBK;
        public bool isEWD, isSESX;
        public bool searchSESX, searchEWD;

        public bool isVBS;
        public bool searchVBS;

        public bool isANX;
        public bool searchANX;

        /// <summary>
        /// This is the last pair declared, and its two keys are also the last written and the last
        /// read in each list, so a pair appended after it keeps that layout.
        /// </summary>
        public bool isPRJPCB;
        public bool searchPRJPCB;

        /// <summary>
        /// The base constructor runs first with the scanner and block, so the base part already
        /// exists when the body starts and must be released if the body fails.
        /// </summary>
        public DeepRTF(DeepScanner scanner, ulong block) : base(scanner, block)
        {
            // Any exception thrown while the flags are being set goes to the catch below, which
            // tears down the base part before the exception leaves the constructor.
            try
            {
                // Resets the first group of is-prefixed flags, isSHW and isSBK included, in one
                // chained assignment that runs from right to left, each step passing false to the
                // field on its left.
                isRTF = isHTML = isXML = isMM = isICS = isEMLX = isMA
                    = isXMP = isPS = isEPS = isH = isM = isCS = isXIB = isOLK
                    = isFDX = isINX = isDXF = isPSS = isVCF
                    = isTEX = isLYX = isFB2
                    = isRSA = isPUB = isSVG
                    = isLWS = isXMCD = isSHW = isSBK = isSWIFT = isWEBLOC = isPRPROJ = false;

                // Does the same for the first group of search-prefixed flags. After this and the
                // lines below, all 86 flags are false, and initWithDictionary leaves that value in
                // place for any key the dictionary lacks.
                searchRTF = searchCS = searchHTML = searchXML
                    = searchMM = searchICS = searchEMLX = searchMA
                    = searchXMP = searchPS = searchEPS = searchH = searchM = searchPSS = searchXIB
                    = searchPRPROJ
                    = searchOLK = searchFDX = searchINX = searchDXF = searchVCF = searchTEX = searchLYX = searchFB2
                    = searchRSA = searchPUB = searchSVG
                    = searchLWS = searchXMCD = searchSWIFT = searchWEBLOC = searchSHW = searchSBK = false;

                // The remaining pairs are reset in small groups that follow their declarations.
                isEPB = isPLIST = isGPX = false;
                isENEX = false;
                searchENEX = searchEPB = searchPLIST = searchGPX = false;

                isMBOX = false;
                searchMBOX = false;

                // EWD and SESX are reset here. In encodeToDictionary their search keys are written
                // first of all, and their is keys come after ENEX.
                isEWD = isSESX = false;
                searchSESX = searchEWD = false;

                isVBS = false;
                searchVBS = false;

                isANX = false;
                searchANX = false;

                isPRJPCB = false;
                searchPRJPCB = false;
            }
            catch
            {
                // A constructor that throws gives the caller no instance to dispose, so calling
                // Dispose with true here is the only place where the base part can release what it
                // set up.
                base.Dispose(true);
                // The bare throw rethrows the original exception with its stack trace unchanged.
                throw;
            }
        }
        #region Save & Load

        /// <summary>
        ///  Encode this object to a dictionary
        /// </summary>
        public override Claunia.PropertyList.NSDictionary encodeToDictionary()
        {
                // Starts from the dictionary the base class builds, so the result holds the base
                // entries plus these flags. A base entry that used one of the same key names would
                // be overwritten by the flag.
                Claunia.PropertyList.NSDictionary dic = base.encodeToDictionary();


                    // Each flag is stored under a key equal to its field name. NSObject.Wrap turns
                    // the bool into an NSNumber, the type initWithDictionary casts it back to. The
                    // search-prefixed keys are written before the is-prefixed ones, but dictionary
                    // order does not affect loading.
                    dic["searchSESX"] = Claunia.PropertyList.NSObject.Wrap(searchSESX);
                    dic["searchEWD"] = Claunia.PropertyList.NSObject.Wrap(searchEWD);
                    dic["searchRTF"] = Claunia.PropertyList.NSObject.Wrap(searchRTF);
                    dic["searchHTML"] = Claunia.PropertyList.NSObject.Wrap(searchHTML);
                    dic["searchXML"] = Claunia.PropertyList.NSObject.Wrap(searchXML);

                    dic["searchMM"] = Claunia.PropertyList.NSObject.Wrap(searchMM);
                    dic["searchICS"] = Claunia.PropertyList.NSObject.Wrap(searchICS);
                    dic["searchEPB"] = Claunia.PropertyList.NSObject.Wrap(searchEPB);
                    dic["searchVCF"] = Claunia.PropertyList.NSObject.Wrap(searchVCF);
                    dic["searchEMLX"] = Claunia.PropertyList.NSObject.Wrap(searchEMLX);
                    dic["searchMA"] = Claunia.PropertyList.NSObject.Wrap(searchMA);
                    dic["searchXMP"] = Claunia.PropertyList.NSObject.Wrap(searchXMP);
                    dic["searchPS"] = Claunia.PropertyList.NSObject.Wrap(searchPS);
                    dic["searchEPS"] = Claunia.PropertyList.NSObject.Wrap(searchEPS);
                    dic["searchH"] = Claunia.PropertyList.NSObject.Wrap(searchH);
                    dic["searchM"] = Claunia.PropertyList.NSObject.Wrap(searchM);
                    dic["searchXIB"] = Claunia.PropertyList.NSObject.Wrap(searchXIB);
                    dic["searchOLK"] = Claunia.PropertyList.NSObject.Wrap(searchOLK);
                    dic["searchPRPROJ"] = Claunia.PropertyList.NSObject.Wrap(searchPRPROJ);
                    dic["searchFDX"] = Claunia.PropertyList.NSObject.Wrap(searchFDX);
                    dic["searchINX"] = Claunia.PropertyList.NSObject.Wrap(searchINX);
                    dic["searchDXF"] = Claunia.PropertyList.NSObject.Wrap(searchDXF);
                    dic["searchCS"] = Claunia.PropertyList.NSObject.Wrap(searchCS);
                    dic["searchPSS"] = Claunia.PropertyList.NSObject.Wrap(searchPSS);
                    dic["searchTEX"] = Claunia.PropertyList.NSObject.Wrap(searchTEX);
                    dic["searchLYX"] = Claunia.PropertyList.NSObject.Wrap(searchLYX);
                    dic["searchFB2"] = Claunia.PropertyList.NSObject.Wrap(searchFB2);
                    dic["searchRSA"] = Claunia.PropertyList.NSObject.Wrap(searchRSA);
                    dic["searchPUB"] = Claunia.PropertyList.NSObject.Wrap(searchPUB);
                    dic["searchSVG"] = Claunia.PropertyList.NSObject.Wrap(searchSVG);
                    dic["searchLWS"] = Claunia.PropertyList.NSObject.Wrap(searchLWS);
                    dic["searchXMCD"] = Claunia.PropertyList.NSObject.Wrap(searchXMCD);
                    dic["searchWEBLOC"] = Claunia.PropertyList.NSObject.Wrap(searchWEBLOC);
                    dic["searchSWIFT"] = Claunia.PropertyList.NSObject.Wrap(searchSWIFT);
                    dic["searchPLIST"] = Claunia.PropertyList.NSObject.Wrap(searchPLIST);
                    dic["searchGPX"] = Claunia.PropertyList.NSObject.Wrap(searchGPX);

                    // MBOX and ENEX sit apart behind blank lines but follow the same rule: the key
                    // string equals the field name.
                    dic["searchMBOX"] = Claunia.PropertyList.NSObject.Wrap(searchMBOX);

                    dic["searchENEX"] = Claunia.PropertyList.NSObject.Wrap(searchENEX);
                    dic["searchSHW"] = Claunia.PropertyList.NSObject.Wrap(searchSHW);
                    dic["searchSBK"] = Claunia.PropertyList.NSObject.Wrap(searchSBK);
                    dic["searchVBS"] = Claunia.PropertyList.NSObject.Wrap(searchVBS);
                    dic["searchANX"] = Claunia.PropertyList.NSObject.Wrap(searchANX);
                    dic["searchPRJPCB"] = Claunia.PropertyList.NSObject.Wrap(searchPRJPCB);

                    // All 43 is-prefixed keys are written below, in the same order
                    // initWithDictionary reads them.
                    dic["isRTF"] = Claunia.PropertyList.NSObject.Wrap(isRTF);
                    dic["isHTML"] = Claunia.PropertyList.NSObject.Wrap(isHTML);
                    dic["isXML"] = Claunia.PropertyList.NSObject.Wrap(isXML);
                    dic["isMM"] = Claunia.PropertyList.NSObject.Wrap(isMM);
                    dic["isICS"] = Claunia.PropertyList.NSObject.Wrap(isICS);
                    dic["isVCF"] = Claunia.PropertyList.NSObject.Wrap(isVCF);
                    dic["isEMLX"] = Claunia.PropertyList.NSObject.Wrap(isEMLX);
                    dic["isMA"] = Claunia.PropertyList.NSObject.Wrap(isMA);
                    dic["isXMP"] = Claunia.PropertyList.NSObject.Wrap(isXMP);
                    dic["isPS"] = Claunia.PropertyList.NSObject.Wrap(isPS);
                    dic["isEPS"] = Claunia.PropertyList.NSObject.Wrap(isEPS);
                    dic["isH"] = Claunia.PropertyList.NSObject.Wrap(isH);
                    dic["isM"] = Claunia.PropertyList.NSObject.Wrap(isM);
                    dic["isEPB"] = Claunia.PropertyList.NSObject.Wrap(isEPB);
                    dic["isOLK"] = Claunia.PropertyList.NSObject.Wrap(isOLK);
                    dic["isXIB"] = Claunia.PropertyList.NSObject.Wrap(isXIB);
                    dic["isFDX"] = Claunia.PropertyList.NSObject.Wrap(isFDX);
                    dic["isINX"] = Claunia.PropertyList.NSObject.Wrap(isINX);
                    dic["isDXF"] = Claunia.PropertyList.NSObject.Wrap(isDXF);
                    dic["isTEX"] = Claunia.PropertyList.NSObject.Wrap(isTEX);
                    dic["isCS"] = Claunia.PropertyList.NSObject.Wrap(isCS);
                    dic["isPSS"] = Claunia.PropertyList.NSObject.Wrap(isPSS);
                    dic["isLYX"] = Claunia.PropertyList.NSObject.Wrap(isLYX);
                    dic["isFB2"] = Claunia.PropertyList.NSObject.Wrap(isFB2);
                    dic["isRSA"] = Claunia.PropertyList.NSObject.Wrap(isRSA);
                    dic["isPUB"] = Claunia.PropertyList.NSObject.Wrap(isPUB);
                    dic["isSVG"] = Claunia.PropertyList.NSObject.Wrap(isSVG);
                    dic["isLWS"] = Claunia.PropertyList.NSObject.Wrap(isLWS);
                    dic["isXMCD"] = Claunia.PropertyList.NSObject.Wrap(isXMCD);
                    dic["isSWIFT"] = Claunia.PropertyList.NSObject.Wrap(isSWIFT);
                    dic["isWEBLOC"] = Claunia.PropertyList.NSObject.Wrap(isWEBLOC);
                    dic["isPRPROJ"] = Claunia.PropertyList.NSObject.Wrap(isPRPROJ);
                    dic["isPLIST"] = Claunia.PropertyList.NSObject.Wrap(isPLIST);
                    dic["isGPX"] = Claunia.PropertyList.NSObject.Wrap(isGPX);

                    dic["isMBOX"] = Claunia.PropertyList.NSObject.Wrap(isMBOX);
                    dic["isENEX"] = Claunia.PropertyList.NSObject.Wrap(isENEX);

                    dic["isEWD"] = Claunia.PropertyList.NSObject.Wrap(isEWD);
                    dic["isSESX"] = Claunia.PropertyList.NSObject.Wrap(isSESX);
                    dic["isSHW"] = Claunia.PropertyList.NSObject.Wrap(isSHW);
                    dic["isSBK"] = Claunia.PropertyList.NSObject.Wrap(isSBK);
                    dic["isVBS"] = Claunia.PropertyList.NSObject.Wrap(isVBS);
                    dic["isANX"] = Claunia.PropertyList.NSObject.Wrap(isANX);
                    dic["isPRJPCB"] = Claunia.PropertyList.NSObject.Wrap(isPRJPCB);
                
                // Keeps this instance reachable until the dictionary is complete, so the garbage
                // collector cannot treat it as dead while its fields are still being read.
                System.GC.KeepAlive(this);
                // The dictionary lives only in a local variable, so the caller gets the only
                // reference to it.
                return dic;
        }


            /// <summary>
            /// Initializes from a dictionnary
            /// </summary>
            public override void initWithDictionary(Claunia.PropertyList.NSDictionary dic)
            {
                // obj receives each value found by TryGetValue and is reused for every key.
                Claunia.PropertyList.NSObject obj = null;
                // The base class gets the dictionary before the null check, so it sees the same
                // argument, null included, and restores its own state before any flag here is
                // touched.
                base.initWithDictionary(dic);

                // A null dictionary leaves every flag at its current value, which right after
                // construction is false.
                if (dic == default(Claunia.PropertyList.NSDictionary))
                    return;

                // For each key below, a missing entry leaves its flag unchanged, so a dictionary
                // that lacks some keys still loads. A present entry is cast to NSNumber, and an
                // entry of any other property-list type makes the cast throw InvalidCastException.
                // In that case flags read earlier keep their new values and later ones keep their
                // old values. For example, if "searchMM" held a string, searchSESX through
                // searchXML would already be set, and searchMM and everything after it would not.
                obj = null;
                if (dic.TryGetValue("searchSESX", out obj))
                    searchSESX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchEWD", out obj))
                    searchEWD = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchRTF", out obj))
                    searchRTF = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchHTML", out obj))
                    searchHTML = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchXML", out obj))
                    searchXML = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchMM", out obj))
                    searchMM = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchICS", out obj))
                    searchICS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchEPB", out obj))
                    searchEPB = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchVCF", out obj))
                    searchVCF = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchEMLX", out obj))
                    searchEMLX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchMA", out obj))
                    searchMA = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchXMP", out obj))
                    searchXMP = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchPS", out obj))
                    searchPS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchEPS", out obj))
                    searchEPS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchH", out obj))
                    searchH = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchM", out obj))
                    searchM = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchXIB", out obj))
                    searchXIB = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchOLK", out obj))
                    searchOLK = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchPRPROJ", out obj))
                    searchPRPROJ = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchFDX", out obj))
                    searchFDX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchINX", out obj))
                    searchINX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchDXF", out obj))
                    searchDXF = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchCS", out obj))
                    searchCS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchPSS", out obj))
                    searchPSS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchTEX", out obj))
                    searchTEX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchLYX", out obj))
                    searchLYX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchFB2", out obj))
                    searchFB2 = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchRSA", out obj))
                    searchRSA = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchPUB", out obj))
                    searchPUB = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchSVG", out obj))
                    searchSVG = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchLWS", out obj))
                    searchLWS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchXMCD", out obj))
                    searchXMCD = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchWEBLOC", out obj))
                    searchWEBLOC = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchSWIFT", out obj))
                    searchSWIFT = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchPLIST", out obj))
                    searchPLIST = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchGPX", out obj))
                    searchGPX = ((Claunia.PropertyList.NSNumber)obj).ToBool();

                // The trailing search-prefixed keys follow the same pattern: each is optional, and
                // each is cast to NSNumber when present.
                if (dic.TryGetValue("searchMBOX", out obj))
                    searchMBOX = ((Claunia.PropertyList.NSNumber)obj).ToBool();

                if (dic.TryGetValue("searchENEX", out obj))
                    searchENEX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchSHW", out obj))
                    searchSHW = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchSBK", out obj))
                    searchSBK = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchVBS", out obj))
                    searchVBS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchANX", out obj))
                    searchANX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("searchPRJPCB", out obj))
                    searchPRJPCB = ((Claunia.PropertyList.NSNumber)obj).ToBool();

                // The is-prefixed flags are read under the same 43 key strings that
                // encodeToDictionary writes, so a dictionary it produced restores every flag to
                // its saved value.
                if (dic.TryGetValue("isRTF", out obj))
                    isRTF = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isHTML", out obj))
                    isHTML = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isXML", out obj))
                    isXML = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isMM", out obj))
                    isMM = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isICS", out obj))
                    isICS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isVCF", out obj)) 
                    isVCF = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isEMLX", out obj))
                    isEMLX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isMA", out obj))
                    isMA = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isXMP", out obj))
                    isXMP = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isPS", out obj))
                    isPS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isEPS", out obj))
                    isEPS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isH", out obj))
                    isH = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isM", out obj))
                    isM = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isEPB", out obj))
                    isEPB = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isOLK", out obj))
                    isOLK = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isXIB", out obj))
                    isXIB = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isFDX", out obj))
                    isFDX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isINX", out obj))
                    isINX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isDXF", out obj))
                    isDXF = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isTEX", out obj))
                    isTEX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isCS", out obj))
                    isCS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isPSS", out obj))
                    isPSS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isLYX", out obj))
                    isLYX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isFB2", out obj))
                    isFB2 = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isRSA", out obj))
                    isRSA = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isPUB", out obj))
                    isPUB = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isSVG", out obj))
                    isSVG = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isLWS", out obj))
                    isLWS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isXMCD", out obj))
                    isXMCD = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isSWIFT", out obj))
                    isSWIFT = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isWEBLOC", out obj))
                    isWEBLOC = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isPRPROJ", out obj))
                    isPRPROJ = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isPLIST", out obj))
                    isPLIST = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isGPX", out obj))
                    isGPX = ((Claunia.PropertyList.NSNumber)obj).ToBool();

                // MBOX and ENEX are read apart from the main run but work the same way, and they
                // come in the same position as in the write order.
                if (dic.TryGetValue("isMBOX", out obj))
                    isMBOX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isENEX", out obj))
                    isENEX = ((Claunia.PropertyList.NSNumber)obj).ToBool();

                if (dic.TryGetValue("isEWD", out obj))
                    isEWD = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isSESX", out obj))
                    isSESX = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isSHW", out obj))
                    isSHW = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                if (dic.TryGetValue("isSBK", out obj))
                    isSBK = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                
                if (dic.TryGetValue("isVBS", out obj))
                    isVBS = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                
                if (dic.TryGetValue("isANX", out obj))
                    isANX = ((Claunia.PropertyList.NSNumber)obj).ToBool();

                // This is the last key read. Any other key in the dictionary that matches no field
                // in this method is ignored here.
                if (dic.TryGetValue("isPRJPCB", out obj))
                    isPRJPCB = ((Claunia.PropertyList.NSNumber)obj).ToBool();
                
                // As in encodeToDictionary, keeps the instance reachable until every field has
                // been assigned.
                System.GC.KeepAlive(this);
            }


        #endregion
    }


    internal partial class DeepRX2 : DeepAbstract
    {
        /// <summary>
        /// Passes the scanner and block unchanged to the DeepAbstract constructor. Unlike DeepRTF,
        /// it has no try and catch and its body is empty, so any exception can only come from the
        /// base constructor, and it reaches the caller unchanged.
        /// </summary>
        public DeepRX2(DeepScanner scanner, ulong block) : base(scanner, block)
        {
        }
    }
}
