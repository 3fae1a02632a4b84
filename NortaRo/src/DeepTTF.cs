/*
 * Supports a TrueType font probe with a fixed list of required table tags, a helper that computes
 * an integer base-2 logarithm, and a routine that chooses a display name from font metadata.
 */
using System;
using System.Collections.Generic;


namespace NortaRo
{
    partial class DeepTTF: DeepAbstract
    {
        static string [] _requiredTables = {
            "cmap", "glyf", "head", "hhea", "hmtx", "loca", "maxp", "name", "post"
        };
		
		/// Constructor
		///
		/// <parm n="scanner">Scanner doing the work
		/// <\parm>
		/// <parm n="block">Starting block.
		/// <\parm>
        public DeepTTF (DeepScanner scanner, ulong block) : base (scanner, block)
		{
		}

		/// <summary>
		/// Returns floor(log2 v) by counting right shifts. For v = 20, v shifts to 10, 5, 2, 1 and
		/// then 0, giving 4. Both v = 0 and v = 1 give 0.
		/// </summary>
		private uint td_ilog2(uint v) {
			uint rslt = 0;

			v = v >> 1;

			if(v != 0) {
				do {
					rslt = rslt + 1;

					v = v >> 1;
				} while(v != 0);
			}

			return rslt;
		}

		/// <summary>
		/// Prefers fontFullName. Failing that, it joins fontFamly and fontManufacturer with " - ".
		/// Failing that, it joins whichever of the two is present with fontDescription. Otherwise
		/// it returns family, manufacturer or description alone, or null when none is present. A
		/// failed TryGetValue leaves its out variable null.
		/// </summary>
		private string makeFileName(Dictionary<string, string> meta)
		{
			string fontFamly = null;
			string fontManufacturer = null;
			string fontDescription = null;

			string fontFullName = null;
			if( meta.TryGetValue("fontFullName", out fontFullName) ) {
				GC.KeepAlive(this);
				return fontFullName;
			}

			fontFamly = null;
			fontManufacturer = null;
			meta.TryGetValue("fontFamly", out fontFamly);
			meta.TryGetValue("fontManufacturer", out fontManufacturer);
			if(fontFamly != null && fontManufacturer != null) {
				string result = fontFamly + " - " + fontManufacturer;
				GC.KeepAlive(this);
				return result;
			}

			fontDescription = null;
			meta.TryGetValue("fontDescription", out fontDescription);

			if(fontFamly != null || fontManufacturer != null) {
				if(fontDescription != null) {
					GC.KeepAlive(this);
					return (((fontFamly != null) ? fontFamly : fontManufacturer) + " - " + fontDescription);
				}
			}

			GC.KeepAlive(this);
			return (fontFamly != null ? fontFamly : (fontManufacturer != null ? fontManufacturer : fontDescription));
		}

    }
}
