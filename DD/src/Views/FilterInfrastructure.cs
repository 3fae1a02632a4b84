using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using NortaRo;

namespace DD.Views
{
    /// <summary>
    /// What one results filter (show, file type, size, date, recovery chance) is set to. The
    /// results view model hands it to the session manager's filters (ApplyFilter).
    /// </summary>
    public class FilterObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _isActive;
        private string _filterTitle;
        private ImageSource _activeIcon;

        public FilterObject(FilterMode mode)
        {
            this.mode = mode;
        }

        public FilterMode mode { get; }

        /// <summary>The filter differs from "everything".</summary>
        public bool isActive
        {
            get => _isActive;
            set { _isActive = value; OnPropertyChanged(nameof(isActive)); }
        }

        /// <summary>The caption of the filter button while the filter is active.</summary>
        public string FilterTitle
        {
            get => _filterTitle;
            set { _filterTitle = value; OnPropertyChanged(nameof(FilterTitle)); }
        }

        public ImageSource ActiveIcon
        {
            get => _activeIcon;
            set { _activeIcon = value; OnPropertyChanged(nameof(ActiveIcon)); }
        }

        /// <summary>The filter's choices can be changed (the show filter is fixed in the plain view).</summary>
        public bool EnableItems { get; set; } = true;

        // fmShow (system files are hidden until the user shows them: SessionManager.filterSystem false)
        public bool isHideSystem { get; set; } = true;
        public bool isHideDuplicates { get; set; }
        /// <summary>The chosen ShowItem of the show filter.</summary>
        public object ObjectValue { get; set; }

        // fmFileType
        public FileGroupType FileType { get; set; } = FileGroupType.Unknown;
        public string Extension { get; set; }
        public bool IsExtension { get; set; }
        /// <summary>Extensions the type filter leaves out (the "other" entries of a group).</summary>
        public string[] ExcludeExt { get; set; }

        // fmSize (bytes; null: no bound)
        public ulong? FromSize { get; set; }
        public ulong? ToSize { get; set; }

