/*
 * Keeps RIFF scan flags on top of the DeepAbstract base state and saves them to a property-list
 * dictionary so they can be restored later. The constructor clears nine search flags and nine is
 * flags. encodeToDictionary writes them into the dictionary built by the base class, and
 * initWithDictionary reads them back after the base has restored its own state. Both methods use
 * the field names as keys, so a key renamed in one method but not the other makes that flag
 * silently keep its old value on reload.
 */
using System;
using System.Runtime.CompilerServices;

namespace NortaRo
{
    /// <summary>
    /// Scan state for RIFF data: search flags choose which subtypes to look for, and is flags
    /// record which subtype was found.
    /// </summary>
    partial class DeepRIFF : DeepAbstract
    {
        /// <summary>
        /// Public, so any holder of the object can set it directly; it is saved and restored under
        /// the key searchWAV like every other flag here.
        /// </summary>
        public bool searchWAV;

        public bool searchWEBP;

        public bool searchAVI;

        public bool searchCDR;

        public bool searchMID;

        public bool searchIDF;

        public bool searchANI;

        public bool searchCPR;

        public bool searchCDA;

        /// <summary>
        /// The nine is flags pair one to one, by suffix, with the nine search flags. Both groups
        /// are saved, so a resumed scan keeps both what was asked for and what was detected.
        /// </summary>
        public bool isWAV;

        public bool isWEBP;

        public bool isAVI;

        public bool isCDR;

        public bool isMID;

        public bool isIDF;

        public bool isANI;

        public bool isCPR;

        public bool isCDA;

