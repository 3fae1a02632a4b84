using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace DD.UserControls
{
    /// <summary>
    /// A small spinning ring shown while disks are being retrieved (MainWindow's
    /// progressRetrievingDisks). It turns and is visible only while IsRunning is set.
    /// </summary>
    public class ucProgressRing : UserControl
    {
        public static readonly DependencyProperty IsRunningProperty = DependencyProperty.Register(
            nameof(IsRunning), typeof(bool), typeof(ucProgressRing), new PropertyMetadata(false, OnIsRunningChanged));

        private readonly RotateTransform rotation = new RotateTransform();
        private readonly DoubleAnimation spin = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };

        public ucProgressRing()
        {
            var ring = new Ellipse
            {
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 6, 3 },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = rotation
            };
            ring.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            Content = ring;
            Visibility = Visibility.Hidden;
        }

        public bool IsRunning
        {
            get => (bool)GetValue(IsRunningProperty);
            set => SetValue(IsRunningProperty, value);
        }

        private static void OnIsRunningChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ring = (ucProgressRing)d;
            if ((bool)e.NewValue)
            {
                ring.Visibility = Visibility.Visible;
                ring.rotation.BeginAnimation(RotateTransform.AngleProperty, ring.spin);
            }
            else
            {
                ring.rotation.BeginAnimation(RotateTransform.AngleProperty, null);
                ring.Visibility = Visibility.Hidden;
            }
        }
    }
}