        // fmDate (null: no bound)
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }

        // fmChances
        public RecoveryChanceFilter ChanceFilter { get; set; } = RecoveryChanceFilter.rcAll;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Base of the filter panels that a FilterButton drops down. Apply, reset and cancel go back
    /// to the button's handlers, with the panel as sender.
    /// </summary>
    public class FilterBaseView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>The filter this panel edits.</summary>
        public FilterObject FilterProperties { get; set; }

        /// <summary>The button that shows this panel.</summary>
        public FilterButton FilterControl { get; set; }

        /// <summary>Fills the panel from FilterProperties.</summary>
        public virtual void Init()
        {
        }

        /// <summary>The panel is about to drop down.</summary>
        public virtual void ShowingControl(object sender, EventArgs args)
        {
        }

        /// <summary>The panel closed.</summary>
        public virtual void ClosingControl(object sender, EventArgs args)
        {
        }

        /// <summary>Applies the panel's choice: the button's ApplyFilterAction runs with this panel.</summary>
        public virtual void ApplyAction(object sender, EventArgs args)
        {
            FilterControl?.RaiseApply(this);
        }

        /// <summary>Clears the panel's choice in FilterProperties.</summary>
        public virtual void ResetAction(object sender, EventArgs args)
        {
        }

        /// <summary>Resets the filter to "everything" and applies that.</summary>
        public virtual void ResetControl(object sender, EventArgs args)
        {
            if (FilterProperties != null)
                FilterProperties.isActive = false;
            FilterControl?.RaiseApply(this);
        }
    }

    /// <summary>
    /// A toolbar button of the results filters: checking it drops down its panel (CustomContent).
    /// It shows the filter's title while the filter is active.
    /// </summary>
    public class FilterButton : ToggleButton
    {
        private readonly Popup popup;
        private readonly TextBlock caption;
        private readonly TextBlock arrow;
        private FilterBaseView customContent;
        private string defaultTitle;
        private bool applied;

        public event EventHandler ApplyFilterAction;
        public event EventHandler CancelFilterAction;
        public event EventHandler ResetFilterAction;

        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(FilterButton), new PropertyMetadata(false));

        public FilterButton()
        {
            caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            arrow = new TextBlock { Text = " \u25BE", VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(caption);
            panel.Children.Add(arrow);
            Content = panel;
            popup = new Popup
            {
                PlacementTarget = this,
                Placement = PlacementMode.Bottom,
                StaysOpen = false
            };
            popup.Closed += (s, e) =>
            {
                IsChecked = false;
                customContent?.ClosingControl(this, EventArgs.Empty);
                // Closed without applying: the panel's changes are dropped.
                if (!applied)
                    CancelFilterAction?.Invoke(customContent, EventArgs.Empty);
            };
            Checked += (s, e) =>
            {
                if (customContent == null)
                    return;
                applied = false;
                customContent.ShowingControl(this, EventArgs.Empty);
                popup.IsOpen = true;
            };
            Unchecked += (s, e) => popup.IsOpen = false;
        }

        /// <summary>The panel the button drops down.</summary>
        public FilterBaseView CustomContent
        {
            get => customContent;
            set
            {
                customContent = value;
                popup.Child = value == null ? null : new Border
                {
                    Child = value,
                    Background = SystemColors.WindowBrush,
                    BorderBrush = SystemColors.ActiveBorderBrush,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(8)
                };
                if (value != null)
                    value.FilterControl = this;
                if (string.IsNullOrEmpty(defaultTitle) && value?.FilterProperties != null)
                    defaultTitle = value.FilterProperties.FilterTitle;
            }
        }

        /// <summary>The filter of the panel.</summary>
        public FilterObject FilterProperties => customContent?.FilterProperties;

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set { SetValue(IsActiveProperty, value); FontWeight = value ? FontWeights.Bold : FontWeights.Normal; }
        }

        /// <summary>The button's caption.</summary>
        public string Title
        {
            get => caption.Text;
            set
            {
                if (string.IsNullOrEmpty(defaultTitle))
                    defaultTitle = value;
                caption.Text = value;
            }
        }

        public bool ShowDropArrow
        {
            get => arrow.Visibility == Visibility.Visible;
            set => arrow.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void RaiseApply(FilterBaseView panel)
        {
            applied = true;
            popup.IsOpen = false;
            ApplyFilterAction?.Invoke(panel, EventArgs.Empty);
        }

        /// <summary>Resets the filter to "everything" (the results' "reset filters").</summary>
        public void ResetFilter()
        {
            if (customContent == null)
                return;
            ResetFilterAction?.Invoke(customContent, EventArgs.Empty);
            IsActive = false;
            if (!string.IsNullOrEmpty(defaultTitle))
                caption.Text = defaultTitle;
        }
    }

    /// <summary>A search box; TextChanged reports each change of SearchTextValue.</summary>
    public class SearchTextView : UserControl
    {
        public TextBox txtSearch { get; }

        public event RoutedEventHandler TextChanged;

        /// <summary>A search is asked for: Enter pressed, or the text cleared.</summary>
        public event EventHandler OnSearchAction;

        public SearchTextView()
        {
            txtSearch = new TextBox { MinWidth = 160 };
            txtSearch.TextChanged += (s, e) =>
            {
                TextChanged?.Invoke(this, e);
                if (txtSearch.Text.Length == 0)
                    OnSearchAction?.Invoke(this, EventArgs.Empty);
            };
            txtSearch.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                    OnSearchAction?.Invoke(this, EventArgs.Empty);
            };
            Content = txtSearch;
        }

        public string SearchTextValue
        {
            get => txtSearch.Text;
            set => txtSearch.Text = value ?? string.Empty;
        }
    }
}