        /// <summary>
        /// Every flag starts false. If setup throws, the base object is disposed before the
        /// exception leaves the constructor.
        /// </summary>
        public DeepRIFF(DeepScanner scanner, ulong block) : base(scanner, block)
        {
            // Tracks whether every assignment finished; it turns true only after the last one.
            bool flag;
            flag = false;
            try
            {
                this.searchWAV = false;
                this.searchWEBP = false;
                this.searchAVI = false;
                this.searchCDR = false;
                this.searchMID = false;
                this.searchIDF = false;
                this.searchANI = false;
                this.searchCPR = false;
                this.searchCDA = false;
                this.isWAV = false;
                this.isWEBP = false;
                this.isAVI = false;
                this.isCDR = false;
                this.isMID = false;
                this.isIDF = false;
                this.isANI = false;
                this.isCPR = false;
                this.isCDA = false;
                // Set last, so an exception on any earlier line leaves flag false when finally
                // runs.
                flag = true;
            }
            finally
            {
                // On success nothing is disposed. On failure base.Dispose(true) runs, and the
                // exception still leaves the constructor because there is no catch.
                if (!flag)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Saves all eighteen flags under their field names. The key order differs from the field
        /// order, which does not matter for a dictionary.
        /// </summary>
        public override Claunia.PropertyList.NSDictionary encodeToDictionary()
        {
            Claunia.PropertyList.NSDictionary NSDictionary;
            // The base class fills the dictionary first, and the RIFF keys are added to that same
            // instance. A base key with the same name as a flag would be overwritten here.
            NSDictionary = base.encodeToDictionary();
            // Wrap(bool) stores a boolean NSNumber, which initWithDictionary reads back through
            // ToBool.
            NSDictionary["searchWAV"] = Claunia.PropertyList.NSObject.Wrap(this.searchWAV);
            NSDictionary["searchWEBP"] = Claunia.PropertyList.NSObject.Wrap(this.searchWEBP);
            NSDictionary["searchAVI"] = Claunia.PropertyList.NSObject.Wrap(this.searchAVI);
            NSDictionary["searchCDR"] = Claunia.PropertyList.NSObject.Wrap(this.searchCDR);
            NSDictionary["searchMID"] = Claunia.PropertyList.NSObject.Wrap(this.searchMID);
            NSDictionary["searchANI"] = Claunia.PropertyList.NSObject.Wrap(this.searchANI);
            NSDictionary["searchIDF"] = Claunia.PropertyList.NSObject.Wrap(this.searchIDF);
            NSDictionary["searchCPR"] = Claunia.PropertyList.NSObject.Wrap(this.searchCPR);
            NSDictionary["searchCDA"] = Claunia.PropertyList.NSObject.Wrap(this.searchCDA);
            NSDictionary["isWAV"] = Claunia.PropertyList.NSObject.Wrap(this.isWAV);
            NSDictionary["isWEBP"] = Claunia.PropertyList.NSObject.Wrap(this.isWEBP);
            NSDictionary["isAVI"] = Claunia.PropertyList.NSObject.Wrap(this.isAVI);
            NSDictionary["isCDR"] = Claunia.PropertyList.NSObject.Wrap(this.isCDR);
            NSDictionary["isANI"] = Claunia.PropertyList.NSObject.Wrap(this.isANI);
            NSDictionary["isIDF"] = Claunia.PropertyList.NSObject.Wrap(this.isIDF);
            NSDictionary["isMID"] = Claunia.PropertyList.NSObject.Wrap(this.isMID);
            NSDictionary["isCPR"] = Claunia.PropertyList.NSObject.Wrap(this.isCPR);
            NSDictionary["isCDA"] = Claunia.PropertyList.NSObject.Wrap(this.isCDA);
            // Keeps the object reachable until every field has been read, so it cannot be
            // finalized partway through the encode.
            GC.KeepAlive(this);
            return NSDictionary;
        }

        /// <summary>
        /// Restores each flag whose key is present; missing keys keep the values set by the
        /// constructor or an earlier load, so older saves with fewer keys still load.
        /// </summary>
        public override void initWithDictionary(Claunia.PropertyList.NSDictionary dic)
        {
            // Reused as the out target for every lookup; each TryGetValue overwrites it.
            Claunia.PropertyList.NSObject objA = null;
            // Runs before the null check, so the base state is restored even when dic is null.
            base.initWithDictionary(dic);
            // With a null dictionary, all eighteen flags keep their current values.
            if (dic != null)
            {
                objA = null;
                if (dic.TryGetValue("searchWAV", out objA))
                {
                    // The cast throws InvalidCastException if the value under this key is not an
                    // NSNumber, for example a string. Flags restored before that point stay set,
                    // and the ones after it are not loaded.
                    this.searchWAV = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("searchWEBP", out objA))
                {
                    this.searchWEBP = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("searchAVI", out objA))
                {
                    this.searchAVI = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("searchCDR", out objA))
                {
                    this.searchCDR = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("searchMID", out objA))
                {
                    this.searchMID = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("searchANI", out objA))
                {
                    this.searchANI = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("searchIDF", out objA))
                {
                    this.searchIDF = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("searchCPR", out objA))
                {
                    this.searchCPR = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("searchCDA", out objA))
                {
                    this.searchCDA = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }

                // The is flags are restored independently of the search flags. A dictionary with
                // isWAV true and searchWAV false loads as written, because no step here checks
                // that the two agree.
                if (dic.TryGetValue("isWAV", out objA))
                {
                    this.isWAV = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isWEBP", out objA))
                {
                    this.isWEBP = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isAVI", out objA))
                {
                    this.isAVI = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isCDR", out objA))
                {
                    this.isCDR = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isANI", out objA))
                {
                    this.isANI = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isIDF", out objA))
                {
                    this.isIDF = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isMID", out objA))
                {
                    this.isMID = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isCPR", out objA))
                {
                    this.isCPR = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
                if (dic.TryGetValue("isCDA", out objA))
                {
                    this.isCDA = ((Claunia.PropertyList.NSNumber)objA).ToBool();
                }
            }
            // Keeps the object reachable until every field has been assigned, as in
            // encodeToDictionary.
            GC.KeepAlive(this);
        }
    }
}
