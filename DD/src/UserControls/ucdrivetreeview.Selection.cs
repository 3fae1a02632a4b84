using NortaRo;
using DD.classes;
using DD.ViewModels;

namespace DD.UserControls;

public partial class ucDriveTreeView
{
    /// <summary>The disk of the selected row; null when nothing is selected.</summary>
    public DiskInfoWrapper SelectedItem()
    {
        return SelectedTreeItem?.DIWrapper;
    }

    /// <summary>Selects the disk and scans it with all recovery methods.</summary>
    public void SearchLostData(DiskInfoWrapper item)
    {
        if (item?.dInfo == null)
            return;
        SetSelectedItem(item);
        RunSpecificScan(ScanType.stMegaScan);
    }

    /// <summary>Opens the protection settings of the disk.</summary>
    public void ShowProtectionConfigure(DiskInfoWrapper item)
    {
        if (item?.dInfo == null)
            return;
        if (ViewModel is StorageStartViewModel storage)
        {
            storage.SelectedItem = item;
            storage.ConfigureProtect();
            return;
        }
        Global.Instance.HomeModel?.SwitchToExtras(MainViewMode.mProtect, item);
    }
}
