/*
 * Builds two frozen radial gradient brushes, with a yellow centre fading to red or to green, for
 * indicator fills. Both share the same geometry and differ only in their outer colour.
 */
namespace LizardControl {
    using System.Windows.Media;
    using System.Windows;

    public class IndicatorBrush
    {
        public RadialGradientBrush red { get; set; }
        public RadialGradientBrush green { get; set; }
        public IndicatorBrush() 
        {
            red = new RadialGradientBrush();
            red.Center = new Point(0.5, 0.5);
            red.RadiusX = red.RadiusY = 0.5;
            // Off-centre origin shifts the yellow highlight toward the upper left.
            red.GradientOrigin = new Point(0.2, 0.3);
            red.GradientStops.Add(new GradientStop(Colors.Yellow, 0.0));
            red.GradientStops.Add(new GradientStop(Colors.Red, 0.75));
            // Frozen brushes are read-only and usable across threads.
            red.Freeze();

            green = new RadialGradientBrush();
            green.Center = new Point(0.5, 0.5);
            green.RadiusX = green.RadiusY = 0.5;
            green.GradientOrigin = new Point(0.2, 0.3);
            green.GradientStops.Add(new GradientStop(Colors.Yellow, 0.0));
            green.GradientStops.Add(new GradientStop(Colors.Green, 0.75));
            green.Freeze();
        }
    }
}
