/*
 * Code-behind for the backup progress screen, linking a BackupProcessViewModel taken from the
 * DataContext to a grid control and a log list. The view model is resolved lazily on the first
 * read of ViewModel. That read also hands the view model a reference back to this view and pushes
 * any existing backup range into the grid. Width changes recompute a shared notification offset,
 * and the log list can be scrolled to its newest entry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Security.Cryptography;
using DD;
using DD.classes;
using DD.UserControls;
using DD.ViewModels;
using NortaRo;
using System.Collections.Specialized;
using System.Windows.Media.Animation;
using System.Timers;

namespace DD.Views
{
	/// <summary>
	/// Interaction logic for BackupProcessView.xaml
	/// </summary>
	public partial class BackupProcessView : BaseView
    {
		private BackupProcessViewModel? _viewModel;
		ScrollViewer? scrollViewer = null;

		private BackupProcessViewModel ViewModel
		{
			get
			{
				if (_viewModel == null)
				{
					// Assumes DataContext already holds a BackupProcessViewModel; the cast throws
					// otherwise, and a null DataContext leaves _viewModel null.
					_viewModel = (BackupProcessViewModel)this.DataContext;
					_viewModel.View = this;
					this.DataContext = _viewModel;

					if (_viewModel.BackupRange != null)
					{
						this.ReloadGrid(_viewModel.BackupRange);
					}
				}
				return _viewModel;
			}
		}

		public BackupProcessView()
		{
			InitializeComponent();

			this.SizeChanged += BackupProcessView_SizeChanged;
		}

		public void ReloadGrid()
		{
			this.DrawGrid.RenderGrid();
		}

		/// <summary>
		/// The invalidate flag is passed unchanged to the grid; the one-argument overload below
		/// always passes false.
		/// </summary>
		public void ReloadGrid(RangeBackup? range, bool invalidate)
		{
			this.DrawGrid.BackupRangeChanged(range, invalidate);
		}

		public void ReloadGrid(RangeBackup? range)
		{
			this.ReloadGrid(range, false);
		}

		private void BackupProcessView_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (e.WidthChanged)
			{
				// The cast binds before the division, so the fraction is dropped first: a width of
				// 1001.7 gives 1001 / 2 = 500, then 500 - 210 = 290 as the left margin. The bottom
				// margin is fixed at 63. Widths under 420 give a negative left margin.
				int width = (int)e.NewSize.Width / 2;
				width -= 210;
				Thickness offset = new Thickness(width, 0, 0, 63);
				Global.Instance.NotificationsOffset = offset;
			}
		}

		public void ScrollToLastItem()
		{
			if (scrollViewer == null)
			{
				// Walks the list's template, taking its first child as a Border and that Border's
				// first child as the ScrollViewer. The result is cached for later calls, and
				// either cast throws if the template is shaped differently.
				var border = (Border)VisualTreeHelper.GetChild(this.LogListView, 0);
				this.scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(border, 0);  
			}

            if (scrollViewer != null)
            {
				scrollViewer.ScrollToBottom();
			} else
            {
				// Reached only when the lookup yielded null; indexing Count - 1 needs at least one
				// item in the list.
				this.LogListView.ScrollIntoView(this.LogListView.Items[this.LogListView.Items.Count - 1]);
			}
		}

		private void ItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				this.LogListView.ScrollIntoView(this.LogListView.Items[this.LogListView.Items.Count - 1]);
			}
		}

        private void DrawGrid_Loaded(object sender, RoutedEventArgs e)
        {
			// Reading ViewModel here triggers the lazy resolution above, so the grid gets its
			// block count and any current range once it has loaded.
			this.DrawGrid.BlocksCount = this.ViewModel.BlocksCount;
        }
    }
}
