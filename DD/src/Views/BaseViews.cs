using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NortaRo;

namespace DD.Views
{
    /// <summary>Base of the screens' views: the shared toolbar state.</summary>
    public partial class BaseView : UserControl
    {
        public MainToolbar MainToolbar => MainToolbar.Instance;
    }

    /// <summary>The simple (dashboard) view of the results.</summary>
    public class SimpleResultsView : BaseView
    {
    }

    /// <summary>
    /// The block map of a backup: one cell per group of blocks, coloured by what the copy did
    /// with them (waiting, copied, bad).
    /// </summary>
    public class DrawGridControl : Grid
    {
        private const double Cell = 8;
        private const double Gap = 1;
        private RangeBackup range;
        private ulong blocksCount;

        private static readonly Brush Waiting = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0));
        private static readonly Brush Copied = new SolidColorBrush(Color.FromRgb(0x3C, 0xB3, 0x71));
        private static readonly Brush Bad = new SolidColorBrush(Color.FromRgb(0xD1, 0x34, 0x38));
        private static readonly Brush Recovered = new SolidColorBrush(Color.FromRgb(0xE0, 0x9B, 0x00));

        public DrawGridControl()
        {
            Background = Brushes.Transparent;
            SizeChanged += (s, e) => InvalidateVisual();
        }

        /// <summary>How many blocks the backup copies.</summary>
        public ulong BlocksCount
        {
            get => blocksCount;
            set { blocksCount = value; InvalidateVisual(); }
        }

        public void RenderGrid()
        {
            InvalidateVisual();
        }

        /// <summary>The backup's state changed.</summary>
        public void BackupRangeChanged(RangeBackup range, bool invalidate)
        {
            this.range = range;
            if (invalidate || range != null)
                InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            int columns = (int)(ActualWidth / (Cell + Gap));
            int rows = (int)(ActualHeight / (Cell + Gap));
            if (columns <= 0 || rows <= 0 || blocksCount == 0)
                return;
            long cells = Math.Min((long)columns * rows, (long)blocksCount);
            double perCell = (double)blocksCount / cells;
            ulong blockSize = range?.blockSize > 0 ? range.blockSize : 512;
            double doneBlocks = range == null ? 0 : (double)range.location / blockSize;
            var bad = range?.badList;
            var recovered = range?.recoveredBadList;
            for (long i = 0; i < cells; i++)
            {
                double first = i * perCell, last = (i + 1) * perCell;
                Brush brush = first < doneBlocks ? Copied : Waiting;
                if (bad != null && Contains(bad, first, last, blockSize))
                    brush = recovered != null && Contains(recovered, first, last, blockSize) ? Recovered : Bad;
                double x = (i % columns) * (Cell + Gap);
                double y = (i / columns) * (Cell + Gap);
                dc.DrawRectangle(brush, null, new Rect(x, y, Cell, Cell));
            }
        }

        private static bool Contains(ulong[] offsets, double firstBlock, double lastBlock, ulong blockSize)
        {
            foreach (var o in offsets)
            {
                double b = (double)o / blockSize;
                if (b >= firstBlock && b < lastBlock)
                    return true;
            }
            return false;
        }
    }
}
