/*
 * Draws a ring-shaped progress indicator: a filled arc for the done part and a back arc for the
 * rest, with optional value text in the middle. Changes to radius, stroke, value, maximum or the
 * display flags go through OnGeometryParamChanged, which resizes ExactGrid, moves Center and then
 * calls UpdatePath. UpdatePath turns Value/Maximum into an angle and asks CreateGeometry for two
 * annular sectors. Angles are measured clockwise from twelve o'clock. Center must be current
 * before the path is built, because every point is placed relative to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bridelor
{
    /// <summary>
    /// Interaction logic for CircularProgress.xaml
    /// </summary>
    public partial class CircularProgress : UserControl
    {
        public static readonly DependencyProperty CircleFillProperty
            = DependencyProperty.Register("CircleFill", typeof(Brush), typeof(CircularProgress));
        public static readonly DependencyProperty ArcFillProperty
            = DependencyProperty.Register("ArcFill", typeof(Brush), typeof(CircularProgress));

        public static readonly DependencyProperty CircleStrokeProperty
            = DependencyProperty.Register("CircleStroke", typeof(Brush), typeof(CircularProgress));
        public static readonly DependencyProperty ArcStrokeProperty
            = DependencyProperty.Register("ArcStroke", typeof(Brush), typeof(CircularProgress));
        /// <summary>
        /// Stroke width counts toward the grid size, so a change here resizes the control as well
        /// as redrawing it.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty
            = DependencyProperty.Register("StrokeThickness", typeof(double), typeof(CircularProgress),
            new PropertyMetadata(OnGeometryParamChanged));

        public static readonly DependencyProperty ValueProperty
            = DependencyProperty.Register("Value", typeof(double), typeof(CircularProgress),
            new PropertyMetadata(OnGeometryParamChanged));
        public static readonly DependencyProperty MaximumProperty
            = DependencyProperty.Register("Maximum", typeof(double), typeof(CircularProgress),
            new PropertyMetadata(OnGeometryParamChanged));

        public static readonly DependencyProperty OuterRadiusProperty
            = DependencyProperty.Register("OuterRadius", typeof(double), typeof(CircularProgress),
              new PropertyMetadata(OnGeometryParamChanged));
        public static readonly DependencyProperty InnerRadiusProperty
            = DependencyProperty.Register("InnerRadius", typeof(double), typeof(CircularProgress),
              new PropertyMetadata(OnGeometryParamChanged));

        public static readonly DependencyProperty CenterProperty
            = DependencyProperty.Register("Center", typeof(Point), typeof(CircularProgress));

        /// <summary>
        /// The display flags reuse the geometry callback so that the text is refreshed together
        /// with the arcs.
        /// </summary>
        public static readonly DependencyProperty ShowPercentProperty
            = DependencyProperty.Register("ShowPercent", typeof(bool), typeof(CircularProgress),
              new PropertyMetadata(OnGeometryParamChanged));

        public static readonly DependencyProperty ShowIntValueProperty
            = DependencyProperty.Register("ShowIntValue", typeof(bool), typeof(CircularProgress),
              new PropertyMetadata(OnGeometryParamChanged));

        /// <summary>
        /// Flip only mirrors the drawn arcs and needs no new geometry, so it has its own lighter
        /// callback.
        /// </summary>
        public static readonly DependencyProperty FlipProperty
            = DependencyProperty.Register("Flip", typeof(bool), typeof(CircularProgress),
              new PropertyMetadata(OnFlipChanged));

        public CircularProgress()
        {
            InitializeComponent();

            // The two paths take the control itself as their data context, so bindings on them
            // resolve against its properties.
            BackArc.DataContext = Arc.DataContext = this;
        }

        public Brush CircleFill
        {
            get
            { return (Brush)GetValue(CircleFillProperty); }
            set
            { SetValue(CircleFillProperty, value); }
        }
        public Brush ArcFill
        {
            get
            { return (Brush)GetValue(ArcFillProperty); }
            set
            { SetValue(ArcFillProperty, value); }
        }

        public Brush CircleStroke
        {
            get
            { return (Brush)GetValue(CircleStrokeProperty); }
            set
            { SetValue(CircleStrokeProperty, value); }
        }
        public Brush ArcStroke
        {
            get
            { return (Brush)GetValue(ArcStrokeProperty); }
            set
            { SetValue(ArcStrokeProperty, value); }
        }
        public double StrokeThickness
        {
            get
            { return (double)GetValue(StrokeThicknessProperty); }
            set
            { SetValue(StrokeThicknessProperty, value); }
        }

        private static void OnGeometryParamChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            CircularProgress pgbar = sender as CircularProgress;
            if (pgbar == null) return;
            // Despite its name, Radius first holds the full width: OuterRadius 50 and
            // StrokeThickness 4 give 104. Half the stroke falls outside the outer radius on each
            // side.
            double Radius = 2 * pgbar.OuterRadius + pgbar.StrokeThickness;
            pgbar.ExactGrid.Width = pgbar.ExactGrid.Height = Radius;
            // Halving gives the true centre, so the example above puts Center at (52, 52).
            Radius /= 2;
            pgbar.Center = new Point(Radius, Radius);
            pgbar.UpdatePath();
        }

        public double Value
        {
            get
            { return (double)GetValue(ValueProperty); }
            set
            { SetValue(ValueProperty, value); }
        }
        public double Maximum
        {
            get
            { return (double)GetValue(MaximumProperty); }
            set
            { SetValue(MaximumProperty, value); }
        }

        public double OuterRadius
        {
            get
            { return (double)GetValue(OuterRadiusProperty); }
            set
            { SetValue(OuterRadiusProperty, value); }
        }
        public double InnerRadius
        {
            get
            { return (double)GetValue(InnerRadiusProperty); }
            set
            { SetValue(InnerRadiusProperty, value); }
        }

        /// <summary>
        /// The setter is private because Center is derived from OuterRadius and StrokeThickness in
        /// OnGeometryParamChanged.
        /// </summary>
        public Point Center
        {
            get
            { return (Point)GetValue(CenterProperty); }
            private set
            { SetValue(CenterProperty, value); }
        }

        public bool ShowPercent
        {
            get { return (bool)GetValue(ShowPercentProperty); }
            set { SetValue(ShowPercentProperty, value); }
        }

        public bool ShowIntValue
        {
            get { return (bool)GetValue(ShowIntValueProperty); }
            set { SetValue(ShowIntValueProperty, value); }
        }

        public bool Flip
        {
            get { return (bool)GetValue(FlipProperty); }
            set { SetValue(FlipProperty, value); }
        }

        private static void OnFlipChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            CircularProgress pgbar = sender as CircularProgress;
            if (pgbar == null) return;

            // A ScaleX of -1 mirrors both arcs horizontally, so progress appears to run
            // counterclockwise.
            pgbar.BackArcScale.ScaleX = pgbar.ArcScale.ScaleX = pgbar.Flip ? -1 : 1;
        }

        /// <summary>
        /// Redraws after layout. UpdatePath does nothing while ActualWidth is 0, so this catches
        /// values that were set before the control was measured.
        /// </summary>
        private void OnSizeChanged(object sender, System.Windows.SizeChangedEventArgs sizeChangedEventArgs)
            => UpdatePath();

        private void UpdatePath()
        {
            // Skips drawing when there is no layout yet, when the radii cannot form a ring, or
            // when Maximum would make the division meaningless. The previous geometry and text are
            // left as they were.
            if (ActualWidth == 0 || InnerRadius <= 0 || OuterRadius < InnerRadius || Maximum <= 0) return;

            var StartAngle = 0.0;
            // Value 25 with Maximum 100 gives 90 degrees, a quarter turn.
            var EndAngle = Value / Maximum * 360;
            // Out-of-range values wrap rather than clamp. Value -90 of 100 gives -324, which
            // becomes 36. Value 150 gives 540, which becomes 180. Exactly 360 is kept as a full
            // turn.
            while (EndAngle < 0)
                EndAngle += 360;
            while (EndAngle > 360)
                EndAngle -= 360;

            // The back arc covers the rest of the circle. For the 90-degree example it spans 90 to
            // 360, and FixAngle later turns 360 into 359.9.
            BackArc.Data = CreateGeometry(EndAngle, 360);
            Arc.Data = CreateGeometry(StartAngle, EndAngle);

            // ShowIntValue wins when both flags are set. The cast truncates toward zero, so 7.9
            // shows 7 and -7.9 shows -7.
            if (ShowIntValue)
            {
                var intvalue = (int)Value;
                ValueTB.Text = intvalue.ToString();
            }
            else if (ShowPercent)
            {
                // Unlike the arc angle, the percentage is clamped. The floor makes 0.756 show as
                // "75%" rather than rounding up to 76%. The "%" format multiplies by 100.
                var percent = Value / Maximum;
                if (percent < 0) percent = 0;
                if (percent > 1) percent = 1;
                percent = System.Math.Floor(percent * 100) / 100;
                ValueTB.Text = percent.ToString("##0%");
            }
            ValueTB.Visibility = ShowPercent || ShowIntValue ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a closed annular sector. It runs along the inner circle clockwise from start to
        /// end, out to the outer circle, back along the outer circle counterclockwise, and closes
        /// to the start.
        /// </summary>
        private PathGeometry CreateGeometry(double startAngle, double endAngle)
        {
            // Clamping 360 to 359.9 keeps a full turn's start and end points apart, so the arc is
            // not collapsed to nothing.
            FixAngle(ref startAngle);
            FixAngle(ref endAngle);

            var Segments = new PathGeometry();
            var figure = new PathFigure { IsClosed = true };

            // Sin gives the x offset and the y offset is subtracted, so angle 0 is straight up and
            // angles grow clockwise.
            figure.StartPoint = new Point(
                Center.X + System.Math.Sin(startAngle * System.Math.PI / 180) * InnerRadius,
                Center.Y - System.Math.Cos(startAngle * System.Math.PI / 180) * InnerRadius);

            var segment1 = new ArcSegment
            {
                IsLargeArc = (endAngle - startAngle) >= 180,
                Point = new Point(
                Center.X + System.Math.Sin(endAngle * System.Math.PI / 180) * InnerRadius,
                Center.Y - System.Math.Cos(endAngle * System.Math.PI / 180) * InnerRadius),
                Size = new Size(InnerRadius, InnerRadius),
                SweepDirection = SweepDirection.Clockwise
            };

            // The radial edge at the end angle joins the inner arc to the outer one.
            var segment2 = new LineSegment(new Point(
                Center.X + System.Math.Sin(endAngle * System.Math.PI / 180) * OuterRadius,
                Center.Y - System.Math.Cos(endAngle * System.Math.PI / 180) * OuterRadius), true);

            var segment3 = new ArcSegment
            {
                IsLargeArc = (endAngle - startAngle) >= 180,
                Point = new Point(
                Center.X + System.Math.Sin(startAngle * System.Math.PI / 180) * OuterRadius,
                Center.Y - System.Math.Cos(startAngle * System.Math.PI / 180) * OuterRadius),
                Size = new Size(OuterRadius, OuterRadius),
                SweepDirection = SweepDirection.Counterclockwise
            };

            figure.Segments.Add(segment1);
            figure.Segments.Add(segment2);
            figure.Segments.Add(segment3);

            Segments.Figures.Add(figure);
            return Segments;
        }

        private void FixAngle(ref double Angle)
        {
            if (Angle < 0) Angle = 0;
            if (Angle >= 360) Angle = 359.9;
        }
    }
}
