// Stand-in for WPFHexaEditor's caret and scroll-marker kinds (WpfHexaEditor.Core). Own code,
// written from the callers: the HexEditor's blinking caret, which DD stops by reflection
// (field _caret) before it closes the editor.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace WpfHexaEditor.Core
{
    /// <summary>Marks drawn beside the editor's scroll bar.</summary>
    public enum ScrollMarker
    {
        Nothing,
        SearchHighLight,
        Bookmark,
        SelectionStart
    }

    /// <summary>A blinking bar drawn on a canvas over the editor's data.</summary>
    public class Caret
    {
        private readonly Rectangle bar;
        private readonly DispatcherTimer timer;
        private bool shown;

        public Caret(Canvas layer)
        {
            bar = new Rectangle
            {
                Width = 2,
                Fill = Brushes.Black,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            layer.Children.Add(bar);
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (s, e) => bar.Visibility = bar.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
        }

        public bool IsEnable => timer.IsEnabled;

        /// <summary>Moves the caret to a point of its canvas and shows it blinking.</summary>
        public void MoveTo(Point point, double height)
        {
            Canvas.SetLeft(bar, point.X);
            Canvas.SetTop(bar, point.Y);
            bar.Height = Math.Max(1, height);
            shown = true;
            Start();
        }

        public void Start()
        {
            if (!shown)
                return;
            bar.Visibility = Visibility.Visible;
            timer.Start();
        }

        /// <summary>Stops blinking and hides the caret.</summary>
        public void Stop()
        {
            timer.Stop();
            bar.Visibility = Visibility.Collapsed;
        }

        public void Hide()
        {
            shown = false;
            Stop();
        }
    }
}
