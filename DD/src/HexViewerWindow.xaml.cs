/*
 * Shows a read-only hex editor window and trims the editor's context menu to a fixed set of
 * entries. The constructor restores the window's size, position and state from the "HexWindow"
 * preferences. Window_Closed saves them back, then tears down the editor's provider, caret, grids
 * and panels before disposing it and forcing a collection.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DD.classes;
using NortaRo;
using WpfHexaEditor;
using WpfHexaEditor.Core;

namespace DD
{
    public partial class HexViewerWindow : Window
    {
        private UserPreferences userPrefs;

        /// <summary>
        /// Held weakly, so this window does not keep the DiskInfo alive on its own.
        /// </summary>
        public WeakReference<DiskInfo> disk;

        public HexViewerWindow()
        {
            this.InitializeComponent();
            this.HexEdit.ReadOnlyMode = true;
            var c = this.HexEdit.ContextMenu;
            // Context-menu positions that stay visible; every other position is hidden.
            List<int> l = new() { 4, 5, 6, 12, 15, 16, 17 };
            // For example, item 3 is collapsed while item 4 stays visible. Items that are neither
            // MenuItem nor Separator are left unchanged.
            for (int n = 0; n < c.Items.Count; n++)
            {
                if (!l.Contains(n))
                {
                    if (c.Items[n] is MenuItem)
                        ((MenuItem)c.Items[n]).Visibility = System.Windows.Visibility.Collapsed;
                    if (c.Items[n] is Separator)
                        ((Separator)c.Items[n]).Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            // PreviewKeyDown tunnels down from the window, so Ctrl+F and Escape are seen here
            // before the hex editor receives them.
            PreviewKeyDown += new KeyEventHandler(HexViewerWindow_KeyDown);
            DiskDrill.GA.Telemetry.ga4HexEditorUsed();

            userPrefs = new UserPreferences("HexWindow");
            Height = userPrefs.WindowHeight;
            Width = userPrefs.WindowWidth;
            Top = userPrefs.WindowTop;
            Left = userPrefs.WindowLeft;
            WindowState = userPrefs.WindowState;
        }

        private void HexViewerWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape still closes the window while Ctrl is held, because only F returns early.
            if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
            {
                if (e.Key == Key.F)
                {
                    FindMenu_Click(sender, e);
                    return;
                }
            }
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                //Release these resources to avoid crashes (UserPreferences for example).

                userPrefs.WindowHeight = Height;
                userPrefs.WindowWidth = Width;
                userPrefs.WindowTop = Top;
                userPrefs.WindowLeft = Left;
                userPrefs.WindowState = WindowState;
                userPrefs.Save();
                HexEdit.Stream = null;
                // The caret is looked up by field name and stopped before the provider is closed.
                var _caret = HexEdit.GetFieldValue<Caret>("_caret");
                _caret?.Stop();
                HexEdit.CloseProvider(true);
                HexEdit.ContextMenu.Items.Clear();
                // Each named field is read, emptied of children, then cleared on the editor.
                HexEdit.ClearFieldValue("_provider");
                HexEdit.ClearFieldValue("_caret");
                HexEdit.GetFieldValue<Grid>("BaseGrid").Children.Clear();
                HexEdit.ClearFieldValue("BaseGrid");
                HexEdit.GetFieldValue<Grid>("StatusBarGrid").Children.Clear();
                HexEdit.ClearFieldValue("StatusBarGrid");
                HexEdit.GetFieldValue<Grid>("MarkerGrid").Children.Clear();
                HexEdit.ClearFieldValue("MarkerGrid");
                HexEdit.GetFieldValue<StackPanel>("HexDataStackPanel").Children.Clear();
                HexEdit.ClearFieldValue("HexDataStackPanel");
                HexEdit.GetFieldValue<StackPanel>("LinesInfoStackPanel").Children.Clear();
                HexEdit.ClearFieldValue("LinesInfoStackPanel");
                HexEdit.GetFieldValue<StackPanel>("HexHeaderStackPanel").Children.Clear();
                HexEdit.ClearFieldValue("HexHeaderStackPanel");
                HexEdit.GetFieldValue<StackPanel>("StringDataStackPanel").Children.Clear();
                HexEdit.ClearFieldValue("StringDataStackPanel");
                HexEdit.DataContext = null;
            }
            catch (Exception) { }
            // Dispose sits outside the try, so it runs even when an earlier teardown step fails.
            HexEdit.Dispose();
            HexEdit = null;
            PreviewKeyDown -= new KeyEventHandler(HexViewerWindow_KeyDown);
            //	GC.Collect() was added due to memory issues
            GC.Collect();
            // Blocks until the finalizers queued by the collection above have run.
            GC.WaitForPendingFinalizers();
        }
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                // While maximized, the height is capped at the work-area height plus 6.
                MaxHeight = System.Windows.SystemParameters.WorkArea.Height + 6;
            }
        }
    }
}
