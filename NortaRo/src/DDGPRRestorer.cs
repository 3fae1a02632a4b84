/*
 * Part of a restorer that writes its state to a property-list dictionary and reads it back through
 * the base class; Dispose calls closeSource.
 */
using System;

using Newtonsoft.Json;
using Claunia.PropertyList;
using System.Runtime.CompilerServices;


using NortaRo.Constants;

namespace NortaRo
{
	partial class DDGPRRestorer : AbstractRestorer, IDisposable
    {

        private void InitializeCount()
        {
        }

        private void ResetCount()
        {
        }


        public override NSDictionary encodeToDictionary()
        {
            NSDictionary dic = base.encodeToDictionary();
            // If the base class returns no dictionary, an empty one is returned instead, so
            // callers never get null.
            if (dic == null) {
                dic = new NSDictionary();

            }
                        return dic;

        }

	public override void initWithDictionary(NSDictionary dic)
    {
		base.initWithDictionary(dic);
    }



		// Protected implementation of Dispose pattern. 
		protected virtual void Dispose(bool disposing)
        {
            // Runs whatever the disposing flag is.
            closeSource();
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Tells the runtime not to finalize this object once Dispose has run.
            GC.SuppressFinalize(this);
        }
    }
}
