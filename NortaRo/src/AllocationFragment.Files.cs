using System.Collections.Generic;

namespace NortaRo
{
    public partial class AllocationFragment
    {
        /// <summary>The file fragments that share this allocation range.</summary>
        public List<FileFragment> _files;
    }
}
