using System.Collections;
using DD.classes;

namespace DD.UserControls
{
    public partial class DriveItemModel
    {
        IEnumerable ITreeModel.GetChildren(object parent)
        {
            return GetChildren(parent as DiskInfoTreeItem);
        }

        bool ITreeModel.HasChildren(object parent)
        {
            return parent == null ? RootNode != null && RootNode.Children.Count > 0 : HasChildren(parent as DiskInfoTreeItem);
        }
    }
}
