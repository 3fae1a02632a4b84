// Stand-in for the WPFHexaEditor control library (assembly WPFHexaEditor, namespace
// WpfHexaEditor): the HexEditor control that DD's hex viewer shows disk and file contents in,
// and the find dialog. Own code, written from the callers: offsets, hex and text columns over a
// ByteProvider, scrolling, selection, highlights, bookmarks, copy, find, a context menu, and
// editing of streams that allow it (the find dialog's pattern editor). DD reaches these
// private members by reflection, so their names are kept: _provider, _caret, BaseGrid,
// StatusBarGrid, MarkerGrid, HexDataStackPanel, LinesInfoStackPanel, HexHeaderStackPanel,
// StringDataStackPanel, SetScrollMarker, UpdateHighLight.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WpfHexaEditor.Core;
using WpfHexaEditor.Core.Bytes;
using WpfHexaEditor.Dialog;

namespace WpfHexaEditor
{
    public class HexEditor : UserControl, IDisposable
    {
        private const int BytePerLine = 16;

        private ByteProvider _provider;
        private Caret _caret;
        private Grid BaseGrid;
        private Grid StatusBarGrid;
        private Grid MarkerGrid;
        private StackPanel HexDataStackPanel;
        private StackPanel LinesInfoStackPanel;
        private StackPanel HexHeaderStackPanel;
        private StackPanel StringDataStackPanel;
        private ScrollBar VerticalScrollBar;
        private Canvas CaretLayer;
        private TextBlock StatusPositionText;
        private TextBlock StatusSelectionText;
        private TextBlock StatusLengthText;

        private readonly List<TextBlock> hexCells = new List<TextBlock>();
        private readonly List<TextBlock> textCells = new List<TextBlock>();
        private readonly List<TextBlock> offsetCells = new List<TextBlock>();
        private readonly List<KeyValuePair<long, long>> highLights = new List<KeyValuePair<long, long>>();
        private readonly SortedSet<long> bookmarks = new SortedSet<long>();
        private readonly List<KeyValuePair<long, ScrollMarker>> markers = new List<KeyValuePair<long, ScrollMarker>>();

        private Stream stream;
        private long firstLine;
        private int visibleLines;
        private long selectionStart = -1;
        private long selectionStop = -1;
        private long caretPosition;
        private bool caretInText;
        private bool lowNibblePending;
        private bool selecting;
        private bool readOnlyMode;
        private FindWindow findWindow;
        private byte[] lastFind;

        private static readonly Brush SelectionBrush = new SolidColorBrush(Color.FromArgb(0x80, 0x33, 0x99, 0xFF));
        private static readonly Brush HighLightBrush = new SolidColorBrush(Color.FromArgb(0xA0, 0xFF, 0xD7, 0x00));
        private static readonly Brush BookmarkBrush = new SolidColorBrush(Color.FromArgb(0x60, 0x00, 0xC0, 0x60));
        private static readonly Brush OffsetBrush = Brushes.Gray;

        public HexEditor()
        {
            FontFamily = new FontFamily("Consolas, Courier New, monospace");
            FontSize = 13;
            Focusable = true;
            FocusVisualStyle = null;
            Background = Brushes.White;
            BuildLayout();
            ContextMenu = BuildContextMenu();
            ContextMenuOpening += (s, e) =>
            {
                if (!AllowContextMenu || !ByteProvider.CheckIsOpen(_provider))
                    e.Handled = true;
                else
                    UpdateContextMenu();
            };
            SizeChanged += (s, e) => BuildLines();
            Loaded += (s, e) => BuildLines();
        }

        // Public surface

        /// <summary>The stream shown; setting it closes the previous one and opens the new one.</summary>
        public Stream Stream
        {
            get => stream;
            set
            {
                if (ReferenceEquals(stream, value))
                    return;
                CloseProvider(true);
                stream = value;
                if (value != null)
                {
                    _provider = new ByteProvider(value) { ReadOnlyMode = ReadOnlyMode };
                    _provider.DataChanged += (s, e) => RefreshView();
                }
                firstLine = 0;
                caretPosition = 0;
                RefreshView();
            }
        }

