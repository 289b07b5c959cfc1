/*
 * Draws a dial face in OnRender: a brown gradient disk of radius Ro centred at (100,100), thin
 * ticks every 10 degrees from -160 to 160, and thicker ticks every 30 degrees from -150 to 150
 * with a number at each. Angles run clockwise from the top, so a point at radius R lies at (R·sin
 * θ, -R·cos θ) around the centre. The tick geometry is rebuilt on every render.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MyControls
{
    public partial class Gauge : UserControl
    {
        /// <summary>
        /// Shared by the tick geometries and the labels, so they are built around (0,0) and shifted
        /// to the disk's centre; with Ro = 98 the dial spans 2 to 198 in both directions.
        /// </summary>
        TranslateTransform tfCenter = new TranslateTransform(100, 100);   
        double Ri = 90;   // inner edge of outer circle
        double Ro = 98;   // outer edge of outer circle
        double Rt = 75;   // text label circle
        Brush brScale   = Brushes.Black;
        Brush brText    = Brushes.Orange;
        Brush brDial    = Brushes.BurlyWood;

        public Gauge()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Produces 33 ticks, including the positions of the major ticks, which are later drawn
        /// over them with a thicker pen.
        /// </summary>
        StreamGeometry MinorMarkers()
        {
            Point start = new Point();
            Point stop = new Point();
            StreamGeometry geo = new StreamGeometry();
            using (StreamGeometryContext ctx = geo.Open())
            {
                for (int deg = -160; deg <= 160; deg += 10)
                {
                    double theta = deg * Math.PI / 180;
                    // Example: 0 degrees gives (0, -Ri), the top, and 90 degrees gives (Ri, 0),
                    // the right side.
                    start.Y = -Ri * Math.Cos(theta);
                    start.X = Ri * Math.Sin(theta);
                    stop.Y = -Ro * Math.Cos(theta);
                    stop.X = Ro * Math.Sin(theta);
                    // Each tick is its own open, unfilled figure with a single stroked segment.
                    ctx.BeginFigure(start, false, false);
                    ctx.LineTo(stop, true, false);
                }
            }
            geo.Transform = tfCenter;
            // Freezing makes the geometry read-only once its transform is set.
            geo.Freeze();
            return geo;
        }

        /// <summary>
        /// Produces 11 ticks, at the same angles as the labels.
        /// </summary>
        StreamGeometry MajorMarkers()
        {
            Point start = new Point();
            Point stop = new Point();
            StreamGeometry geo = new StreamGeometry();
            using (StreamGeometryContext ctx = geo.Open())
            {
                for (int deg = -150; deg <= 150; deg += 30)
                {
                    double theta = deg * Math.PI / 180;
                    start.Y = -Ri * Math.Cos(theta);
                    start.X =  Ri * Math.Sin(theta);
                    stop.Y = -Ro * Math.Cos(theta);
                    stop.X =  Ro * Math.Sin(theta);
                    ctx.BeginFigure(start, false, false);
                    ctx.LineTo(stop, true, false);
                }
            }
            geo.Transform = tfCenter;
            geo.Freeze();
            return geo;
        }

        FormattedText FormText(string text, double emSize, Brush brForegnd)
        {
            FormattedText t = new FormattedText(
                text,
                new System.Globalization.CultureInfo("en-us"),
                FlowDirection.LeftToRight,
                new Typeface("Lucida Console"),
                emSize,
                brForegnd);
            return t;
        }
        /// <summary>
        /// Labels show the absolute angle, so -60 and 60 both read "60". Subtracting half the text
        /// size centres each label on its point on radius Rt. The pushed transform must be popped
        /// before returning.
        /// </summary>
        void DrawLabels(DrawingContext dc)
        {
            Point origin = new Point();
            dc.PushTransform(tfCenter);
            for (int deg = -150; deg <= 150; deg += 30)
            {
                double theta = deg * Math.PI / 180;
                origin.Y = -Rt * Math.Cos(theta);
                origin.X = Rt * Math.Sin(theta);

                string s = string.Format("{0}", Math.Abs(deg));
                FormattedText ft = FormText(s, 16, brText);

                double x = ft.Width;
                double y = ft.Height;
                origin.Y -= y / 2;
                origin.X -= x / 2;
                dc.DrawText(ft, origin);
            }
            dc.Pop();
        }
        protected override void OnRender(DrawingContext drawingContext)
        {
            // The gradient runs diagonally with symmetric stops, darkest at both ends and lightest
            // in the middle.
            LinearGradientBrush backgroundColor = new LinearGradientBrush();
            backgroundColor.StartPoint = new System.Windows.Point(0, 0.3);
            backgroundColor.EndPoint = new System.Windows.Point(1, 0.7);
            Color gs1 = Color.FromArgb(255, 100, 50, 25);
            Color gs2 = Color.FromArgb(255, 120, 70, 30);
            Color gs3 = Color.FromArgb(255, 150, 90, 40);
            Color gs4 = Color.FromArgb(255, 120, 70, 30);
            Color gs5 = Color.FromArgb(255, 100, 50, 25);
            backgroundColor.GradientStops.Add(new GradientStop(gs1, 0.0));
            backgroundColor.GradientStops.Add(new GradientStop(gs2, 0.2));
            backgroundColor.GradientStops.Add(new GradientStop(gs3, 0.5));
            backgroundColor.GradientStops.Add(new GradientStop(gs4, 0.8));
            backgroundColor.GradientStops.Add(new GradientStop(gs5, 1.0));
            // The disk is painted first so that the ticks and labels end up on top of it.
            drawingContext.DrawEllipse(backgroundColor,
                                        new Pen(brScale, 2),
                                        new Point(100, 100),
                                        Ro,
                                        Ro);
            drawingContext.DrawGeometry(null, new Pen(brScale, 2), MinorMarkers());
            drawingContext.DrawGeometry(null, new Pen(brScale, 4), MajorMarkers());
            DrawLabels(drawingContext);
            base.OnRender(drawingContext);
        }
    }
}
