using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Strings = DD.Resources.Strings.Default_aspx;

namespace DD.classes
{
    /// <summary>
    /// The program's message box: a message (plain or HTML), an icon and up to three buttons whose
    /// captions can be set. Result tells the pressed button (None when closed otherwise). With a
    /// delay, RunDelay counts the Yes button down and presses it at zero.
    /// </summary>
    public class CustomMessageBoxWindow : Window
    {
        private readonly Button btnOk = new Button { MinWidth = 90, Margin = new Thickness(6, 0, 0, 0) };
        private readonly Button btnYes = new Button { MinWidth = 90, Margin = new Thickness(6, 0, 0, 0) };
        private readonly Button btnNo = new Button { MinWidth = 90, Margin = new Thickness(6, 0, 0, 0) };
        private readonly Button btnCancel = new Button { MinWidth = 90, Margin = new Thickness(6, 0, 0, 0) };
        private readonly int delaySeconds;
        private DispatcherTimer delayTimer;
        private int secondsLeft;

        /// <summary>The Yes button was pressed (non-modal use).</summary>
        public event EventHandler ButtonYesClickEvent;
        /// <summary>The No button was pressed (non-modal use).</summary>
        public event EventHandler ButtonNOClickEvent;

        public CustomMessageBoxWindow(string message, string caption, MessageBoxButton button, MessageBoxImage image)
            : this(message, caption, button, image, false)
        {
        }

        /// <param name="isHtml">The message holds HTML (links, bold).</param>
        public CustomMessageBoxWindow(string message, string caption, MessageBoxButton button, MessageBoxImage image, bool isHtml)
        {
            Title = caption ?? string.Empty;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            MaxWidth = 560;

            UIElement text;
            if (isHtml)
            {
                var html = new HtmlTextBlock.HtmlTextBlock { Html = message ?? string.Empty, TextWrapping = TextWrapping.Wrap };
                html.AddHandler(System.Windows.Documents.Hyperlink.ClickEvent, new RoutedEventHandler((s, e) =>
                {
                    if (e.OriginalSource is System.Windows.Documents.Hyperlink link && link.NavigateUri != null)
                        Utils.OpenUrl(link.NavigateUri.ToString());
                }));
                text = html;
            }
            else
            {
                text = new TextBlock { Text = message ?? string.Empty, TextWrapping = TextWrapping.Wrap };
            }

            var icon = new Image { Width = 32, Height = 32, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top, Source = IconFor(image) };
            var body = new DockPanel { Margin = new Thickness(16) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            DockPanel.SetDock(icon, Dock.Left);
            body.Children.Add(buttons);
            if (icon.Source != null)
                body.Children.Add(icon);
            body.Children.Add(text);
            Content = body;

            OkButtonText = Strings.msgok;
            YesButtonText = Strings.msgyes;
            NoButtonText = Strings.msgno;
            CancelButtonText = Strings.msgcancel;

            btnOk.Click += (s, e) => Finish(MessageBoxResult.OK);
            btnYes.Click += (s, e) => { StopDelay(); ButtonYesClickEvent?.Invoke(this, EventArgs.Empty); Finish(MessageBoxResult.Yes); };
            btnNo.Click += (s, e) => { StopDelay(); ButtonNOClickEvent?.Invoke(this, EventArgs.Empty); Finish(MessageBoxResult.No); };
            btnCancel.Click += (s, e) => Finish(MessageBoxResult.Cancel);

            switch (button)
            {
                case MessageBoxButton.OK:
                    buttons.Children.Add(btnOk);
                    btnOk.IsDefault = btnOk.IsCancel = true;
                    break;
                case MessageBoxButton.OKCancel:
                    buttons.Children.Add(btnOk);
                    buttons.Children.Add(btnCancel);
                    btnOk.IsDefault = true;
                    btnCancel.IsCancel = true;
                    break;
                case MessageBoxButton.YesNo:
                    buttons.Children.Add(btnYes);
                    buttons.Children.Add(btnNo);
                    btnYes.IsDefault = true;
                    break;
                case MessageBoxButton.YesNoCancel:
                    buttons.Children.Add(btnYes);
                    buttons.Children.Add(btnNo);
                    buttons.Children.Add(btnCancel);
                    btnYes.IsDefault = true;
                    btnCancel.IsCancel = true;
                    break;
            }
            Closed += (s, e) => StopDelay();
        }

        /// <param name="delaySeconds">After RunDelay, Yes is pressed when this many seconds pass.</param>
        public CustomMessageBoxWindow(string message, string caption, MessageBoxButton button, MessageBoxImage image, int delaySeconds)
            : this(message, caption, button, image, false)
        {
            this.delaySeconds = delaySeconds;
        }

        public MessageBoxResult Result { get; set; } = MessageBoxResult.None;

        public string OkButtonText { get => btnOk.Content as string; set => btnOk.Content = value; }
        public string YesButtonText { get => btnYes.Content as string; set => btnYes.Content = value; }
        public string NoButtonText { get => btnNo.Content as string; set => btnNo.Content = value; }
        public string CancelButtonText { get => btnCancel.Content as string; set => btnCancel.Content = value; }

        /// <summary>The Yes caption that the countdown adds its seconds to.</summary>
        public string YesLabel { get; set; }

        public Button Button_No => btnNo;

        /// <summary>Makes the second button (No) the default one.</summary>
        public void SetDefaultSecondButton()
        {
            btnYes.IsDefault = false;
            btnNo.IsDefault = true;
        }

        /// <summary>Starts the countdown of the Yes button.</summary>
        public void RunDelay()
        {
            if (delaySeconds <= 0)
                return;
            secondsLeft = delaySeconds;
            UpdateYesCaption();
            delayTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            delayTimer.Tick += (s, e) =>
            {
                secondsLeft--;
                if (secondsLeft <= 0)
                {
                    StopDelay();
                    btnYes.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    return;
                }
                UpdateYesCaption();
            };
            delayTimer.Start();
        }

        private void UpdateYesCaption()
        {
            btnYes.Content = string.Format("{0} ({1})", YesLabel ?? Strings.msgyes, secondsLeft);
        }

        private void StopDelay()
        {
            delayTimer?.Stop();
            delayTimer = null;
        }

        private void Finish(MessageBoxResult result)
        {
            Result = result;
            if (IsLoaded && System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                try
                {
                    DialogResult = result == MessageBoxResult.OK || result == MessageBoxResult.Yes;
                    return;
                }
                catch (InvalidOperationException)
                {
                    // Shown with Show(): not a dialog.
                }
            }
            Close();
        }

        private static ImageSource IconFor(MessageBoxImage image)
        {
            System.Drawing.Icon icon;
            switch (image)
            {
                case MessageBoxImage.Error: icon = System.Drawing.SystemIcons.Error; break;
                case MessageBoxImage.Warning: icon = System.Drawing.SystemIcons.Warning; break;
                case MessageBoxImage.Question: icon = System.Drawing.SystemIcons.Question; break;
                case MessageBoxImage.Information: icon = System.Drawing.SystemIcons.Information; break;
                default: return null;
            }
            return icon.Icon2ImageSource();
        }
    }