        /// <summary>When set, the bytes cannot be changed.</summary>
        public bool ReadOnlyMode
        {
            get => readOnlyMode;
            set
            {
                readOnlyMode = value;
                if (_provider != null)
                    _provider.ReadOnlyMode = value;
            }
        }

        /// <summary>Whether Ctrl+C copies the selection.</summary>
        public bool AllowBuildinCtrlc { get; set; } = true;

        /// <summary>Whether the context menu opens.</summary>
        public bool AllowContextMenu { get; set; } = true;

        public long Length => ByteProvider.CheckIsOpen(_provider) ? _provider.Length : 0;

        /// <summary>First selected byte, -1 when nothing is selected.</summary>
        public long SelectionStart
        {
            get => selectionStart;
            set
            {
                selectionStart = Clamp(value);
                if (selectionStop < 0)
                    selectionStop = selectionStart;
                caretPosition = Math.Max(0, selectionStart);
                RefreshView();
            }
        }

        /// <summary>Last selected byte, -1 when nothing is selected.</summary>
        public long SelectionStop
        {
            get => selectionStop;
            set
            {
                selectionStop = Clamp(value);
                if (selectionStart < 0)
                    selectionStart = selectionStop;
                RefreshView();
            }
        }

        public long SelectionLength => selectionStart < 0 || selectionStop < 0 ? 0 : Math.Abs(selectionStop - selectionStart) + 1;

        /// <summary>The selected bytes, empty when nothing is selected.</summary>
        public byte[] SelectionByteArray
        {
            get
            {
                if (!ByteProvider.CheckIsOpen(_provider) || SelectionLength == 0)
                    return Array.Empty<byte>();
                long from = Math.Min(selectionStart, selectionStop);
                return _provider.Read(from, (int)Math.Min(int.MaxValue, SelectionLength));
            }
        }

        /// <summary>Selects byteLength bytes from position and scrolls them into view.</summary>
        public void SetPosition(long position, long byteLength = 0)
        {
            if (!ByteProvider.CheckIsOpen(_provider))
                return;
            position = Clamp(position);
            selectionStart = position;
            selectionStop = byteLength > 0 ? Clamp(position + byteLength - 1) : position;
            caretPosition = position;
            lowNibblePending = false;
            ScrollTo(position);
            SetScrollMarker(position, ScrollMarker.SelectionStart);
            RefreshView();
        }

        public void UnSelectAll(bool cleanFocus = false)
        {
            selectionStart = selectionStop = -1;
            RemoveMarkers(ScrollMarker.SelectionStart);
            if (cleanFocus)
                _caret?.Hide();
            RefreshView();
        }

        public void SelectAll()
        {
            if (Length <= 0)
                return;
            selectionStart = 0;
            selectionStop = Length - 1;
            RefreshView();
        }

        /// <summary>Marks length bytes from start with the highlight colour.</summary>
        public void AddHighLight(long start, long length)
        {
            if (length <= 0)
                return;
            highLights.Add(new KeyValuePair<long, long>(start, length));
            UpdateHighLight();
        }

        public void UnHighLightAll()
        {
            highLights.Clear();
            RemoveMarkers(ScrollMarker.SearchHighLight);
            UpdateHighLight();
        }

        public void SetBookmark(long position)
        {
            if (position < 0 || position >= Length)
                return;
            bookmarks.Add(position);
            SetScrollMarker(position, ScrollMarker.Bookmark);
            RefreshView();
        }

        public void ClearAllBookmarks()
        {
            bookmarks.Clear();
            RemoveMarkers(ScrollMarker.Bookmark);
            RefreshView();
        }

