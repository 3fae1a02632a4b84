/*
 * A WPF user control holds the rotate, info and pin buttons of a floating preview panel and passes
 * each click on as a plain event with empty arguments. The constructor sets the button images and
 * restores the pin state, and the pin handler saves that state again before raising its event.
 */
using DD.classes;
using System;
using System.Windows.Controls;

namespace DD.UserControls
{
    /// <summary>
    /// This is a user control class for the buttons that rotate, show info and pin the floating panel
    /// Interaction logic for ucFloatingPreviewButtons.xaml
    /// </summary>
    public partial class ucFloatingPreviewButtons : UserControl
    {
        #region EVENTS
        public event EventHandler OnButtonClickPin;
        public event EventHandler OnButtonClickInfo;
        public event EventHandler OnButtonClickRotate;
        #endregion

        public ucFloatingPreviewButtons()
        {
            // This must run first, because btnRotate and btnPin are created by it.
            InitializeComponent();

            //rotate
            btnRotate.OnImage = Properties.Resources.previewRotate_200pct.ImageSourceFromBitmap();
            // The same image is used for both states, so the rotate button looks the same whether
            // checked or not.
            btnRotate.OffImage = Properties.Resources.previewRotate_200pct.ImageSourceFromBitmap();
            btnRotate.isChecked = true;

            //pinpanel
            btnPin.OnImage = Properties.Resources.previewPanelPinOn_200pct.ImageSourceFromBitmap();
            btnPin.OffImage = Properties.Resources.previewPanelPin_200pct.ImageSourceFromBitmap();
            // A missing value gives 0, so the panel starts unpinned; any nonzero value restores it
            // as pinned.
            btnPin.isChecked = Convert.ToBoolean(DD.classes.RegistryHelper.GetIntValue("PreviewPin", 0));
        }

        private void btnInfo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without any subscriber, the click is ignored.
            if (OnButtonClickInfo != null)
                OnButtonClickInfo(sender, EventArgs.Empty);
        }

        private void btnPin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            //save pin state as a registry key
            classes.RegistryHelper.SaveIntValue(Convert.ToInt32(btnPin.isChecked), "PreviewPin");
            if (OnButtonClickPin != null)
                OnButtonClickPin(sender, EventArgs.Empty);
        }

        private void btnRotate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (OnButtonClickRotate != null)
                OnButtonClickRotate(sender, EventArgs.Empty);
        }
    }  
}
