// Stand-in for NinjaTrader 8's chart and GUI helpers (WPF and Direct2D, which run only on Windows):
// a chart that maps bar indexes and prices linearly to pixels, brush text for saved workspaces,
// and the conversion of WPF brushes to Direct2D brushes.
using System;
using System.Globalization;
using System.Windows.Media;

namespace NinjaTrader.Gui.Chart
{
    public enum ScaleJustification { Right }

    public sealed class ChartBars
    {
        internal ChartBars(int fromIndex, int toIndex) { FromIndex = fromIndex; ToIndex = toIndex; }

        public int FromIndex { get; }
        public int ToIndex { get; }
    }

    public sealed class ChartControlProperties
    {
        public float BarDistance { get; internal set; }
    }

    public sealed class ChartControl
    {
        public ChartControl(float barDistance) { Properties = new ChartControlProperties { BarDistance = barDistance }; }

        public ChartControlProperties Properties { get; }

        public float GetXByBarIndex(ChartBars chartBars, int barIndex)
        {
            return (barIndex - chartBars.FromIndex) * Properties.BarDistance;
        }
    }

    /// <summary>The panel's top is the highest visible price, its bottom the lowest.</summary>
    public sealed class ChartScale
    {
        private readonly double _min, _max;
        private readonly float _height;

        public ChartScale(double min, double max, float height) { _min = min; _max = max; _height = height; }

        public float GetYByValue(double value)
        {
            return (float)(_height * (_max - value) / (_max - _min));
        }
    }
}

namespace NinjaTrader.Gui
{
    public static class Serialize
    {
        public static string BrushToString(Brush brush)
        {
            Color c = ((SolidColorBrush)brush).Color;
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
        }

        /// <summary>Reads "#AARRGGBB", or "#RRGGBB" as opaque.</summary>
        public static Brush StringToBrush(string text)
        {
            string hex = text.TrimStart('#');
            if (hex.Length != 6 && hex.Length != 8)
                throw new FormatException("a colour is #AARRGGBB or #RRGGBB: " + text);
            uint v = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (hex.Length == 6)
                v |= 0xFF000000;
            return new SolidColorBrush(new Color { A = (byte)(v >> 24), R = (byte)(v >> 16), G = (byte)(v >> 8), B = (byte)v });
        }
    }

    public static class DxExtensions
    {
        public static SharpDX.Direct2D1.Brush ToDxBrush(this Brush brush, SharpDX.Direct2D1.RenderTarget renderTarget)
        {
            Color c = ((SolidColorBrush)brush).Color;
            return new SharpDX.Direct2D1.SolidColorBrush(renderTarget, new SharpDX.Color(c.R, c.G, c.B, c.A));
        }
    }
}
