/*
 * Folder node carrying a plain settable count of selected entries.
 */
namespace NortaRo
{
    class IOSFolder : AbstractFolder
    {
        private int selectedCount_DDD;
        public int selectedCount { get { return this.selectedCount_DDD; } set { this.selectedCount_DDD = value; } }
    } // class IOSFolder
} // namespace NortaRo
