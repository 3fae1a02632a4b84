using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NortaRo;

namespace DD.classes
{
    /// <summary>One rectangle of the tree map, for one file or folder (DataObject).</summary>
    public class RhombTile
    {
        public object DataObject { get; set; }
        public double nLeft { get; set; }
        public double nTop { get; set; }
        public double nWidth { get; set; }
        public double nHeight { get; set; }
        /// <summary>The size the area stands for.</summary>
        public double Weight { get; set; }
    }

    /// <summary>
    /// Lays a folder's children out as a squarified tree map: each child gets an area in
    /// proportion to its size, in rows chosen to keep the rectangles near square.
    /// </summary>
    public class TileCreator
    {
        private ExistingFolder data;

        public TileCreator(ExistingFolder data)
        {
            this.data = data;
        }

        /// <summary>Scale to the largest child even when the folder holds more than its children.</summary>
        public bool AlwaysRescale { get; set; }

        public void SetData(ExistingFolder data)
        {
            this.data = data;
        }

        public List<RhombTile> CreateTiles(double width, double height)
        {
            var result = new List<RhombTile>();
            if (data == null || width <= 0 || height <= 0)
                return result;
            var items = new List<RhombTile>();
            long count = data.childrenCount;
            for (long i = 0; i < count; i++)
            {
                var child = data.childAtIndex(i);
                // Removed or moved items have left the folder.
                if (child == null || child.size == 0 || (child as ExistingFile)?.Removed == true || (child as ExistingFolder)?.Removed == true)
                    continue;
                items.Add(new RhombTile { DataObject = child, Weight = child.size });
            }
            if (items.Count == 0)
                return result;
            items = items.OrderByDescending(t => t.Weight).ToList();
            double total = items.Sum(t => t.Weight);
            double folderSize = data.size;
            double area = width * height;
            // Without rescaling, the children fill only their share of the folder.
            double scale = area / (AlwaysRescale || folderSize <= total ? total : folderSize);
            foreach (var t in items)
                t.Weight *= scale;
            Squarify(items, new Rect(0, 0, width, height), result);
            return result;
        }

        private static void Squarify(List<RhombTile> items, Rect rect, List<RhombTile> result)
        {
            int start = 0;
            while (start < items.Count && rect.Width > 0 && rect.Height > 0)
            {
                double side = Math.Min(rect.Width, rect.Height);
                int end = start + 1;
                double worst = Worst(items, start, end, side);
                while (end < items.Count)
                {
                    double next = Worst(items, start, end + 1, side);
                    if (next > worst)
                        break;
                    worst = next;
                    end++;
                }
                rect = LayoutRow(items, start, end, rect, result);
                start = end;
            }
        }

        private static double Worst(List<RhombTile> items, int start, int end, double side)
        {
            double sum = 0, max = 0, min = double.MaxValue;
            for (int i = start; i < end; i++)
            {
                double w = items[i].Weight;
                sum += w;
                max = Math.Max(max, w);
                min = Math.Min(min, w);
            }
            if (sum <= 0 || min <= 0)
                return double.MaxValue;
            double s2 = side * side, sum2 = sum * sum;
            return Math.Max(s2 * max / sum2, sum2 / (s2 * min));
        }

        private static Rect LayoutRow(List<RhombTile> items, int start, int end, Rect rect, List<RhombTile> result)
        {
            double sum = 0;
            for (int i = start; i < end; i++)
                sum += items[i].Weight;
            bool horizontal = rect.Width >= rect.Height;
            if (horizontal)
            {
                // A column on the left side.
                double columnWidth = Math.Min(rect.Width, sum / rect.Height);
                double y = rect.Top;
                for (int i = start; i < end; i++)
                {
                    double h = columnWidth > 0 ? items[i].Weight / columnWidth : 0;
                    Place(items[i], rect.Left, y, columnWidth, h, result);
                    y += h;
                }
                return new Rect(rect.Left + columnWidth, rect.Top, Math.Max(0, rect.Width - columnWidth), rect.Height);
            }
            else
            {
                // A row along the top.
                double rowHeight = Math.Min(rect.Height, sum / rect.Width);
                double x = rect.Left;
                for (int i = start; i < end; i++)
                {
                    double w = rowHeight > 0 ? items[i].Weight / rowHeight : 0;
                    Place(items[i], x, rect.Top, w, rowHeight, result);
                    x += w;
                }
                return new Rect(rect.Left, rect.Top + rowHeight, rect.Width, Math.Max(0, rect.Height - rowHeight));
            }
        }

