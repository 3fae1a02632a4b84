/*
 * Collects backup settings for the selected disk: a destination folder, a file name, an image
 * type, and a From/To range in bytes (cbFormat index 0) or sectors (any other index). Assigning
 * SelectedDisk calls UpdateLimits, which resets the range to the whole volume and sets the Stepper
 * bounds for the current unit. Typing in the range boxes restarts a two-second timer, and then
 * OnTextChangedAction rounds and clamps the value so that From and To stay at least minBackupSized
 * apart. btnOk_Click checks the folder and name, stores the folder in _path and the history, and
 * closes with DialogResult true. The caller then reads FilePath and PartialRange; reading FilePath
 * clears _path, so only the first read includes the folder.
 */
namespace DD
{
    /// <summary>
    /// Interaction logic for BackupParamsWindow.xaml
    /// </summary>
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq;
    using System.Text.RegularExpressions; // for string manip
    using System.Timers;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    using AT.MIN;

    using DD.classes;

    using NortaRo;

    public partial class BackupParamsWindow : Window
    {

        /// <summary>
        /// Smallest allowed gap between From and To, in bytes; sector mode divides it by the sector
        /// size, e.g. 131072 / 512 = 256 sectors.
        /// </summary>
        ulong minBackupSized = 131072; //128K
        /// <summary>
        /// Allowed minimum and maximum for one range box, in the unit currently chosen in cbFormat.
        /// </summary>
        public class Stepper
        {
            public Stepper()
            {
                MinValue = 0;
                MaxValue = 0;
                Increment = 1;
            }
            public ulong MinValue { get; set; }
            public ulong MaxValue { get; set; }
            public ulong Increment { get; set; }

        }

        DiskInfoWrapper disk = null;

        string _path = string.Empty;
        Stepper FromStep { get; set; }
        Stepper ToStep { get; set; }

        /// <summary>
        /// True unless the range covers the whole volume: From is 0 and To equals the volume size
        /// in bytes, or the sector count in sector mode (1 GiB at 512-byte sectors gives To =
        /// 2097152).
        /// </summary>
        bool IsPartial
        {
            get
            {
                var volumeSize = SelectedDisk.dInfo.size;
                if ((FromValue != 0) || (ToValue != ((cbFormat.SelectedIndex == 0) ? volumeSize : volumeSize / (ulong)SelectedDisk.dInfo.sectorSize)))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Turns From/To into a byte offset and length by multiplying by 1 or the sector size; e.g.
        /// sector mode, 512-byte sectors, From 100, To 356 gives location 51200 and length 131072.
        /// The subtraction relies on To staying at or above From, which OnTextChangedAction keeps.
        /// </summary>
        public RangeBackup PartialRange
        {
            get
            {
                ulong mult = (ulong)(((cbFormat.SelectedIndex == 0) ? 1 : SelectedDisk.dInfo.sectorSize));
                ulong len = ToValue * mult;
                len -= FromValue * mult;

                var res = new RangeBackup();
                res.location = FromValue * mult;
                res.length = len;
                return res;
            }
        }

        /// <summary>
        /// Drops the current extension from FileName by replacing its text with nothing, adds dd,
        /// dmg or iso by cbTypeFormat index (index 0 or any unlisted index gives dd), writes the
        /// result back into FileName, and joins it to _path. E.g. "disk.img" with index 2 becomes
        /// "disk.iso".
        /// </summary>
        public string FilePath
        {
            get
            {
                string pp = _path;
                _path = string.Empty;
                string ext = System.IO.Path.GetExtension(FileName);
                if (!string.IsNullOrEmpty(ext))
                {
                    FileName = FileName.Replace(ext, "");
                }
                ext = "dd";
                switch (cbTypeFormat.SelectedIndex)
                {
                    case 0:
                    default:
                        ext = "dd";
                        break;
                    case 1:
                        ext = "dmg";
                        break;
                    case 2:
                        ext = "iso";
                        break;
                }
                FileName = string.Format("{0}.{1}", FileName, ext);
                pp = System.IO.Path.Combine(pp, FileName);
                return pp;
            }
        }

        /// <summary>
        /// The setter recomputes the range limits at once, so From and To are reset each time a
        /// disk is assigned.
        /// </summary>
        public DiskInfoWrapper SelectedDisk
        {
            get { return disk; }
            set
            {
                disk = value;
                UpdateLimits();
            }
        }
        public string FileName
        {
            get { return (string)GetValue(FileNameProperty); }
            set { SetValue(FileNameProperty, value); }
        }
        /// <summary>
        /// From and To are in bytes or sectors depending on cbFormat; they are dependency
        /// properties so bindings in the window follow changes made here.
        /// </summary>
        public ulong FromValue
        {
            get { return (ulong)GetValue(FromValueProperty); }
            set { SetValue(FromValueProperty, value); }
        }

        public ulong ToValue
        {
            get { return (ulong)GetValue(ToValueProperty); }
            set { SetValue(ToValueProperty, value); }
        }
        // Dependency Properties
        public static DependencyProperty FileNameProperty =
            DependencyProperty.Register("FileName", typeof(string), typeof(BackupParamsWindow));
        public static DependencyProperty FromValueProperty =
            DependencyProperty.Register("FromValue", typeof(ulong), typeof(BackupParamsWindow));

        public static DependencyProperty ToValueProperty =
            DependencyProperty.Register("ToValue", typeof(ulong), typeof(BackupParamsWindow));


        /// <summary>
        /// One-shot debounce timer for the range boxes, replaced on every text change.
        /// </summary>
        System.Threading.Timer timer;

        // Event Handlers
        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Marks any typed text containing a non-digit as handled, which stops it from reaching
            // the box.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        /// <summary>
        /// Clears the selection and disables OK when the chosen folder lies on a volume of the disk
        /// being backed up.
        /// </summary>
        private void cbLastSavePath_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectedDisk == null)
                return;
            if (cbLastSavePath.SelectedItem == null)
                return;
            string patch = cbLastSavePath.SelectedItem.ToString();
            if (string.IsNullOrEmpty(patch) || !(CheckDestination(patch)))
            {
                cbLastSavePath.SelectedIndex = -1;
                btnOk.IsEnabled = false;
            }
            else
            {
                btnOk.IsEnabled = true;
            }
        }

