using System;
using System.Windows;

namespace DD.Views
{
    public partial class StorageInfoView
    {
        /// <summary>The scan button: the screen that holds this panel starts its job.</summary>
        private void MainButton_Click(object sender, RoutedEventArgs e)
        {
            MainButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The last session link: the screen opens the disk's last session.</summary>
        private void LastSessionButton_Click(object sender, RoutedEventArgs e)
        {
            LinkedButtonClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