        private static void Place(RhombTile tile, double left, double top, double width, double height, List<RhombTile> result)
        {
            tile.nLeft = left;
            tile.nTop = top;
            tile.nWidth = width;
            tile.nHeight = height;
            result.Add(tile);
        }
    }

    /// <summary>
    /// A rectangle of the tree map: shows a file or folder (DataObject) and reports clicks,
    /// double clicks, tool tips and drags to the map's handlers.
    /// </summary>
    public class TileView : Border
    {
        private const double Gap = 1;
        private readonly TextBlock label = new TextBlock { Margin = new Thickness(4, 2, 4, 2), TextTrimming = TextTrimming.CharacterEllipsis };
        private AbstractFSObject dataObject;
        private Point dragStart;
        private bool dragging;

        public event EventHandler SelectionItemChangedEvent;
        public event EventHandler ResetSelectionEvent;
        public event EventHandler ToolTipOpeningEvent;
        public event EventHandler DragBeginEvent;
        public event EventHandler DragCompleteEvent;
        public event EventHandler DropStateChangeEvent;
        public event MouseEventHandler MouseDoubleClickEvent;

        public TileView()
        {
            Child = label;
            BorderThickness = new Thickness(Gap);
            BorderBrush = SystemColors.WindowBrush;
            Background = SystemColors.ControlBrush;
            ToolTip = string.Empty;
            ToolTipOpening += (s, e) => ToolTipOpeningEvent?.Invoke(this, EventArgs.Empty);
        }

        public AbstractFSObject DataObject
        {
            get => dataObject;
            set
            {
                dataObject = value;
                label.Text = value?.Name ?? string.Empty;
                ToolTip = value == null ? string.Empty : value.Name + " \u2022 " + value.size.StringFromSize(true);
            }
        }

        /// <summary>The frame before the last UpdateFrame (the start of its animation).</summary>
        public Point oFramePoint { get; private set; }
        public Size oFrameSize { get; private set; }
        public Point FramePoint { get; private set; }
        public Size FrameSize { get; private set; }

        public void UpdateFrame(double left, double top, double width, double height)
        {
            oFramePoint = FramePoint;
            oFrameSize = FrameSize;
            FramePoint = new Point(left, top);
            FrameSize = new Size(Math.Max(0, width), Math.Max(0, height));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.ClickCount == 2)
            {
                MouseDoubleClickEvent?.Invoke(this, e);
                return;
            }
            dragStart = e.GetPosition(this);
            SelectionItemChangedEvent?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            ResetSelectionEvent?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.LeftButton != MouseButtonState.Pressed || dragging || dataObject == null)
                return;
            var p = e.GetPosition(this);
            if (Math.Abs(p.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            dragging = true;
            DragBeginEvent?.Invoke(this, EventArgs.Empty);
            var result = DragDrop.DoDragDrop(this, new DataObject(typeof(AbstractFSObject), dataObject), DragDropEffects.Move);
            dragging = false;
            if (result != DragDropEffects.None)
                DropStateChangeEvent?.Invoke(this, EventArgs.Empty);
            DragCompleteEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The picture that follows the mouse while a tile is dragged.</summary>
    public class DragPreview : Border
    {
        private readonly TextBlock label = new TextBlock { Margin = new Thickness(6, 3, 6, 3) };

        public DragPreview()
        {
            Child = label;
            Background = SystemColors.InfoBrush;
            BorderBrush = SystemColors.ActiveBorderBrush;
            BorderThickness = new Thickness(1);
            IsHitTestVisible = false;
            Visibility = Visibility.Collapsed;
        }

        /// <summary>Shows the dragged object's name at a point of the overlay.</summary>
        public void Show(AbstractFSObject item, Point at)
        {
            label.Text = item?.Name ?? string.Empty;
            Canvas.SetLeft(this, at.X + 12);
            Canvas.SetTop(this, at.Y + 12);
            Visibility = Visibility.Visible;
        }

        public void Hide()
        {
            Visibility = Visibility.Collapsed;
        }
    }
}