        /// <summary>
        /// Uses the selected disk's first parent when it has parents, otherwise the disk itself,
        /// and rejects the path when it starts with the DOS path of any child volume, e.g.
        /// "D:\Backups" against a child at "D:\". Any exception is logged and the path is then
        /// accepted.
        /// </summary>
        private bool CheckDestination(string path)
        {
            try
            {
                var p = SelectedDisk.dInfo.parents != null && (SelectedDisk.dInfo.parents.Count() > 0) ? SelectedDisk.dInfo.parents[0] : SelectedDisk.dInfo;

                foreach (DiskInfo n in p.children)
                {
                    if (!(string.IsNullOrEmpty(n.VolumeDosPath)) && (path.StartsWith(n.VolumeDosPath)))
                        return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Info("CheckDestination: {0}", ex.Message);
            }

            return true;
        }


        private void btnSaveBrowse_Click(object sender, RoutedEventArgs e)
        {
            // A chosen folder on the source disk only shows a warning; an accepted folder goes
            // into the history, which reloads and reselects the combo box.
            var tmpath = Utils.openFolder(this);

            if (string.IsNullOrEmpty(tmpath))
                return;

            if (!CheckDestination(tmpath))
            {
                CustomMessageBoxWindow custoBox = new CustomMessageBoxWindow(Tools.sprintf(Localizer.LocalizeString.Invoke("msg3772"), tmpath), DD.Resources.Strings.Default_aspx.msg3770, MessageBoxButton.OK, MessageBoxImage.Warning);
                custoBox.OkButtonText = DD.Resources.Strings.Default_aspx.msgok;
                custoBox.ShowDialog();
                return;
            }
            if (tmpath != null)
                SaveLastRecoverPath(tmpath);
        }
        private void cbFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateLimits();
        }

        /// <summary>
        /// Runs its checks in this order: a folder is selected, it is not on the source disk, it is
        /// writable, and the file name has no invalid characters. It returns at the first failure
        /// and leaves the dialog open.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Sanity Checks
            if (cbLastSavePath.SelectedItem == null) // Sanity Check a folder is selected
            {
                CustomMessageBoxWindow custoBox = new CustomMessageBoxWindow(DD.Resources.Strings.Default_aspx.msg3771, "", MessageBoxButton.OK, MessageBoxImage.Warning);
                custoBox.OkButtonText = DD.Resources.Strings.Default_aspx.msgok;
                custoBox.ShowDialog();

                return;
            }
            string patch = cbLastSavePath.SelectedItem.ToString();

