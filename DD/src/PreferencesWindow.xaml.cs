/*
 * Sizes the preferences window to fit the screen that holds the main window, taking display
 * scaling into account. On a short work area the window gets a fixed height, centred on the
 * screen. Otherwise it sizes to its content and centres on its owner. Maximizing is undone in
 * Window_StateChanged, and ReloadPreferencies forwards to the General control.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using DD.classes;
using DD.UserControls;
using NortaRo;
using static DD.PreferencesWindow;

namespace DD
{
    /// <summary>
    /// Preferences form
    /// </summary>
    public partial class PreferencesWindow : Window
    {
        /// <summary>
        /// Index values passed to GetDeviceCaps to select which device capability to read.
        /// </summary>
        public enum DeviceCap
        {
            VERTRES = 10,
            DESKTOPVERTRES = 117,

            // http://pinvoke.net/default.aspx/gdi32/GetDeviceCaps.html
            LOGPIXELSX = 88,
            LOGPIXELSY = 90,
        };

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// Returns 96 divided by the desktop's horizontal logical DPI. For example, 96 DPI gives
        /// 1.0, and 144 DPI gives about 0.667.
        /// </summary>
        private static float GetScalingFactor()
        {
            var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            IntPtr desktop = g.GetHdc();
            int logicalPixelsX = GetDeviceCaps(desktop, (int)DeviceCap.LOGPIXELSX);

            return (96f / logicalPixelsX);
        }

        private List<UserControl> listControls;

        public PreferencesWindow()
        {
            listControls = new List<UserControl>();

            this.InitializeComponent();

            //fix for 6992
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(Global.Instance.MainWindow).Handle);
            var scaleFactor = GetScalingFactor();
            
            // For example, at 144 DPI a 1000-pixel work area scales to about 667, which is at most
            // 700. The height then becomes (1000 - 50) × 0.667, about 633. A 1080-pixel work area
            // scales to 720, so it takes the size-to-content branch.
            if((screen.WorkingArea.Height * scaleFactor) <= 700)
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                this.SizeToContent = SizeToContent.Manual;

                this.Height = (screen.WorkingArea.Height - 50) * scaleFactor; // screen.WorkingArea.Height is the display work area without "Task Bar" area.
            }
            else {
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                this.SizeToContent = SizeToContent.Height;
            }
        }

        private void btnGetHelp_Click(object sender, RoutedEventArgs e)
        {
            //5285
            Utils.OpenUrl(Localizer.LocalizeString("msg0607"));
        }

        /// <summary>
        /// maximised state prevention
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Any attempt to maximize is immediately reverted to the normal state.
            if (WindowState == System.Windows.WindowState.Maximized)WindowState = System.Windows.WindowState.Normal;
        }

        //Telling the General control to refresh settings
        public void ReloadPreferencies()
        {
            ucGeneral.ReloadSettings();
        }
    }
}