    /// <summary>Shows a CustomMessageBoxWindow over the dimmed main window and returns the pressed button.</summary>
    public static class CustomMessageBox
    {
        public static MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            return Run(() => new CustomMessageBoxWindow(message, caption, button, image));
        }

        public static MessageBoxResult ShowYesNo(string message, string caption, string yesText, string noText, MessageBoxImage image)
        {
            return Run(() => new CustomMessageBoxWindow(message, caption, MessageBoxButton.YesNo, image)
            {
                YesButtonText = yesText,
                NoButtonText = noText
            });
        }

        public static MessageBoxResult ShowYesNoCancel(string message, string caption, string yesText, string noText, string cancelText, MessageBoxImage image = MessageBoxImage.None)
        {
            return Run(() => new CustomMessageBoxWindow(message, caption, MessageBoxButton.YesNoCancel, image)
            {
                YesButtonText = yesText,
                NoButtonText = noText,
                CancelButtonText = cancelText
            });
        }

        /// <summary>A Yes/No box whose message is HTML.</summary>
        public static MessageBoxResult ShowHtmlYesNo(string message, string caption, string yesText, string noText, MessageBoxImage image)
        {
            return Run(() => new CustomMessageBoxWindow(message, caption, MessageBoxButton.YesNo, image, true)
            {
                YesButtonText = yesText,
                NoButtonText = noText
            });
        }

        private static MessageBoxResult Run(Func<CustomMessageBoxWindow> create)
        {
            MessageBoxResult result = MessageBoxResult.None;
            Utils.ExecuteActionInMainThreadSync(() => result = Utils.ShowOverMainWindow(create()));
            return result;
        }
    }
}
