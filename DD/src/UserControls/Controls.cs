using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DD.classes;
using DD.Commands;
using NortaRo;

namespace DD.UserControls
{
    /// <summary>An item of the main menu drop-down that can show a check mark.</summary>
    public class CheckedComboBoxItem : ComboBoxItem
    {
        public static readonly DependencyProperty CheckedProperty =
            DependencyProperty.Register(nameof(Checked), typeof(bool), typeof(CheckedComboBoxItem),
                new PropertyMetadata(false, (d, e) => ((CheckedComboBoxItem)d).UpdateMark()));

        private readonly TextBlock mark = new TextBlock { Width = 16, Text = string.Empty };

        public bool Checked
        {
            get => (bool)GetValue(CheckedProperty);
            set => SetValue(CheckedProperty, value);
        }

        private void UpdateMark()
        {
            mark.Text = Checked ? "\u2713" : string.Empty;
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (newContent is string text)
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(mark);
                panel.Children.Add(new TextBlock { Text = text });
                Content = panel;
            }
        }
    }

    /// <summary>An item of the main menu drop-down with an image (submenu entries).</summary>
    public class ImagedComboBoxItem : ComboBoxItem
    {
        public ImageSource Image { get; set; }
    }

    /// <summary>A combo box whose items carry images.</summary>
    public class ImageComboBox : ComboBox
    {
    }

    /// <summary>A tray menu entry for one disk (S.M.A.R.T. state); DiskInfo is the disk.</summary>
    public class ContextMenuItem : MenuItem
    {
        public DiskInfoWrapper DiskInfo { get; set; }
    }

    /// <summary>A toggle button that shows OnImage while checked and OffImage otherwise.</summary>
    public class OnOffButton : ToggleButton
    {
        private readonly Image image = new Image { Stretch = Stretch.None };
        private ImageSource onImage;
        private ImageSource offImage;

        public OnOffButton()
        {
            Content = image;
            Checked += (s, e) => Update();
            Unchecked += (s, e) => Update();
        }

        public ImageSource OnImage
        {
            get => onImage;
            set { onImage = value; Update(); }
        }

        public ImageSource OffImage
        {
            get => offImage;
            set { offImage = value; Update(); }
        }

        public bool isChecked
        {
            get => IsChecked == true;
            set { IsChecked = value; Update(); }
        }

        private void Update()
        {
            image.Source = IsChecked == true ? onImage : offImage;
        }
    }

    /// <summary>The preview image: zoom (wheel, ZoomIn/ZoomOut) and rotation by RotateAngle.</summary>
    public class ZoomableImage : Image
    {
        private readonly ScaleTransform scale = new ScaleTransform(1, 1);
        private readonly RotateTransform rotate = new RotateTransform(0);
        private double rotateAngle;

        /// <summary>Raised when the zoom changed; ScaleString tells it as a percentage.</summary>
        public event EventHandler ScaleChanged;

        public ZoomableImage()
        {
            InitTransformations();
        }

        public bool ZoomEnabled { get; set; } = true;

        public ImageSource PreviewImage
        {
            get => Source;
            set { Source = value; InitTransformations(); }
        }

        public double RotateAngle
        {
            get => rotateAngle;
            set
            {
                rotateAngle = ((value % 360) + 360) % 360;
                rotate.Angle = rotateAngle;
            }
        }

        public string ScaleString => string.Format("{0:0}%", scale.ScaleX * 100);

        /// <summary>Back to 100% and no rotation.</summary>
        public void InitTransformations()
        {
            scale.ScaleX = scale.ScaleY = 1;
            rotateAngle = 0;
            rotate.Angle = 0;
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(rotate);
            LayoutTransform = group;
            ScaleChanged?.Invoke(this, EventArgs.Empty);
        }

        public void ZoomIn()
        {
            SetScale(scale.ScaleX * 1.25);
        }

        public void ZoomOut()
        {
            SetScale(scale.ScaleX / 1.25);
        }

        private void SetScale(double value)
        {
            if (!ZoomEnabled)
                return;
            value = Math.Max(0.1, Math.Min(10, value));
            scale.ScaleX = scale.ScaleY = value;
            ScaleChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!ZoomEnabled || Keyboard.Modifiers != ModifierKeys.Control)
                return;
            if (e.Delta > 0) ZoomIn(); else ZoomOut();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The placeholder shown where a list is empty (its text comes from the view model); a click
    /// on it raises Click.
    /// </summary>
    public class ucEmptyPlaceholder : UserControl
    {
        public event RoutedEventHandler Click;

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            Click?.Invoke(this, new RoutedEventArgs());
        }

        public ucEmptyPlaceholder()
        {
            var text = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("EmptyLabel"));
            Content = text;
        }
    }

    /// <summary>Tips shown while the disk list is empty; RotateTips shows the next one.</summary>
    public class ucTipView : UserControl
    {
        private static readonly string[] Tips =
        {
            "Connect the drive you want to recover files from; it appears in the list.",
            "A disk image (.dmg, .iso, .dd) can be attached from the menu and scanned like a disk.",
            "Choose a disk and search it for lost data; results can be reviewed while the scan runs.",
            "Do not save recovered files to the disk you are recovering from."
        };
        private readonly TextBlock text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private int index = -1;

        public ucTipView()
        {
            Content = text;
            RotateTips();
        }

        public void RotateTips()
        {
            index = (index + 1) % Tips.Length;
            text.Text = Tips[index];
        }
    }

    /// <summary>
    /// The licence agreement frame of the welcome window: agreeing records Settings\UserAgreements
    /// and raises OnCloseActionHandler; disagreeing quits the program.
    /// </summary>
    public class ucWelcomeFrame : UserControl
    {
        public event EventHandler OnCloseActionHandler;

        public ucWelcomeFrame()
        {
            var panel = new DockPanel { Margin = new Thickness(16), Width = 520 };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            var agree = new Button { Content = DD.Resources.Strings.Default_aspx.msgcontinue, MinWidth = 100, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var disagree = new Button { Content = DD.Resources.Strings.Default_aspx.msgquit, MinWidth = 100, IsCancel = true };
            agree.Click += BtnAgree_Click;
            disagree.Click += BtnDisagree_Click;
            buttons.Children.Add(agree);
            buttons.Children.Add(disagree);
            panel.Children.Add(buttons);
            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "Please read and accept the licence agreement to use the program. "
                     + "Continue accepts it; Quit declines it and closes the program."
            });
            Content = panel;
        }

        private void BtnAgree_Click(object sender, RoutedEventArgs e)
        {
            RegistryHelper.SaveIntValue(1, "UserAgreements");
            OnCloseActionHandler?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The agreement was declined: the program ends.</summary>
        public void BtnDisagree_Click(object sender, RoutedEventArgs e)
        {
            RegistryHelper.SaveIntValue(0, "UserAgreements");
            Application.Current?.Shutdown();
        }
    }

    /// <summary>A floating notification of the main view: title, text, image, an action button and a close button.</summary>
    public class ucFloatingNotification : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly TextBlock title = new TextBlock { FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly HtmlTextBlock.HtmlTextBlock html = new HtmlTextBlock.HtmlTextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        private readonly Image image = new Image { Width = 32, Height = 32, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Top };
        private readonly Button mainButton = new Button { Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };

        public ucFloatingNotification()
        {
            var close = new Button { Content = "\u2715", Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Top };
            close.Click += (s, e) => Global.Instance.MainCommand?.Execute(MainCommands.cmdNotificationClose, this);
            mainButton.Click += (s, e) => Global.Instance.MainCommand?.Execute(MainCommands.cmdNotificationMain, this);
            html.AddHandler(System.Windows.Documents.Hyperlink.ClickEvent, new RoutedEventHandler((s, e) =>
                Global.Instance.MainCommand?.Execute(MainCommands.cmdNotificationMain, this)));
            var text = new StackPanel();
            text.Children.Add(title);
            text.Children.Add(description);
            text.Children.Add(html);
            text.Children.Add(mainButton);
            var dock = new DockPanel { Margin = new Thickness(10) };
            DockPanel.SetDock(image, Dock.Left);
            DockPanel.SetDock(close, Dock.Right);
            dock.Children.Add(image);
            dock.Children.Add(close);
            dock.Children.Add(text);
            Content = new Border
            {
                Child = dock,
                Background = SystemColors.InfoBrush,
                BorderBrush = SystemColors.ActiveBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                MaxWidth = 420,
                Margin = new Thickness(0, 4, 0, 0)
            };
            UpdateButton();
        }

        public NotificationActionType NotificationType { get; set; }

        public string NotificationTitle
        {
            get => title.Text;
            set => title.Text = value ?? string.Empty;
        }

        public string NotificationDescription
        {
            get => description.Text;
            set { description.Text = value ?? string.Empty; html.Html = value ?? string.Empty; }
        }

        private string buttonTitle;
        public string NotificationButtonTitle
        {
            get => buttonTitle;
            set { buttonTitle = value; UpdateButton(); }
        }

        public ImageSource NotificationImage
        {
            get => image.Source;
            set { image.Source = value; image.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible; }
        }

        public bool NotificationTitleVisible
        {
            get => title.Visibility == Visibility.Visible;
            set { title.Visibility = value ? Visibility.Visible : Visibility.Collapsed; OnPropertyChanged(nameof(NotificationTitleVisible)); }
        }

        /// <summary>The text is shown as HTML (links run the notification's main action).</summary>
        public bool NotificationHtmlVisible
        {
            get => html.Visibility == Visibility.Visible;
            set { html.Visibility = value ? Visibility.Visible : Visibility.Collapsed; OnPropertyChanged(nameof(NotificationHtmlVisible)); }
        }

        public bool NotificationSimpleTextVisible
        {
            get => description.Visibility == Visibility.Visible;
            set { description.Visibility = value ? Visibility.Visible : Visibility.Collapsed; OnPropertyChanged(nameof(NotificationSimpleTextVisible)); }
        }

        private void UpdateButton()
        {
            mainButton.Content = buttonTitle;
            mainButton.Visibility = string.IsNullOrEmpty(buttonTitle) ? Visibility.Collapsed : Visibility.Visible;
        }

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>The rows of a disk's details (ucDriveInfoTabView): a header and a list of DetailedInfo.</summary>
    public class ucDetailedInfo : UserControl
    {
        private readonly TextBlock header = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };

        public ucDetailedInfo()
        {
            lvInfo = new ListView();
            var view = new GridView();
            view.Columns.Add(new GridViewColumn { DisplayMemberBinding = new System.Windows.Data.Binding("Caption"), Width = 200 });
            view.Columns.Add(new GridViewColumn { DisplayMemberBinding = new System.Windows.Data.Binding("Value"), Width = 260 });
            lvInfo.View = view;
            btnShowInSeparateWindow = new Button { Content = "\u2197", HorizontalAlignment = HorizontalAlignment.Right, Visibility = Visibility.Collapsed };
            var top = new DockPanel();
            DockPanel.SetDock(btnShowInSeparateWindow, Dock.Right);
            top.Children.Add(btnShowInSeparateWindow);
            top.Children.Add(header);
            var panel = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            panel.Children.Add(top);
            panel.Children.Add(lvInfo);
            Content = panel;
        }

        public ListView lvInfo { get; }
        public Button btnShowInSeparateWindow { get; }

        /// <summary>The rows shown.</summary>
        public IEnumerable<DetailedInfo> Info
        {
            get => lvInfo.ItemsSource as IEnumerable<DetailedInfo>;
            set => lvInfo.ItemsSource = value;
        }

        public void SetHeader(string text)
        {
            header.Text = text;
        }
    }

    /// <summary>A recent session of the old main window.</summary>
    public class ucSessionItem : UserControl
    {
        public SessionInfo info { get; set; }
    }

    /// <summary>A first-use hint of the old main window.</summary>
    public class ucOnboarding : UserControl
    {
        public void Hide()
        {
            Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>The results area of the old main window.</summary>
    public class ucFileListView : UserControl
    {
        public ucFileListView()
        {
            ScanFirstScreen = new Grid();
            Content = ScanFirstScreen;
        }

        /// <summary>The first screen of a scan (nothing found yet).</summary>
        public Grid ScanFirstScreen { get; }

        public void ShowPreview(bool show)
        {
            foreach (Window w in Application.Current.Windows)
            {
                if (w is PreviewWindow && !show)
                    w.Close();
            }
        }

        /// <summary>Closes the hex viewers of found files (they read the scanned disk).</summary>
        public void CloseAllHexWindowsIfNeed()
        {
            for (int i = Application.Current.Windows.Count - 1; i >= 0; --i)
            {
                if (Application.Current.Windows[i] is HexViewerWindow hex && hex.disk == null)
                    hex.Close();
            }
        }

        /// <summary>The results' root changed (its disk went away): the files are shown again.</summary>
        public void ReloadRootFolder()
        {
            SessionManager.shared.filesChanged(true);
        }

        /// <summary>Hands the session manager's filters to the shown files again.</summary>
        public void ApplyFilters()
        {
            SessionManager.shared.filesChanged(true);
        }
    }

    /// <summary>The recovery progress area of the old main window.</summary>
    public class ucRecoveryView : UserControl
    {
        public bool IsRecoverProgress => SessionManager.shared.isRecoveringNow;
    }

    /// <summary>Helpers to find named elements in a visual tree.</summary>
    public static class ucBreadCrumbs
    {
        public static T TryFindChild<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null)
                return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t && (string.IsNullOrEmpty(name) || t.Name == name))
                    return t;
                var found = TryFindChild<T>(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
