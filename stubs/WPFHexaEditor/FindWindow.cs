// Stand-in for WPFHexaEditor's find dialog (WpfHexaEditor.Dialog.FindWindow). Own code, written
// from the callers: the bytes to find are typed in a small editable HexEditor (field FindHexEdit)
// or as text, and searched in the editor that opened the dialog (field _parent). DD reaches
// both fields by reflection and may swap the two find buttons' Click handlers for its own.
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace WpfHexaEditor.Dialog
{
    public class FindWindow : Window
    {
        private readonly HexEditor _parent;
        private readonly HexEditor FindHexEdit;
        private readonly TextBox FindTextBox;
        private readonly Button FindFirstButton;
        private readonly Button FindNextButton;
        private readonly Button CloseButton;
        private readonly TextBlock ResultText;
        private bool syncing;

        public FindWindow(HexEditor parent, byte[] findData = null)
        {
            _parent = parent;
            Title = "Find";
            Width = 520;
            Height = 300;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            var stream = new MemoryStream();
            if (findData != null)
                stream.Write(findData, 0, findData.Length);
            FindHexEdit = new HexEditor { ReadOnlyMode = false, Height = 120 };
            FindHexEdit.Stream = stream;

            FindTextBox = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            FindTextBox.TextChanged += (s, e) => TextToBytes();

            FindFirstButton = new Button { Content = "Find first", Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            FindNextButton = new Button { Content = "Find next", Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 0, 8, 0) };
            CloseButton = new Button { Content = "Close", Padding = new Thickness(12, 2, 12, 2), IsCancel = true };
            FindFirstButton.Click += FindFirstButton_Click;
            FindNextButton.Click += FindNextButton_Click;
            CloseButton.Click += (s, e) => Close();
            ResultText = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(FindFirstButton);
            buttons.Children.Add(FindNextButton);
            buttons.Children.Add(CloseButton);

            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = "Text:" });
            panel.Children.Add(FindTextBox);
            panel.Children.Add(new TextBlock { Text = "Bytes:" });
            panel.Children.Add(FindHexEdit);
            panel.Children.Add(ResultText);
            panel.Children.Add(buttons);
            Content = panel;
            Loaded += (s, e) => FindTextBox.Focus();
        }

        /// <summary>The bytes typed so far.</summary>
        public byte[] FindData => FindHexEdit.GetAllBytes() ?? new byte[0];

        private void TextToBytes()
        {
            if (syncing)
                return;
            syncing = true;
            byte[] bytes = Encoding.UTF8.GetBytes(FindTextBox.Text ?? string.Empty);
            var stream = new MemoryStream();
            stream.Write(bytes, 0, bytes.Length);
            FindHexEdit.Stream = stream;
            syncing = false;
        }

        private void FindFirstButton_Click(object sender, RoutedEventArgs e)
        {
            ShowResult(_parent?.FindFirst(FindData, 0, true) ?? -1);
        }

        private void FindNextButton_Click(object sender, RoutedEventArgs e)
        {
            ShowResult(_parent?.FindNext(FindData) ?? -1);
        }

        private void ShowResult(long position)
        {
            ResultText.Text = position < 0 ? "Not found." : "Found at " + position.ToString("N0") + " (0x" + position.ToString("X") + ").";
        }
    }
}