        /// <summary>All bytes of the stream, null when none is open.</summary>
        public byte[] GetAllBytes()
        {
            if (!ByteProvider.CheckIsOpen(_provider))
                return null;
            long length = _provider.Length;
            if (length > int.MaxValue)
                throw new InvalidOperationException("The stream is too large to read whole.");
            return _provider.Read(0, (int)length);
        }

        /// <summary>Finds data from startPosition on, selects the first match; -1 when none.</summary>
        public long FindFirst(byte[] data, long startPosition = 0, bool highLight = false)
        {
            if (data == null || data.Length == 0 || !ByteProvider.CheckIsOpen(_provider))
                return -1;
            lastFind = data;
            UnHighLightAll();
            long found = -1;
            foreach (long index in _provider.FindIndexOf(data, startPosition))
            {
                found = index;
                _provider.CancelLongProcess();
                break;
            }
            if (found < 0)
                return -1;
            SetPosition(found, data.Length);
            if (highLight)
            {
                AddHighLight(found, data.Length);
                SetScrollMarker(found, ScrollMarker.SearchHighLight);
            }
            return found;
        }

        /// <summary>Finds data after the current selection.</summary>
        public long FindNext(byte[] data)
        {
            return FindFirst(data, selectionStart < 0 ? 0 : Math.Min(selectionStart, selectionStop) + 1);
        }

        /// <summary>Copies the selection to the clipboard as hexadecimal pairs.</summary>
        public void CopyAsHex()
        {
            byte[] bytes = SelectionByteArray;
            if (bytes.Length > 0)
                Clipboard.SetText(string.Join(" ", bytes.Select(b => b.ToString("X2"))));
        }

        /// <summary>Copies the selection as text (bytes outside printable ASCII as dots).</summary>
        public void CopyAsText()
        {
            byte[] bytes = SelectionByteArray;
            if (bytes.Length > 0)
                Clipboard.SetText(new string(bytes.Select(ToChar).ToArray()));
        }

