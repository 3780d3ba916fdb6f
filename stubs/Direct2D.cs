// Stand-in for SharpDX's Direct2D and DirectWrite (a renderer that runs only on Windows): the render
// target draws nothing and records every call, in order, so the drawing can be printed and checked.
using System.Collections.Generic;
using System.Globalization;

namespace SharpDX.Direct2D1
{
    public enum DrawTextOptions { NoSnap }

    public enum MeasuringMode { Natural }

    public abstract class Brush : DisposeBase
    {
        public float Opacity { get; set; } = 1f;

        protected override void Dispose(bool disposing) { }
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(RenderTarget renderTarget, Color color)
        {
            Color = color;
            renderTarget.Brushes.Add(this);
        }

        public Color Color { get; }
    }

    /// <summary>
    /// One recorded call. Rectangles run from (X1, Y1) at the top left to (X2, Y2) at the bottom right;
    /// lines from (X1, Y1) to (X2, Y2).
    /// </summary>
    public sealed class DrawCall
    {
        public string Kind, Color, Text;
        public float X1, Y1, X2, Y2, Opacity, Width;

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.##},{2:0.##})-({3:0.##},{4:0.##}) {5} opacity={6:0.##}{7}{8}",
                Kind, X1, Y1, X2, Y2, Color, Opacity, Width > 0 ? " width=" + Width.ToString(CultureInfo.InvariantCulture) : "",
                Text != null ? " \"" + Text + "\"" : "");
        }
    }

    public sealed class RenderTarget
    {
        /// <summary>Every brush made for this target, so that the released ones can be counted.</summary>
        public List<SolidColorBrush> Brushes { get; } = new List<SolidColorBrush>();
        public List<DrawCall> Calls { get; } = new List<DrawCall>();

        public void DrawLine(Vector2 point0, Vector2 point1, Brush brush, float strokeWidth)
        {
            Record("DrawLine", point0.X, point0.Y, point1.X, point1.Y, brush, strokeWidth, null);
        }

        public void FillRectangle(RectangleF rect, Brush brush)
        {
            Record("FillRectangle", rect.Left, rect.Top, rect.Right, rect.Bottom, brush, 0f, null);
        }

        public void DrawRectangle(RectangleF rect, Brush brush, float strokeWidth)
        {
            Record("DrawRectangle", rect.Left, rect.Top, rect.Right, rect.Bottom, brush, strokeWidth, null);
        }

        public void DrawText(string text, DirectWrite.TextFormat textFormat, RectangleF layoutRect, Brush defaultForegroundBrush,
            DrawTextOptions options, MeasuringMode measuringMode)
        {
            Record("DrawText", layoutRect.Left, layoutRect.Top, layoutRect.Right, layoutRect.Bottom, defaultForegroundBrush, 0f, text);
        }

        private void Record(string kind, float x1, float y1, float x2, float y2, Brush brush, float width, string text)
        {
            Color c = ((SolidColorBrush)brush).Color;
            Calls.Add(new DrawCall
            {
                Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Width = width, Text = text, Opacity = brush.Opacity,
                Color = string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B)
            });
        }
    }
}

namespace SharpDX.DirectWrite
{
    public enum FontWeight { Bold = 700 }

    public enum FontStyle { Normal }

    public enum TextAlignment { Center }

    public enum ParagraphAlignment { Center }

    public sealed class Factory { }

    public sealed class TextFormat : DisposeBase
    {
        public TextFormat(Factory factory, string fontFamilyName, FontWeight fontWeight, FontStyle fontStyle, float fontSize) { }

        public TextAlignment TextAlignment { get; set; }
        public ParagraphAlignment ParagraphAlignment { get; set; }

        protected override void Dispose(bool disposing) { }
    }
}
