/*
 * Keeps a whitespace set and a name, and carries that name through a property-list dictionary so a
 * handler's state can be saved and later restored. encodeToDictionary writes the base state and
 * then the name, and initWithDictionary reads them back in the same order.
 */
using Claunia.PropertyList;
using Microsoft.VisualBasic.CompilerServices;
using System;

namespace NortaRo
{
    internal partial class DeepSTL : DeepAbstract
    {
        /// <summary>
        /// Unlike DeepGED's set, this one includes plain space.
        /// </summary>
        static DeepSTL()
        {
            DeepSTL.whiteSpace = new char[]
            {
                ' ',
                '\t',
                '\v',
                '\f'
            };
        }

        public DeepSTL(DeepScanner scanner, ulong block) : base(scanner, block)
        {
        }

        /// <summary>
        /// The name is written only when non-null; on load a missing key leaves m_Name unchanged.
        /// </summary>
        public override NSDictionary encodeToDictionary()
        {
            NSDictionary nSDictionary = base.encodeToDictionary();
            if (this.m_Name != null)
            {
                NSObject value = NSObject.Wrap(this.m_Name);
                nSDictionary["name"] = value;
            }
            GC.KeepAlive(this);
            return nSDictionary;
        }

        /// <summary>
        /// The base state is restored first, even when dic is null. The name is read only when its
        /// key is present, and a stored value that is not a string makes the cast throw.
        /// </summary>
        public override void initWithDictionary(NSDictionary dic)
        {
            NSObject obj = null;
            base.initWithDictionary(dic);
            if (dic != null)
            {
                obj = null;
                if (dic.TryGetValue("name", out obj))
                {
                    this.m_Name = (string)obj.ToObject();
                }
            }
            GC.KeepAlive(this);
        }

        private static char[] whiteSpace;

        private unsafe byte* fLocation;

        private string m_Name;
    }
}
