using System.Windows;
using System.Windows.Controls;
using WpfHexaEditor.Dialog;

namespace DD
{
    public partial class HexViewerWindow
    {
        private FindWindow findWindow;

        /// <summary>
        /// Opens the hex control's find dialog (Ctrl+F). Its two find buttons are switched to the
        /// fixed search of ReflectionExtensions; one dialog is kept per window.
        /// </summary>
        private void FindMenu_Click(object sender, RoutedEventArgs e)
        {
            if (findWindow != null)
            {
                findWindow.Activate();
                return;
            }
            byte[] selection = HexEdit.SelectionLength > 0 && HexEdit.SelectionLength <= 1024 ? HexEdit.SelectionByteArray : null;
            findWindow = new FindWindow(HexEdit, selection) { Owner = this };

            var findFirst = findWindow.GetFieldValue<Button>("FindFirstButton");
            if (findFirst != null)
            {
                ReflectionExtensions.RemoveClickEvent(findFirst);
                findFirst.Click += findWindow.FindFirstButton_Click_Fixed;
            }
            var findNext = findWindow.GetFieldValue<Button>("FindNextButton");
            if (findNext != null)
            {
                ReflectionExtensions.RemoveClickEvent(findNext);
                findNext.Click += findWindow.FindNextButton_Click_Fixed;
            }

            findWindow.Closed += (s, args) => findWindow = null;
            findWindow.Show();
        }
    }
}
