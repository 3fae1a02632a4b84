/*
 * Shows a preview of one file-system item, or a placeholder for no item or for a multi-selection,
 * in a WPF panel. The display values live in dependency properties that the XAML binds to.
 * ShowPreviewItem, MultiSelectPreview and ShowEmptyPreview fill or clear those properties and
 * drive the embedded PreviewControl, which renders file contents, while folders get only an image.
 * CurrentItem records what is shown, and assigning it also switches the info panel through
 * IsInfoVisible. Callers learn of changes through OnPreviewItemChanged, and of the close and
 * unfasten buttons through their own events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;

using NortaRo;
using DD.classes;
using Utils = DD.classes.Utils;

namespace DD.UserControls
{
    public partial class ucPreviewPanel : UserControl
    {
        #region Dependency properties

        /// <summary>
        /// None of these properties is registered with metadata, so each starts at its type's
        /// default and has no change callback; the methods below set them and the XAML reads them.
        /// </summary>
        public static DependencyProperty SourceItemProperty =
            DependencyProperty.Register("SourceItem", typeof(AbstractFSObject), typeof(ucPreviewPanel));
        public AbstractFSObject SourceItem
        {
            get { return (AbstractFSObject)GetValue(SourceItemProperty); }
            set { SetValue(SourceItemProperty, value); }
        }

        public static DependencyProperty FileTypeSizeProperty =
            DependencyProperty.Register("FileTypeSize", typeof(string), typeof(ucPreviewPanel));
        public string FileTypeSize
        {
            get { return (string)GetValue(FileTypeSizeProperty); }
            set { SetValue(FileTypeSizeProperty, value); }
        }

        public static DependencyProperty RecoveryChanceVisibleProperty =
            DependencyProperty.Register("RecoveryChanceVisible", typeof(Visibility), typeof(ucPreviewPanel));
        public Visibility RecoveryChanceVisible
        {
            get { return (Visibility)GetValue(RecoveryChanceVisibleProperty); }
            set { SetValue(RecoveryChanceVisibleProperty, value); }
        }

        public static DependencyProperty RecoveryChanceProperty =
            DependencyProperty.Register("RecoveryChance", typeof(FSObjectRecoveryChance), typeof(ucPreviewPanel));
        public FSObjectRecoveryChance RecoveryChance
        {
            get { return (FSObjectRecoveryChance)GetValue(RecoveryChanceProperty); }
            set { SetValue(RecoveryChanceProperty, value); }
        }

        public static DependencyProperty ChanceHintProperty =
            DependencyProperty.Register("ChanceHint", typeof(string), typeof(ucPreviewPanel));
        public string ChanceHint
        {
            get { return (string)GetValue(ChanceHintProperty); }
            set { SetValue(ChanceHintProperty, value); }
        }

        public static DependencyProperty FileNameProperty =
            DependencyProperty.Register("FileName", typeof(string), typeof(ucPreviewPanel));
        public string FileName
        {
            get { return (string)GetValue(FileNameProperty); }
            set { SetValue(FileNameProperty, value); }
        }

        public static DependencyProperty ShowWindowEnabledProperty =
            DependencyProperty.Register("ShowWindowEnabled", typeof(bool), typeof(ucPreviewPanel));
        public bool ShowWindowEnabled
        {
            get { return (bool)GetValue(ShowWindowEnabledProperty); }
            set { SetValue(ShowWindowEnabledProperty, value); }
        }

        public static DependencyProperty FileDateProperty =
            DependencyProperty.Register("FileDate", typeof(string), typeof(ucPreviewPanel));
        public string FileDate
        {
            get { return (string)GetValue(FileDateProperty); }
            set { SetValue(FileDateProperty, value); }
        }

        public static DependencyProperty FilePathProperty =
            DependencyProperty.Register("FilePath", typeof(string), typeof(ucPreviewPanel));
        public string FilePath
        {
            get { return (string)GetValue(FilePathProperty); }
            set { SetValue(FilePathProperty, value); }
        }

        public static DependencyProperty PathCaptionProperty =
            DependencyProperty.Register("PathCaption", typeof(string), typeof(ucPreviewPanel));
        public string PathCaption
        {
            get { return (string)GetValue(PathCaptionProperty); }
            set { SetValue(PathCaptionProperty, value); }
        }

        public static DependencyProperty FileMarkProperty =
            DependencyProperty.Register("FileMark", typeof(bool?), typeof(ucPreviewPanel));
        public bool? FileMark
        {
            get { return (bool?)GetValue(FileMarkProperty); }
            set { SetValue(FileMarkProperty, value); }
        }

        public static DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(AbstractFSObject), typeof(ucPreviewPanel));
        public AbstractFSObject SelectedItem
        {
            get { return (AbstractFSObject)this.GetValue(SelectedItemProperty); }
            set
            {
                // Assigning in code toggles the info panel before storing the value; a binding
                // that writes SelectedItemProperty directly goes through SetValue and skips this
                // setter.
                IsInfoVisible = (value != null);
                SetValue(SelectedItemProperty, value);
            }
        }
        public static DependencyProperty CurrentItemProperty =
            DependencyProperty.Register("CurrentItem", typeof(AbstractFSObject), typeof(ucPreviewPanel));
        public AbstractFSObject CurrentItem
        {
            get { return (AbstractFSObject)this.GetValue(CurrentItemProperty); }
            set
            {
                // Same rule as SelectedItem: a non-null item shows the info panel and null hides
                // it, which the methods below rely on whenever they clear CurrentItem.
                IsInfoVisible = (value != null);
                SetValue(CurrentItemProperty, value);
            }
        }
        #endregion

        /// <summary>
        /// Unfasten passes this control as sender, while close passes the clicked button's sender;
        /// the item-changed event is raised after a new item is shown or the empty preview is set.
        /// </summary>
        public event EventHandler OnUnfastenButtonClick = null;
        public event EventHandler OnCloseButtonClick = null;
        public event EventHandler OnPreviewItemChanged = null;

        /// <summary>
        /// Written by GetPreview through its out parameter each time an item is shown.
        /// </summary>
        public bool IsFileIcon = false;

        bool _isInfoVisible;

        public bool IsSeparateWindow { get; set; }
        public bool IsInfoVisible
        {
            get
            {
                return _isInfoVisible;
            }
            set
            {
                _isInfoVisible = value;
                // In a separate window the info panel stays collapsed and its grid row is shrunk
                // to zero whatever the flag says; the flag itself is still stored.
                if (IsSeparateWindow)
                {
                    panelInfo.Visibility = System.Windows.Visibility.Collapsed;
                    RowInfo.Height = new GridLength(0);
                }
                else
                {
                    panelInfo.Visibility = _isInfoVisible ? Visibility.Visible : Visibility.Collapsed;
                }
                ShowHideInfoPanel(_isInfoVisible);
            }
        }
        public ucPreviewPanel()
        {
            InitializeComponent();
            IsSeparateWindow = false;
            // IsSeparateWindow is set first because this setter reads it; running the setter
            // starts the control with the info panel collapsed.
            IsInfoVisible = false;
        }
        public void ResetPreview()
        {
            // Puts back the placeholder image and shuts the content preview; it neither shows
            // panEmpty nor raises OnPreviewItemChanged, which ShowEmptyPreview adds.
            imgPreview.PreviewImage = Utils.FindImageByName("EmptyPreview");
            IsInfoVisible = false;
            PreviewControl.ResetPreview();
            PreviewControl.ClosePreview();
            CurrentItem = null;
        }
        public void MultiSelectPreview(string cnt, string size)
        {
            // A shell icon stands in for the preview while several items are selected, and no
            // single item becomes current.
            imgPreview.PreviewImage = Properties.Resources.shell32_133.ImageSourceFromBitmap();
            IsInfoVisible = false;
            PreviewControl.ResetPreview();
            PreviewControl.ClosePreview();
            CurrentItem = null;
            // Must follow CurrentItem = null, whose setter collapses panelInfo again; after this
            // the stored IsInfoVisible stays false while the panel is shown.
            panelInfo.Visibility = Visibility.Visible;
            RecoveryChanceVisible = Visibility.Collapsed;
            panEmpty.Visibility = Visibility.Collapsed;
            imgPreview.Visibility = Visibility.Visible;
            // Both texts are shown as the caller passes them, so the caller formats the count and
            // the total size.
            FileName = cnt;
            FileTypeSize = size;
            FilePath = string.Empty;
            FileDate = string.Empty;
            PathCaption = string.Empty;
        }

        public void ShowEmptyPreview(bool show = true)
        {
            if (show)
            {
                // ResetPreview already clears CurrentItem and hides the info panel; the extra
                // steps here add the empty placeholder, unmark the item and tell listeners that
                // nothing is previewed.
                ResetPreview();
                PreviewControl.ClosePreview();
                panEmpty.Visibility = Visibility.Visible;
                imgPreview.Visibility = Visibility.Collapsed;
                IsInfoVisible = false;
                FileMark = false;
                CurrentItem = null;
                OnPreviewItemChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Only swaps the placeholder for the image and shows info; it leaves CurrentItem
                // and the bound texts untouched, so ShowPreviewItem fills them afterwards.
                panEmpty.Visibility = Visibility.Collapsed;
                imgPreview.Visibility = Visibility.Visible;
                IsInfoVisible = true;
            }
        }

        public void ShowPreviewItem()
        {
            // Falls back to the empty placeholder when no source item is bound.
            if (SourceItem != null)
            {
                ShowPreviewItem(SourceItem);
            }
            else
            {
                ShowEmptyPreview(true);
            }
        }

        public void ShowPreviewItem(AbstractFSObject item)
        {

            if (item == null)
            {
                CurrentItem = null;
                imgPreview.PreviewImage = Utils.FindImageByName("EmptyPreview");
                ShowEmptyPreview(true);
                return;
            }
            // Showing the item already shown does nothing: no reload and no event. Because
            // CurrentItem is set before the try block, an item whose display threw is also skipped
            // on the next call until another item or null is shown.
            if (CurrentItem == item) return;

            this.CurrentItem = item;
            this.ShowEmptyPreview(false);
            // Files start with the image hidden and PreviewControl shows it through
            // OnShowImagePreview when it needs it; folders show their image at once.
            imgPreview.Visibility = item.IsFolder ? Visibility.Visible : Visibility.Collapsed;
            try
            {
                ShowHideInfoPanel(true);
                imgPreview.PreviewImage = CurrentItem.GetPreview(out IsFileIcon);
                FileName = CurrentItem.Label;
                FilePath = CurrentItem.fileName;
                PathCaption = DD.Resources.Strings.Default_aspx.msg2071;
                if (CurrentItem.IsFolder)
                {
                    var folder = (AbstractFolder)CurrentItem;
                    // For a folder the text is size then count, for example "12 MB - 34 item(s)";
                    // for a file it is type then size, such as "JPEG image - 2 MB".
                    FileTypeSize = string.Format("{0} - {1} item(s)", CurrentItem.StringSize, folder.allCount.ToString());
                }
                else
                {
                    FileTypeSize = string.Format("{0} - {1}", CurrentItem.StringType, CurrentItem.StringSize);
                }
                FileMark = CurrentItem.Mark;
                FileDate = DD.Resources.Strings.Default_aspx.msg2753;
                // An empty date string is replaced by a fixed resource text, so the date line
                // always has the caption plus one value.
                if (CurrentItem.StringDate.Length == 0) FileDate += " " + DD.Resources.Strings.Default_aspx.msg0059;
                else FileDate += " " + CurrentItem.StringDate;
                this.ChanceHint = CurrentItem.StringChance();
                this.RecoveryChance = CurrentItem.RecoveryChance();
                this.RecoveryChanceVisible = CurrentItem.RecoveryChanceVisible();
                // Only files go to PreviewControl for content rendering; for a folder any earlier
                // file preview is reset and closed.
                if (!CurrentItem.IsFolder)
                {
                    PreviewControl.ShowPreviewItem(CurrentItem);
                }
                else
                {
                    PreviewControl.ResetPreview();
                    PreviewControl.ClosePreview();
                }

                // Raised only when every step above succeeded; an exception skips it and is just
                // logged.
                OnPreviewItemChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (RuntimeWrappedException ex)
            {
                // Catches objects thrown that are not Exception instances; only a wrapped string
                // is logged, any other wrapped value is dropped silently.
                if (ex.WrappedException is string message)
                {
                    Logger.Info("ShowPreviewItem exception: {0}", message);
                }
            }
            catch (Exception ex)
            {
                Logger.Info("ShowPreviewItem exception: {0}", ex.Message);
            }
        }

        private void btnUnfasten_Click(object sender, RoutedEventArgs e)
        {
            OnUnfastenButtonClick?.Invoke(this, EventArgs.Empty);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            PreviewControl.ResetPreview();
            PreviewControl.ClosePreview();
            // Listeners run after the content preview is closed but before CurrentItem is cleared,
            // so they can still read the item that was shown.
            if (OnCloseButtonClick != null) OnCloseButtonClick(sender, EventArgs.Empty);
            CurrentItem = null;
        }

        public void ShowHideInfoPanel(bool show)
        {
            if (IsSeparateWindow) show = IsInfoVisible;
        }

        public void UpdateMark()
        {
            // Re-reads the mark from the shown item, for when it was changed elsewhere; with no
            // current item the mark is left as it is.
            if (CurrentItem != null) FileMark = CurrentItem.Mark;
        }

        private void OnShowSystemPreview(object sender, EventArgs e)
        {
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing the handler before adding ours keeps a single subscription even if Loaded
            // fires more than once, and drops any other subscriber.
            PreviewControl.OnShowImagePreview = null;
            PreviewControl.OnShowImagePreview += OnShowImagePreview;
        }

        void OnShowImagePreview(object sender, EventArgs e)
        {
            // Counterpart of the hiding done in ShowPreviewItem for files: PreviewControl calls
            // this when the image should be seen.
            imgPreview.Visibility = Visibility.Visible;
        }
    }
}