        /// <summary>Copies the selection as a C# byte array literal.</summary>
        public void CopyAsCSharpArray()
        {
            byte[] bytes = SelectionByteArray;
            if (bytes.Length == 0)
                return;
            var sb = new StringBuilder("byte[] data = {");
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i % BytePerLine == 0)
                    sb.Append(Environment.NewLine).Append("    ");
                sb.Append("0x").Append(bytes[i].ToString("X2")).Append(i + 1 < bytes.Length ? ", " : string.Empty);
            }
            sb.Append(Environment.NewLine).Append("};");
            Clipboard.SetText(sb.ToString());
        }

        /// <summary>Closes the provider and the stream; clearHistory also drops highlights and bookmarks.</summary>
        public void CloseProvider(bool clearHistory = false)
        {
            if (_provider != null)
            {
                _provider.Close();
                _provider = null;
            }
            stream = null;
            selectionStart = selectionStop = -1;
            caretPosition = 0;
            _caret?.Hide();
            if (clearHistory)
            {
                highLights.Clear();
                bookmarks.Clear();
                markers.Clear();
                lastFind = null;
            }
            RefreshView();
        }

        public void Dispose()
        {
            findWindow?.Close();
            _caret?.Stop();
            CloseProvider(true);
        }

        // Layout

        private void BuildLayout()
        {
            BaseGrid = new Grid();
            BaseGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            BaseGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            BaseGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            BaseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BaseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BaseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BaseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            HexHeaderStackPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 4) };
            for (int i = 0; i < BytePerLine; i++)
                HexHeaderStackPanel.Children.Add(NewCell(i.ToString("X2"), HexCellWidth, OffsetBrush));
            Grid.SetRow(HexHeaderStackPanel, 0);
            Grid.SetColumn(HexHeaderStackPanel, 1);
            BaseGrid.Children.Add(HexHeaderStackPanel);

            LinesInfoStackPanel = new StackPanel { Margin = new Thickness(4, 0, 8, 0) };
            HexDataStackPanel = new StackPanel { Margin = new Thickness(0, 0, 8, 0), Background = Brushes.Transparent };
            StringDataStackPanel = new StackPanel { Background = Brushes.Transparent };
            AddToData(LinesInfoStackPanel, 0);
            AddToData(HexDataStackPanel, 1);
            AddToData(StringDataStackPanel, 2);

            VerticalScrollBar = new ScrollBar { Orientation = Orientation.Vertical, SmallChange = 1, Minimum = 0 };
            VerticalScrollBar.ValueChanged += (s, e) =>
            {
                long line = (long)Math.Round(e.NewValue);
                if (line != firstLine)
                {
                    firstLine = line;
                    RefreshView();
                }
            };
            AddToData(VerticalScrollBar, 3);

            MarkerGrid = new Grid { IsHitTestVisible = false, Margin = new Thickness(0, 16, 0, 16) };
            AddToData(MarkerGrid, 3);

            CaretLayer = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            Grid.SetRow(CaretLayer, 1);
            Grid.SetColumn(CaretLayer, 0);
            Grid.SetColumnSpan(CaretLayer, 3);
            BaseGrid.Children.Add(CaretLayer);
            _caret = new Caret(CaretLayer);

            StatusBarGrid = new Grid { Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0)) };
            var status = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 2, 4, 2) };
            StatusPositionText = new TextBlock { Margin = new Thickness(0, 0, 16, 0) };
            StatusSelectionText = new TextBlock { Margin = new Thickness(0, 0, 16, 0) };
            StatusLengthText = new TextBlock();
            status.Children.Add(StatusPositionText);
            status.Children.Add(StatusSelectionText);
            status.Children.Add(StatusLengthText);
            StatusBarGrid.Children.Add(status);
            Grid.SetRow(StatusBarGrid, 2);
            Grid.SetColumnSpan(StatusBarGrid, 4);
            BaseGrid.Children.Add(StatusBarGrid);

            Content = BaseGrid;
        }

        private void AddToData(UIElement element, int column)
        {
            Grid.SetRow(element, 1);
            Grid.SetColumn(element, column);
            BaseGrid.Children.Add(element);
        }

        private double LineHeight => Math.Ceiling(FontSize * 1.35);
        private double HexCellWidth => Math.Ceiling(FontSize * 1.75);
        private double TextCellWidth => Math.Ceiling(FontSize * 0.62);

        private TextBlock NewCell(string text, double width, Brush foreground = null)
        {
            var cell = new TextBlock
            {
                Text = text,
                Width = width,
                Height = LineHeight,
                TextAlignment = TextAlignment.Center,
                Background = Brushes.Transparent
            };
            if (foreground != null)
                cell.Foreground = foreground;
            return cell;
        }

        /// <summary>Makes as many rows of cells as the data area holds.</summary>
        private void BuildLines()
        {
            if (HexDataStackPanel == null)
                return;
            double height = BaseGrid.RowDefinitions[1].ActualHeight;
            int lines = Math.Max(1, (int)(height / LineHeight));
            if (lines == visibleLines && hexCells.Count > 0)
            {
                RefreshView();
                return;
            }
            visibleLines = lines;
            hexCells.Clear();
            textCells.Clear();
            offsetCells.Clear();
            HexDataStackPanel.Children.Clear();
            StringDataStackPanel.Children.Clear();
            LinesInfoStackPanel.Children.Clear();
            for (int line = 0; line < lines; line++)
            {
                var offset = NewCell(string.Empty, double.NaN, OffsetBrush);
                offset.TextAlignment = TextAlignment.Left;
                offsetCells.Add(offset);
                LinesInfoStackPanel.Children.Add(offset);

                var hexRow = new StackPanel { Orientation = Orientation.Horizontal };
                var textRow = new StackPanel { Orientation = Orientation.Horizontal };
                for (int i = 0; i < BytePerLine; i++)
                {
                    int index = line * BytePerLine + i;
                    var hex = NewCell(string.Empty, HexCellWidth);
                    hex.Tag = index;
                    hex.MouseLeftButtonDown += (s, e) => Cell_MouseDown(index, false, e);
                    hex.MouseEnter += (s, e) => Cell_MouseEnter(index);
                    hexCells.Add(hex);
                    hexRow.Children.Add(hex);

                    var text = NewCell(string.Empty, TextCellWidth);
                    text.Tag = index;
                    text.MouseLeftButtonDown += (s, e) => Cell_MouseDown(index, true, e);
                    text.MouseEnter += (s, e) => Cell_MouseEnter(index);
                    textCells.Add(text);
                    textRow.Children.Add(text);
                }
                HexDataStackPanel.Children.Add(hexRow);
                StringDataStackPanel.Children.Add(textRow);
            }
            RefreshView();
        }

        // Drawing

        private long TotalLines => (Length + BytePerLine - 1) / BytePerLine + (IsGrowable ? 1 : 0);

        private bool IsGrowable => ByteProvider.CheckIsOpen(_provider) && _provider.CanWrite && _provider.Length % BytePerLine == 0;

        private void RefreshView()
        {
            if (HexDataStackPanel == null)
                return;
            long length = Length;
            long maxFirst = Math.Max(0, TotalLines - visibleLines);
            if (firstLine > maxFirst)
                firstLine = maxFirst;
            if (firstLine < 0)
                firstLine = 0;

            VerticalScrollBar.Maximum = maxFirst;
            VerticalScrollBar.ViewportSize = Math.Max(1, visibleLines);
            VerticalScrollBar.LargeChange = Math.Max(1, visibleLines - 1);
            if ((long)Math.Round(VerticalScrollBar.Value) != firstLine)
                VerticalScrollBar.Value = firstLine;

            long start = firstLine * BytePerLine;
            byte[] data = ByteProvider.CheckIsOpen(_provider)
                ? _provider.Read(start, visibleLines * BytePerLine)
                : Array.Empty<byte>();
            string offsetFormat = length > uint.MaxValue ? "X16" : "X8";

            for (int line = 0; line < offsetCells.Count; line++)
            {
                long lineStart = start + (long)line * BytePerLine;
                offsetCells[line].Text = lineStart < length || (line == 0 && length == 0 && _provider != null) || (IsGrowable && lineStart == length)
                    ? lineStart.ToString(offsetFormat)
                    : string.Empty;
            }
            for (int i = 0; i < hexCells.Count; i++)
            {
                long position = start + i;
                bool has = i < data.Length;
                hexCells[i].Text = has ? data[i].ToString("X2") : string.Empty;
                textCells[i].Text = has ? ToChar(data[i]).ToString() : string.Empty;
                Brush back = has ? BackgroundOf(position) : Brushes.Transparent;
                hexCells[i].Background = back;
                textCells[i].Background = back;
            }
            UpdateStatus();
            UpdateCaret();
            DrawMarkers();
        }

        private Brush BackgroundOf(long position)
        {
            if (selectionStart >= 0 && position >= Math.Min(selectionStart, selectionStop) && position <= Math.Max(selectionStart, selectionStop))
                return SelectionBrush;
            foreach (var h in highLights)
                if (position >= h.Key && position < h.Key + h.Value)
                    return HighLightBrush;
            if (bookmarks.Contains(position))
                return BookmarkBrush;
            return Brushes.Transparent;
        }

        private void UpdateHighLight()
        {
            RefreshView();
        }

        private void UpdateStatus()
        {
            if (StatusPositionText == null)
                return;
            if (!ByteProvider.CheckIsOpen(_provider))
            {
                StatusPositionText.Text = StatusSelectionText.Text = StatusLengthText.Text = string.Empty;
                return;
            }
            StatusPositionText.Text = "Position: " + caretPosition.ToString("N0") + " (0x" + caretPosition.ToString("X") + ")";
            StatusSelectionText.Text = SelectionLength > 0 ? "Selected: " + SelectionLength.ToString("N0") + " bytes" : string.Empty;
            StatusLengthText.Text = "Length: " + Length.ToString("N0") + " bytes";
        }

        private void UpdateCaret()
        {
            if (_caret == null)
                return;
            long index = caretPosition - firstLine * BytePerLine;
            if (!ByteProvider.CheckIsOpen(_provider) || !IsKeyboardFocusWithin || index < 0 || index >= hexCells.Count)
            {
                _caret.Stop();
                return;
            }
            TextBlock cell = caretInText ? textCells[(int)index] : hexCells[(int)index];
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!cell.IsVisible || !CaretLayer.IsVisible)
                    return;
                Point p = cell.TranslatePoint(new Point(lowNibblePending && !caretInText ? cell.ActualWidth / 2 : 0, 0), CaretLayer);
                _caret.MoveTo(p, cell.ActualHeight);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void SetScrollMarker(long position, ScrollMarker marker)
        {
            if (marker == ScrollMarker.SelectionStart)
                RemoveMarkers(ScrollMarker.SelectionStart);
            if (marker != ScrollMarker.Nothing)
                markers.Add(new KeyValuePair<long, ScrollMarker>(position, marker));
            DrawMarkers();
        }

        private void RemoveMarkers(ScrollMarker marker)
        {
            markers.RemoveAll(m => m.Value == marker);
            DrawMarkers();
        }

        private void DrawMarkers()
        {
            if (MarkerGrid == null)
                return;
            MarkerGrid.Children.Clear();
            long length = Length;
            double height = MarkerGrid.ActualHeight;
            if (length <= 0 || height <= 0)
                return;
            foreach (var m in markers)
            {
                Brush brush = m.Value == ScrollMarker.SearchHighLight ? Brushes.Orange
                    : m.Value == ScrollMarker.Bookmark ? Brushes.Green
                    : Brushes.DodgerBlue;
                MarkerGrid.Children.Add(new Rectangle
                {
                    Fill = brush,
                    Height = 3,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(2, height * m.Key / length, 2, 0)
                });
            }
        }

        private static char ToChar(byte b) => b >= 0x20 && b < 0x7F ? (char)b : '.';

        private long Clamp(long position)
        {
            if (position < 0)
                return -1;
            long length = Length;
            return length <= 0 ? 0 : Math.Min(position, length - 1);
        }

        private void ScrollTo(long position)
        {
            long line = position / BytePerLine;
            if (line < firstLine)
                firstLine = line;
            else if (line >= firstLine + visibleLines)
                firstLine = line - visibleLines + 1;
        }

        // Mouse and keyboard

        private void Cell_MouseDown(int index, bool inText, MouseButtonEventArgs e)
        {
            long position = firstLine * BytePerLine + index;
            if (!ByteProvider.CheckIsOpen(_provider) || position > Length)
                return;
            Focus();
            caretInText = inText;
            lowNibblePending = false;
            caretPosition = position;
            if (position < Length)
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && selectionStart >= 0)
                    selectionStop = position;
                else
                    selectionStart = selectionStop = position;
                selecting = true;
                CaptureMouse();
            }
            else
            {
                selectionStart = selectionStop = -1;
            }
            RefreshView();
            e.Handled = true;
        }

        private void Cell_MouseEnter(int index)
        {
            if (!selecting || Mouse.LeftButton != MouseButtonState.Pressed)
                return;
            long position = Clamp(firstLine * BytePerLine + index);
            if (position >= 0 && position != selectionStop)
            {
                selectionStop = position;
                caretPosition = position;
                RefreshView();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!selecting)
                return;
            // Captured: the cells under the pointer get no MouseEnter, so find the cell by hit test.
            Point p = e.GetPosition(BaseGrid);
            if (BaseGrid.InputHitTest(p) is TextBlock cell && cell.Tag is int index)
                Cell_MouseEnter(index);
            else if (p.Y < HexDataStackPanel.TranslatePoint(new Point(0, 0), BaseGrid).Y && firstLine > 0)
            {
                firstLine--;
                RefreshView();
            }
            else if (p.Y > BaseGrid.RowDefinitions[1].Offset + BaseGrid.RowDefinitions[1].ActualHeight && firstLine + visibleLines < TotalLines)
            {
                firstLine++;
                RefreshView();
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (selecting)
            {
                selecting = false;
                ReleaseMouseCapture();
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            long step = 3 * Math.Sign(e.Delta);
            long target = Math.Max(0, Math.Min(TotalLines - visibleLines, firstLine - step));
            if (target != firstLine)
            {
                firstLine = target;
                RefreshView();
            }
            e.Handled = true;
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            UpdateCaret();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            _caret?.Stop();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Handled || !ByteProvider.CheckIsOpen(_provider))
                return;
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            long length = Length;
            long last = IsGrowable || _provider.CanWrite ? length : Math.Max(0, length - 1);
            long target = caretPosition;
            switch (e.Key)
            {
                case Key.Left: target--; break;
                case Key.Right: target++; break;
                case Key.Up: target -= BytePerLine; break;
                case Key.Down: target += BytePerLine; break;
                case Key.PageUp: target -= BytePerLine * Math.Max(1, visibleLines - 1); break;
                case Key.PageDown: target += BytePerLine * Math.Max(1, visibleLines - 1); break;
                case Key.Home: target = ctrl ? 0 : target - target % BytePerLine; break;
                case Key.End: target = ctrl ? last : Math.Min(last, target - target % BytePerLine + BytePerLine - 1); break;
                case Key.Tab:
                    caretInText = !caretInText;
                    lowNibblePending = false;
                    RefreshView();
                    e.Handled = true;
                    return;
                case Key.C when ctrl:
                    if (AllowBuildinCtrlc)
                        CopyAsHex();
                    e.Handled = true;
                    return;
                case Key.A when ctrl:
                    SelectAll();
                    e.Handled = true;
                    return;
                case Key.Back:
                    if (_provider.CanWrite && length > 0 && caretPosition >= length - 1)
                    {
                        _provider.SetLength(length - 1);
                        caretPosition = Math.Max(0, length - 1);
                        selectionStart = selectionStop = -1;
                        lowNibblePending = false;
                        RefreshView();
                    }
                    e.Handled = true;
                    return;
                default:
                    return;
            }
            target = Math.Max(0, Math.Min(last, target));
            if (shift)
            {
                if (selectionStart < 0)
                    selectionStart = Clamp(caretPosition);
                selectionStop = Clamp(target);
            }
            else
            {
                selectionStart = selectionStop = -1;
            }
            caretPosition = target;
            lowNibblePending = false;
            ScrollTo(target);
            RefreshView();
            e.Handled = true;
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            if (e.Handled || string.IsNullOrEmpty(e.Text) || !ByteProvider.CheckIsOpen(_provider) || !_provider.CanWrite)
                return;
            foreach (char c in e.Text)
                TypeChar(c);
            e.Handled = true;
        }

        /// <summary>Types one character at the caret: a hex digit in the hex column, a byte in the text column.</summary>
        private void TypeChar(char c)
        {
            long position = caretPosition;
            long length = Length;
            if (position > length)
                return;
            if (caretInText)
            {
                if (c < 0x20 || c > 0xFF)
                    return;
                if (_provider.WriteByte(position, (byte)c))
                    caretPosition = position + 1;
            }
            else
            {
                int digit = Uri.IsHexDigit(c) ? Convert.ToInt32(c.ToString(), 16) : -1;
                if (digit < 0)
                    return;
                if (!lowNibblePending)
                {
                    byte old = position < length ? _provider.Read(position, 1)[0] : (byte)0;
                    if (_provider.WriteByte(position, (byte)((digit << 4) | (old & 0x0F))))
                        lowNibblePending = true;
                }
                else
                {
                    byte old = _provider.Read(position, 1)[0];
                    if (_provider.WriteByte(position, (byte)((old & 0xF0) | digit)))
                    {
                        lowNibblePending = false;
                        caretPosition = position + 1;
                    }
                }
            }
            selectionStart = selectionStop = -1;
            ScrollTo(caretPosition);
            RefreshView();
        }

        // Context menu

        private MenuItem bookmarkItem, clearBookmarksItem, nextBookmarkItem, copyHexItem, copyTextItem,
            copyArrayItem, clearHighLightItem, unselectItem, findItem, findNextItem, selectAllItem, goStartItem, goEndItem;

        /// <summary>
        /// The menu, in this order: 0 set bookmark, 1 clear bookmarks, 2 next bookmark, 3 -, 4 copy
        /// as hexadecimal, 5 copy as text, 6 copy as C# array, 7 -, 8 clear highlights, 9 unselect,
        /// 10 -, 11 -, 12 find, 13 find next, 14 -, 15 select all, 16 go to start, 17 go to end.
        /// </summary>
        private ContextMenu BuildContextMenu()
        {
            var menu = new ContextMenu();
            menu.Items.Add(bookmarkItem = Item("Set bookmark", () => SetBookmark(Math.Max(0, caretPosition))));
            menu.Items.Add(clearBookmarksItem = Item("Clear bookmarks", ClearAllBookmarks));
            menu.Items.Add(nextBookmarkItem = Item("Go to next bookmark", GoToNextBookmark));
            menu.Items.Add(new Separator());
            menu.Items.Add(copyHexItem = Item("Copy as hexadecimal", CopyAsHex));
            menu.Items.Add(copyTextItem = Item("Copy as text", CopyAsText));
            menu.Items.Add(copyArrayItem = Item("Copy as C# array", CopyAsCSharpArray));
            menu.Items.Add(new Separator());
            menu.Items.Add(clearHighLightItem = Item("Clear highlights", UnHighLightAll));
            menu.Items.Add(unselectItem = Item("Unselect", () => UnSelectAll()));
            menu.Items.Add(new Separator());
            menu.Items.Add(new Separator());
            menu.Items.Add(findItem = Item("Find...", ShowFindWindow));
            menu.Items.Add(findNextItem = Item("Find next", () => FindNext(lastFind)));
            menu.Items.Add(new Separator());
            menu.Items.Add(selectAllItem = Item("Select all", SelectAll));
            menu.Items.Add(goStartItem = Item("Go to start", () => SetPosition(0)));
            menu.Items.Add(goEndItem = Item("Go to end", () => SetPosition(Math.Max(0, Length - 1))));
            return menu;
        }

        private static MenuItem Item(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (s, e) => action();
            return item;
        }

        private void UpdateContextMenu()
        {
            bool selected = SelectionLength > 0;
            copyHexItem.IsEnabled = copyTextItem.IsEnabled = copyArrayItem.IsEnabled = selected && AllowBuildinCtrlc;
            unselectItem.IsEnabled = selected;
            clearBookmarksItem.IsEnabled = nextBookmarkItem.IsEnabled = bookmarks.Count > 0;
            clearHighLightItem.IsEnabled = highLights.Count > 0;
            findNextItem.IsEnabled = lastFind != null;
            bookmarkItem.IsEnabled = selectAllItem.IsEnabled = goStartItem.IsEnabled = goEndItem.IsEnabled = Length > 0;
            findItem.IsEnabled = true;
        }

        private void GoToNextBookmark()
        {
            if (bookmarks.Count == 0)
                return;
            long next = bookmarks.FirstOrDefault(b => b > caretPosition);
            SetPosition(next > caretPosition ? next : bookmarks.Min);
        }

        private void ShowFindWindow()
        {
            if (findWindow != null)
            {
                findWindow.Activate();
                return;
            }
            findWindow = new FindWindow(this, SelectionLength > 0 && SelectionLength <= 1024 ? SelectionByteArray : null)
            {
                Owner = Window.GetWindow(this)
            };
            findWindow.Closed += (s, e) => findWindow = null;
            findWindow.Show();
        }
    }
}
