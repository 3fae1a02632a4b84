/*
 * Shows a preview panel (panPreview) in its own window, restoring size, position and state from
 * UserPreferences when the window is built and saving them when it closes. The constructor
 * connects the panel's ScaleChanged and OnPreviewItemChanged events to toolbar updates: the scale
 * text, the mark checkbox and the rotate and zoom controls. Keys are caught in the tunnelling
 * PreviewKeyDown; arrow keys are passed on through OnNavigationKeyEvent, and Escape, Space, plus
 * and minus are handled here. The pin state is kept in the registry value "PreviewPin", and
 * ChangePinWindow applies it to the window's owner and topmost flags.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DD.classes;
using NortaRo;
using DD.UserControls;

namespace DD
{
    /// <summary>
    /// Interaction logic for PreviewWindow.xaml
    /// </summary>
    public partial class PreviewWindow : Window
    {
        /// <summary>
        /// Raised by both Window_Closing and Preview_Closed, each time with EventArgs.Empty.
        /// </summary>
        public event EventHandler OnUnfastenClosing;
        /// <summary>
        /// Carries the arrow key's KeyEventArgs, so moving between items is done by whoever
        /// subscribes; the key is marked handled even when nobody does.
        /// </summary>
        public event EventHandler OnNavigationKeyEvent;
        private UserPreferences userPrefs { get; set; }

        public void ShowWindow()
        {
            Show();
        }

        public PreviewWindow()
        {
            InitializeComponent();
            // Stored geometry is looked up under the window's Name and applied before the window
            // is shown.
            userPrefs = new UserPreferences(Name);
            Height = userPrefs.WindowHeight;
            Width = userPrefs.WindowWidth;
            Top = userPrefs.WindowTop;
            Left = userPrefs.WindowLeft;
            WindowState = userPrefs.WindowState;
            // The panel runs in separate-window mode with its info hidden, and as DataContext it
            // is the source for the markup's bindings.
            panPreview.IsSeparateWindow = true;
            panPreview.IsInfoVisible = false;
            DataContext = panPreview;
            // Subscribing before InitTransformations means any scale change raised during it
            // already updates txtScale.
            panPreview.imgPreview.ScaleChanged += OnScaleChanged;
            panPreview.OnPreviewItemChanged += OnPreviewItemChanged;
            panPreview.imgPreview.InitTransformations();
            // Because PreviewKeyDown tunnels, these keys reach this handler before child controls
            // such as the preview image see them.
            PreviewKeyDown += HandleKeys;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (OnUnfastenClosing != null) {
                OnUnfastenClosing(sender, EventArgs.Empty);
            }
        }

        private void HandleKeys(object sender, KeyEventArgs e)
        {
            // Setting Handled stops further routing of the key; keys not listed here are left
            // unhandled.
            switch (e.Key) {
                case Key.Escape:
                    // Close Preview window
                    panPreview.ResetPreview();
                    // Preview_Closed calls ResetPreview again after it saves the geometry.
                    this.Close();
                    e.Handled = true;
                    break;
                case Key.Left:
                case Key.Right:
                case Key.Up:
                case Key.Down:
                    if (OnNavigationKeyEvent != null) {
                        OnNavigationKeyEvent(this, e);
                    }
                    e.Handled = true;
                    break;
                case Key.Space:
                    // Toggle mark preview
                    chkMark.IsChecked = !chkMark.IsChecked;
                    e.Handled = true;
                    break;

            // Работа с зумом
                case Key.Add:
                    // Key.Add and Key.Subtract are the numeric keypad keys; they zoom the same way
                    // as btnPlus and btnMinus.
                    panPreview.imgPreview.ZoomIn();
                    e.Handled = true;
                    break;
                case Key.Subtract:
                    panPreview.imgPreview.ZoomOut();
                    e.Handled = true;
                    break;
            }
        }

        private void Preview_Closed(object sender, EventArgs e)
        {
            // The current geometry is written back under the same Name key that the constructor
            // read.
            userPrefs.WindowHeight = Height;
            userPrefs.WindowWidth = Width;
            userPrefs.WindowTop = Top;
            userPrefs.WindowLeft = Left;
            userPrefs.WindowState = WindowState;
            userPrefs.Save();
            panPreview.ResetPreview();

            // An exception thrown by a subscriber stops here and is logged only when verbose
            // logging is on.
            try {
                OnUnfastenClosing?.Invoke(sender, EventArgs.Empty);
            }
            catch (Exception ex) {
                if (Logger.IsVerbose) {
                    Logger.Info("Preview_Closed: {0}", ex.Message);
                }
            }
        }

        public void ChangePinWindow()
        {
            // For a Window, GetWindow returns that window itself, so the owner and topmost flags
            // below act on this preview window.
            Window thisParentWindow = GetWindow(this);
            // Any nonzero stored value means pinned: the main window becomes the owner and the
            // window is topmost; otherwise both are cleared.
            if (Convert.ToBoolean(RegistryHelper.GetIntValue("PreviewPin", 0))) {
                thisParentWindow.Owner = Global.Instance.MainWindow; 
                thisParentWindow.Topmost = true;
            }
            else {
                thisParentWindow.Owner = null;
                thisParentWindow.Topmost = false;
            }
            // The toggle button follows Topmost, so it also matches the registry when this is
            // called without a click.
            btnPin.IsChecked = thisParentWindow.Topmost;
        }

        private void btnPin_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; Convert.ToInt32 gives 1 for true and 0 for false or
            // null, and ChangePinWindow then reads that value back.
            RegistryHelper.SaveIntValue(Convert.ToInt32(btnPin.IsChecked), "PreviewPin");
            ChangePinWindow();
        }

        private void btnRotate_Click(object sender, RoutedEventArgs e)
        {
            // Control rotation
            if (panPreview.imgPreview.RotateAngle == 270) {
                // Each click adds 90 degrees and 270 wraps to 0: 0, 90, 180, 270, 0.
                panPreview.imgPreview.RotateAngle = 0;
            }
            else {
                panPreview.imgPreview.RotateAngle = panPreview.imgPreview.RotateAngle + 90;
            }
        }

        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {

        }

        private void chkMark_Checked(object sender, RoutedEventArgs e)
        {
            // The checkbox state goes to the current item's Mark and then into the panel's
            // FileMark; with no item, FileMark is just cleared.
            if (panPreview.CurrentItem != null) {
                panPreview.CurrentItem.Mark = chkMark.IsChecked;
                panPreview.FileMark = panPreview.CurrentItem.Mark;
            }
            else {
                panPreview.FileMark = false;
            }
        }

        private void btnPlus_Click(object sender, RoutedEventArgs e)
        {
            panPreview.imgPreview.ZoomIn();
        }

        private void btnMinus_Click(object sender, RoutedEventArgs e)
        {
            panPreview.imgPreview.ZoomOut();
        }

        private void OnScaleChanged(object sender, EventArgs e)
        {
            txtScale.Text = panPreview.imgPreview.ScaleString;
        }

        private void OnPreviewItemChanged(object sender, EventArgs e)
        {
            // One value is reused: Collapsed if there is no current item, and Collapsed also for a
            // file icon. With an item that is a file icon, the checkbox shows but rotate and zoom
            // are hidden and zooming is off.
            var cnt = Visibility.Visible;

            if (panPreview.CurrentItem == null) {
                cnt = Visibility.Collapsed;
            }
            chkMark.Visibility = cnt;

            if (panPreview.IsFileIcon) {
                cnt = Visibility.Collapsed;
            }
            btnRotate.Visibility = cnt;
            btnMinus.Visibility = cnt;
            btnPlus.Visibility = cnt;
            txtScale.Visibility = cnt;
            if (cnt == Visibility.Visible) {
                panPreview.imgPreview.ZoomEnabled = true;
            }
            else {
                panPreview.imgPreview.ZoomEnabled = false;
            }

            // A minimized window is restored whenever the previewed item changes, so the new item
            // is seen.
            if (WindowState == WindowState.Minimized) {
                WindowState = WindowState.Normal;
            }
        }
    }
}
