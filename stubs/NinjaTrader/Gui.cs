// Stand-in for the NinjaTrader 8 platform (NinjaTrader.Gui, .Gui.Tools, .Gui.Chart): strokes, fonts,
// brush serialisation and the chart members the indicator calls. A replay has no chart.
using System;
using System.Windows;
using System.Windows.Media;

namespace NinjaTrader.Gui
{
    public enum DashStyleHelper { Solid, Dash, DashDot, DashDotDot, Dot }

    public class Stroke
    {
        public Stroke(Brush brush, DashStyleHelper dashStyleHelper, float width)
        {
            Brush = brush;
            DashStyleHelper = dashStyleHelper;
            Width = width;
        }

        public Brush Brush { get; set; }
        public DashStyleHelper DashStyleHelper { get; set; }
        public float Width { get; set; }
    }

    public static class Serialize
    {
        public static string BrushToString(Brush brush)
        {
            return brush == null ? "" : new BrushConverter().ConvertToInvariantString(brush);
        }

        public static Brush StringToBrush(string text)
        {
            return string.IsNullOrEmpty(text) ? null : (Brush)new BrushConverter().ConvertFromInvariantString(text);
        }
    }
}

namespace NinjaTrader.Gui.Tools
{
    public class SimpleFont
    {
        public SimpleFont(string family, double size)
        {
            Family = family;
            Size = size;
        }

        public string Family { get; set; }
        public double Size { get; set; }
    }
}

namespace NinjaTrader.Gui.Chart
{
    public class ChartControlProperties
    {
        public int BarMarginRight { get; set; }
    }

    public class ChartControl : FrameworkElement
    {
        public ChartControlProperties Properties { get; } = new ChartControlProperties();

        /// <summary>
        /// Pixels from one bar to the next.
        /// </summary>
        public double BarDistance { get; set; } = 8;

        /// <summary>
        /// The last bar sits left of the right margin; earlier bars step left by BarDistance.
        /// </summary>
        public int GetXByBarIndex(ChartBars chartBars, int barIndex)
        {
            return (int)Math.Round(ActualWidth - Properties.BarMarginRight - (chartBars.ToIndex - barIndex) * BarDistance);
        }
    }

    public class ChartScale
    {
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public double Height { get; set; }

        /// <summary>
        /// MaxValue is at the top (0) and MinValue at the bottom (Height).
        /// </summary>
        public int GetYByValue(double value)
        {
            return (int)Math.Round((MaxValue - value) / (MaxValue - MinValue) * Height);
        }
    }

    public class ChartPanel
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
    }

    public class ChartBars
    {
        public int ToIndex { get; set; }
    }
}
