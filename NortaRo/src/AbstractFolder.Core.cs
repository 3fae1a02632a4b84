using System.Collections.Generic;

namespace NortaRo;

public partial class AbstractFolder
{
    /// <summary>
    /// The folder's files and subfolders, in the order of the current sort.
    /// </summary>
    internal List<AbstractFSObject> _children;

}
