using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DD.ViewModels;

namespace DD.Views
{
    /// <summary>
    /// The data protection screen: its buttons call ProtectViewModel's actions (listKind 0 for the
    /// folders, 1 for the patterns).
    /// </summary>
    public partial class ProtectView : BaseView
    {
        // The folder list is the volume's own list, changed in place: the view re-reads it after
        // each action.
        private ProtectViewModel ViewModel
        {
            get { return DataContext as ProtectViewModel; }
        }

        public ProtectView()
        {
            InitializeComponent();
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.ResetAction();
        }

        private void btnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.AddAction(0, null);
            lbFolders.Items.Refresh();
        }

        /// <summary>RemoveAction removes in the given order, so the indices go highest first.</summary>
        private void btnRemoveFolder_Click(object sender, RoutedEventArgs e)
        {
            List<int> indices = lbFolders.SelectedItems.Cast<object>().Select(x => lbFolders.Items.IndexOf(x)).Where(i => i >= 0).OrderByDescending(i => i).ToList();
            if (indices.Count > 0)
                ViewModel?.RemoveAction(0, indices);
            lbFolders.Items.Refresh();
        }

        private void btnDefaultFolders_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.DefaultsAction(0);
            lbFolders.Items.Refresh();
        }

        private void btnAddPattern_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.AddAction(1, null);
        }

        private void btnRemovePattern_Click(object sender, RoutedEventArgs e)
        {
            List<int> indices = dgPatterns.SelectedItems.Cast<NortaRo.VaultPattern>().Select(x => x.index).OrderByDescending(i => i).ToList();
            if (indices.Count > 0)
                ViewModel?.RemoveAction(1, indices);
        }

        private void btnDefaultPatterns_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.DefaultsAction(1);
        }

        private void dgPatterns_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Commit)
                ViewModel?.EditEnding();
        }
    }
}
