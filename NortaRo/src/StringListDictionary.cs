using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Windows;
using Microsoft.VisualBasic.CompilerServices;

namespace NortaRo;

public class StringListDictionary : Dictionary<string, List<string>>
{
    public virtual List<string> this[string key]
    {
        get
        {
            List<string> list = null;
            if (!TryGetValue(key, out list))
            {
                return null;
            }
            return list;
        }
    }

}
