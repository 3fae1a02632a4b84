/*
 * Adapts a DiskInfoTreeItem hierarchy to ITreeModel for the drive tree list. A null parent stands
 * for the top level, so GetChildren(null) and Children both return the root's children rather than
 * the root itself.
 */
using System.Collections;

using DD.classes;

namespace DD.UserControls
{
    public partial class DriveItemModel : ITreeModel
    {
        public DriveItemModel(DiskInfoTreeItem node)
        {
            RootNode = node;
        }

        public DiskInfoTreeItem RootNode { get; set; }

        public IEnumerable GetChildren(DiskInfoTreeItem parent)
        {
            if (parent == null)
            {
                return RootNode.Children;
            }
            else
            {
                return parent.Children;
            }
        }

        public bool HasChildren(DiskInfoTreeItem node)
        {
            // A null node counts as childless, so callers may ask about the top level without a
            // null check.
            return node != null && node.Children.Count > 0;
        }

        public System.Collections.ObjectModel.ObservableCollection<DiskInfoTreeItem> Children
        {
            get { return RootNode.Children; }
        }
    }
}