            if (!CheckDestination(patch))
            {
                CustomMessageBoxWindow custoBox = new CustomMessageBoxWindow(Tools.sprintf(Localizer.LocalizeString.Invoke("msg3772"), patch), DD.Resources.Strings.Default_aspx.msg3770, MessageBoxButton.OK, MessageBoxImage.Warning);
                custoBox.OkButtonText = DD.Resources.Strings.Default_aspx.msgok;
                custoBox.ShowDialog();
                return;
            }
            if (!Utils.IsDirectoryWritable(patch))
            {
                CustomMessageBoxWindow custoBox = new CustomMessageBoxWindow(Tools.sprintf(Localizer.LocalizeString.Invoke("msg3300"), patch), DD.Resources.Strings.Default_aspx.msg3770, MessageBoxButton.OK, MessageBoxImage.Warning);
                custoBox.OkButtonText = DD.Resources.Strings.Default_aspx.msgok;
                custoBox.ShowDialog();
                return;
            }
            if (FileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            {
                CustomMessageBoxWindow custoBox = new CustomMessageBoxWindow(DD.Resources.Strings.Default_aspx.msg3583, DD.Resources.Strings.Default_aspx.msg3584, MessageBoxButton.OK, MessageBoxImage.Warning);
                custoBox.OkButtonText = DD.Resources.Strings.Default_aspx.msgok;
                custoBox.ShowDialog();
                return;
            }
            // _path is set only after every check has passed, so FilePath includes a folder only
            // after a successful OK.
            _path = patch;

            SaveLastRecoverPath(patch);
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Clearing _path means a later read of FilePath yields just the file name.
            _path = string.Empty;
            DialogResult = false;
            Close();
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Applies the value immediately when focus leaves, without waiting for the timer.
            OnTextChangedAction(sender, null);
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke discards the pending timer and starts a new 2000 ms one-shot (period
            // Infinite). Its callback runs off the UI thread, so it posts OnTextChangedAction to
            // the dispatcher with BeginInvoke.
            if (timer != null)
                timer.Dispose();
            timer = new System.Threading.Timer((obj) =>
            {
                Action x = () => OnTextChangedAction(sender, EventArgs.Empty);
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, x);
                timer.Dispose(); // reset timer
            },
         null, 2000, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// In byte mode, rounds down to a whole sector, e.g. 1000 with 512-byte sectors becomes
        /// 512. Sector values pass unchanged, and 512 is used when no disk is set.
        /// </summary>
        private UInt64 RoundSizeFrom(UInt64 val)
        {
            UInt64 size = 512;
            if (SelectedDisk != null && SelectedDisk.dInfo != null)
                size = (UInt64)SelectedDisk.dInfo.sectorSize;

            if (cbFormat.SelectedIndex == 0 && (val % size) != 0)
                return ((val / size) * size);
            return val;
        }

        /// <summary>
        /// In byte mode, rounds up to a whole sector, e.g. 1000 becomes 1024 with 512-byte sectors.
        /// </summary>
        private UInt64 RoundSizeTo(UInt64 val)
        {
            UInt64 size = 512;
            if (SelectedDisk != null && SelectedDisk.dInfo != null)
                size = (UInt64)SelectedDisk.dInfo.sectorSize;

            if (cbFormat.SelectedIndex == 0 && (val % size) != 0)
                return (((val / size) + 1) * size);
            return val;
        }

        private void OnTextChangedAction(object sender, EventArgs e)
        {
            // Handlers are detached so that writing the normalized text back at the end does not
            // restart the debounce timer; they are reattached at the end.
            this.tbFromRange.TextChanged -= TextBox_TextChanged;
            this.tbToRange.TextChanged -= TextBox_TextChanged;
            TextBox txtBox = (TextBox)sender;
            UInt64 val = 0;
            // Minimum gap in the current unit; this requires SelectedDisk to be set.
            UInt64 minSize = (cbFormat.SelectedIndex == 0) ? minBackupSized : minBackupSized / (UInt64)SelectedDisk.dInfo.sectorSize;

            try
            {
                // Empty text counts as 0. Text that fails to parse falls back to the From minimum
                // or the To maximum.
                if (txtBox.Text.Length > 0)
                    val = Convert.ToUInt64(txtBox.Text);
            }
            catch (Exception) // Too large value
            {
                if (txtBox == tbFromRange)
                    val = FromStep.MinValue;
                if (txtBox == tbToRange)
                    val = ToStep.MaxValue;
            }
            // Rounds From down and clamps it to its bounds. If the gap to To is below minSize, To
            // is pushed to From + minSize when that fits, otherwise From keeps its old value. E.g.
            // To 200000 and input 100000 in bytes: rounded to 99840, the gap is too small, so To
            // becomes 230912.
            if (txtBox == this.tbFromRange)
            {
                val = RoundSizeFrom(val);
                if (val > FromStep.MaxValue)
                    val = FromStep.MaxValue;
                if (val < FromStep.MinValue)
                    val = FromStep.MinValue;

                if (val >= ToValue || ((ToValue - val) < minSize)) // Not enough place for minimum size backup. Move To slider.
                {
                    if (ToStep.MaxValue >= val + minSize)
                        ToValue = val + minSize;
                    else
                        val = FromValue;
                }
                FromValue = val;
            }
            // Rounds To up, raises it to at least minSize and clamps it to its bounds. If it ends
            // up under From or closer than minSize, the previous To is kept.
            if (txtBox == this.tbToRange)
            {
                val = RoundSizeTo(val);
                if (val < minSize)
                    val = minSize;
                if (val > ToStep.MaxValue)
                    val = ToStep.MaxValue;
                if (val < ToStep.MinValue)
                    val = ToStep.MinValue;

                if (val < FromValue || minSize > (val - FromValue)) // Not enough place for minimum size backup. Return to previous value
                {
                    val = ToValue;
                }
                ToValue = val;
            }
            // Shows the normalized value, which may differ from what was typed.
            txtBox.Text = val.ToString();
            this.tbFromRange.TextChanged += TextBox_TextChanged;
            this.tbToRange.TextChanged += TextBox_TextChanged;
        }

        /// <summary>
        /// Index 0 is the byte unit and index 1 the sector unit, matching the checks elsewhere.
        /// SelectionChanged is subscribed only after the initial selection.
        /// </summary>
        public BackupParamsWindow()
        {
            // Init
            InitializeComponent();
            FromStep = new Stepper();
            ToStep = new Stepper();

            // Format list
            this.cbFormat.Items.Add(DD.Resources.Strings.Default_aspx.msg3463);
            this.cbFormat.Items.Add(DD.Resources.Strings.Default_aspx.msg3462);
            this.cbFormat.SelectedIndex = 0;
            // Last Restore Path list
            ReloadLastPath();
            this.cbFormat.SelectionChanged += cbFormat_SelectionChanged;
        }

        /// <summary>
        /// Forces To to at least the minimum gap and From below To. It moves To up to From plus the
        /// gap when that fits under the maximum, otherwise it sets To to the maximum and puts From
        /// one gap before it.
        /// </summary>
        private void updateRangeValues()
        {
            UInt64 size = (cbFormat.SelectedIndex == 0) ? minBackupSized : minBackupSized / (UInt64)SelectedDisk.dInfo.sectorSize;

            if (ToValue < size)
                ToValue = size;
            if (FromValue >= ToValue)
            {
                if ((FromValue + size) <= ToStep.MaxValue)
                    ToValue = RoundSizeTo(FromValue + size);
                else
                {
                    FromValue = RoundSizeFrom(ToStep.MaxValue - size);
                    ToValue = ToStep.MaxValue;
                }
            }

        }
        /// <summary>
        /// Resets to the whole volume and sets the bounds so that From can go at most one minimum
        /// gap below the end. E.g. 1 GiB at 512-byte sectors in sector mode: To = 2097152, From max
        /// 2096896, To min 256. Handlers are detached so the reset does not start the debounce
        /// timer.
        /// </summary>
        void UpdateLimits()
        {
            if (SelectedDisk == null || SelectedDisk.dInfo == null)
                return;

            this.tbFromRange.TextChanged -= TextBox_TextChanged;
            this.tbToRange.TextChanged -= TextBox_TextChanged;
            UInt64 volumeSize = SelectedDisk.dInfo.size;
            UInt64 sectorSize = (UInt64)SelectedDisk.dInfo.sectorSize;
            FromValue = 0;
            FromStep.MinValue = 0;
            if (cbFormat.SelectedIndex == 0)// bytes
            {
                FromStep.MaxValue = volumeSize - minBackupSized;
                ToStep.MinValue = minBackupSized;
                ToStep.MaxValue = volumeSize;
                ToStep.Increment = sectorSize;
                FromStep.Increment = sectorSize;
                ToValue = volumeSize;
            }
            else //Sectors
            {
                UInt64 secCount = volumeSize / sectorSize;
                FromStep.MaxValue = secCount - minBackupSized / sectorSize;
                ToStep.MinValue = minBackupSized / sectorSize;
                ToStep.MaxValue = secCount;
                ToStep.Increment = 1;
                FromStep.Increment = 1;
                ToValue = secCount;
            }
            this.tbFromRange.TextChanged += TextBox_TextChanged;
            this.tbToRange.TextChanged += TextBox_TextChanged;

        }


        /// <summary>
        /// Lists the history newest first (walking it backwards, since new entries are appended),
        /// keeping only folders that exist and are writable. OK is enabled only when at least one
        /// entry remains, and that entry is then selected.
        /// </summary>
        private void ReloadLastPath()
        {
            cbLastSavePath.SelectionChanged += cbLastSavePath_SelectionChanged;
            var paths = RegistryHelper.GetMultyStringValue("BackupPathHistory");
            this.cbLastSavePath.Items.Clear();
            if (paths.Count() == 0)
            {
                this.cbLastSavePath.IsEnabled = false;
                this.cbLastSavePath.SelectedIndex = -1;
                btnOk.IsEnabled = false;
                return;
            }
            for (int i = paths.Count() - 1; i >= 0; i--)
            {
                string p = paths[i];
                if (Utils.IsDirectoryWritable(p) && DiskInfoWrapper.DirectoryExists(p))
                    this.cbLastSavePath.Items.Add(p);
            }
            if (cbLastSavePath.Items.Count > 0)
            {
                this.cbLastSavePath.IsEnabled = true;
                this.cbLastSavePath.SelectedIndex = 0;
                btnOk.IsEnabled = true;
            }
            else
            {
                this.cbLastSavePath.IsEnabled = false;
                cbLastSavePath.SelectedIndex = -1;
                btnOk.IsEnabled = false;
            }
            cbLastSavePath.SelectionChanged += cbLastSavePath_SelectionChanged;
        }
        // Open save folder browser
        public static string openFolder(Window w)
        {
            // Opens the folder browser at LastBackupPath and warns when the chosen folder is not
            // writable, but still returns it. It returns null when the browser throws.
            try
            {
                string defaultPath = RegistryHelper.GetStringValue("LastBackupPath", "");
                string folderPath = FolderBrowser.Show(w, Localizer.LocalizeString.Invoke("msg2839"), defaultPath, null);
                if (folderPath != null && (!Utils.IsDirectoryWritable(folderPath)))
                {
                    CustomMessageBoxWindow custoBox = new CustomMessageBoxWindow(DD.Resources.Strings.Default_aspx.msg0347, DD.Resources.Strings.Default_aspx.msgerror, MessageBoxButton.OK, MessageBoxImage.Warning);
                    custoBox.OkButtonText = DD.Resources.Strings.Default_aspx.msgok;
                    custoBox.ShowDialog();
                }
                return folderPath;
            }
            catch (System.Runtime.CompilerServices.RuntimeWrappedException exc)
            {
                // Non-Exception objects thrown from native code arrive wrapped; the message is
                // logged only when the thrown object is a string.
                string message;
                message = exc.WrappedException as string;
                if (message != null) { Logger.Info(message); }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
            }

            return null;
        }

        private void SaveLastRecoverPath(string path)
        {
            // Records the path as LastBackupPath, moves it to the end of the history by removing
            // an equal entry first, keeps at most 10 entries by dropping the oldest at index 0,
            // saves the history and refreshes the combo box.
            RegistryHelper.SaveStringValue(path, "LastBackupPath");

            var paths = RegistryHelper.GetMultyStringValue("BackupPathHistory");
            // Remove 'duplicates'
            foreach (string p in paths)
            {
                if (p == path)
                {
                    paths.Remove(p);
                    // The loop ends right after the removal because the collection it enumerates
                    // has just changed.
                    break;
                }
            }
            paths.Add(path);
            if (paths.Count() > 10)
                paths.RemoveAt(0);
            RegistryHelper.SaveMultyStringValue(paths, "BackupPathHistory");
            this.ReloadLastPath();
            cbLastSavePath.SelectionChanged += cbLastSavePath_SelectionChanged;
        }
        private void btnHelpLink_Click(object sender, RoutedEventArgs e)
        {
            Utils.OpenUrl("https://www.vendor.example/dmgbackup/");
        }
        private void ComboBox_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            System.Windows.Controls.ComboBox box = sender as System.Windows.Controls.ComboBox;
            var popUp = box.Template.FindName("Popup", box) as Popup;

            // The null check attaches the placement callback once, not on every mouse entry.
            if (popUp != null && popUp.CustomPopupPlacementCallback == null)
                popUp.CustomPopupPlacementCallback += popupFix;
        }

        /// <summary>
        /// Places the drop-down directly under the combo box by offsetting it by the box's height.
        /// </summary>
        private CustomPopupPlacement[] popupFix(Size popupSize, Size targetSize, Point offset)
        {
            offset.Y = targetSize.Height;
            return new CustomPopupPlacement[]
            {
        new CustomPopupPlacement(offset,
         PopupPrimaryAxis.Horizontal)
            };

        }
    }



}
