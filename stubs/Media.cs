// Stand-in for WPF's System.Windows.Media brushes, which run only on Windows: solid colours only.
namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromRgb(byte r, byte g, byte b)
        {
            return new Color { A = 255, R = r, G = g, B = b };
        }
    }

    public abstract class Brush { }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }

        /// <summary>
        /// Read-only in this stub, unlike WPF, where Color can be set after construction.
        /// </summary>
        public Color Color { get; }
    }

    public static class Brushes
    {
        public static readonly SolidColorBrush Teal = new SolidColorBrush(Color.FromRgb(0x00, 0x80, 0x80));
        public static readonly SolidColorBrush OrangeRed = new SolidColorBrush(Color.FromRgb(0xFF, 0x45, 0x00));
        public static readonly SolidColorBrush Gray = new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80));
        public static readonly SolidColorBrush WhiteSmoke = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5));
        public static readonly SolidColorBrush DeepSkyBlue = new SolidColorBrush(Color.FromRgb(0x00, 0xBF, 0xFF));
        public static readonly SolidColorBrush HotPink = new SolidColorBrush(Color.FromRgb(0xFF, 0x69, 0xB4));
    }
}
