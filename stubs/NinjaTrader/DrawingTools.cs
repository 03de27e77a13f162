// Stand-in for the NinjaTrader 8 platform (NinjaTrader.NinjaScript.DrawingTools): the drawing objects
// the script makes, kept under their tags on the script. Nothing is rendered.
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.DrawingTools
{
    public abstract class DrawingTool
    {
        public string Tag;
        public bool IsAutoScale;
    }

    public class Rectangle : DrawingTool
    {
        public int StartBar, EndBar;
        public double StartY, EndY;
        public Stroke OutlineStroke { get; set; }
        public Brush AreaBrush;
        public int AreaOpacity;
    }

    public class Line : DrawingTool
    {
        public int StartBar, EndBar;
        public double StartY, EndY;
        public Stroke Stroke;
    }

    public class Text : DrawingTool
    {
        public string DisplayText;
        public int Bar, YPixelOffset, AreaOpacity;
        public double Y;
        public Brush TextBrush, OutlineBrush, AreaBrush;
        public SimpleFont Font;
        public TextAlignment Alignment;
    }

    public class ArrowUp : DrawingTool
    {
        public int Bar;
        public double Y;
        public Brush Brush;
    }

    public class ArrowDown : DrawingTool
    {
        public int Bar;
        public double Y;
        public Brush Brush;
    }

    /// <summary>
    /// Builds each drawing with bars ago turned into primary bar indexes and keeps it under its tag
    /// on the owner; the same tag replaces the older drawing.
    /// </summary>
    public static class Draw
    {
        private static T Keep<T>(NinjaScriptBase owner, string tag, bool isAutoScale, T tool) where T : DrawingTool
        {
            tool.Tag = tag;
            tool.IsAutoScale = isAutoScale;
            owner.DrawObjects[tag] = tool;
            return tool;
        }

        private static int BarOf(NinjaScriptBase owner, int barsAgo)
        {
            return owner.CurrentBars[0] - barsAgo;
        }

        public static ArrowUp ArrowUp(NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
        {
            return Keep(owner, tag, isAutoScale, new ArrowUp { Bar = BarOf(owner, barsAgo), Y = y, Brush = brush });
        }

        public static ArrowDown ArrowDown(NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
        {
            return Keep(owner, tag, isAutoScale, new ArrowDown { Bar = BarOf(owner, barsAgo), Y = y, Brush = brush });
        }

        public static Line Line(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, DashStyleHelper dashStyle, int width)
        {
            return Keep(owner, tag, isAutoScale, new Line
            {
                StartBar = BarOf(owner, startBarsAgo), StartY = startY, EndBar = BarOf(owner, endBarsAgo), EndY = endY,
                Stroke = new Stroke(brush, dashStyle, width)
            });
        }

        public static Rectangle Rectangle(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, Brush areaBrush, int areaOpacity)
        {
            return Keep(owner, tag, isAutoScale, new Rectangle
            {
                StartBar = BarOf(owner, startBarsAgo), StartY = startY, EndBar = BarOf(owner, endBarsAgo), EndY = endY,
                OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1f), AreaBrush = areaBrush, AreaOpacity = areaOpacity
            });
        }

        public static Text Text(NinjaScriptBase owner, string tag, bool isAutoScale, string text, int barsAgo, double y, int yPixelOffset, Brush textBrush, SimpleFont font, TextAlignment alignment, Brush outlineBrush, Brush areaBrush, int areaOpacity)
        {
            return Keep(owner, tag, isAutoScale, new Text
            {
                DisplayText = text, Bar = BarOf(owner, barsAgo), Y = y, YPixelOffset = yPixelOffset, TextBrush = textBrush, Font = font,
                Alignment = alignment, OutlineBrush = outlineBrush, AreaBrush = areaBrush, AreaOpacity = areaOpacity
            });
        }
    }
}
