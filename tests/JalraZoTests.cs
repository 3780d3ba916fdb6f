/*
 * Drives the JalraZo indicator end to end on the stub chart and checks the draw calls it records.
 * Run builds a ChartHost, applies name=value settings, plays the fixed 20-bar chart with a
 * callback that supplies bars per requested timeframe, then renders; Calls filters the recorded
 * calls by kind and colour. Expected pixels come from FirstX, a 48 px candle step and 32 px body
 * width, and prices go through Y.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators;
using SharpDX.Direct2D1;
using Stubs;
using Xunit;
using Media = System.Windows.Media;

// Each test runs the real JalraZo through the stand-in chart: settings, Configure, bars played, render.
public class JalraZoTests
{
    /// <summary>
    /// Colours as the draw calls record them, in ARGB hex; Up and Down are the expected default
    /// body fills, FvgUp and FvgDown the gap zones.
    /// </summary>
    const string Up = "#FF00A69C", Down = "#FFF05A47", FvgUp = "#FF2196F3", FvgDown = "#FFE91E63";
    static readonly DateTime T0 = new DateTime(2026, 1, 5, 9, 0, 0);
    // 20 chart bars between 90 and 110: the last one is at x 152 and one price point is 30 px.
    static readonly Bar[] Chart = Enumerable.Range(0, 20).Select(i => new Bar(T0.AddMinutes(5 * i), 100, 110, 90, 100)).ToArray();
    /// <summary>
    /// Same 90 to 110 range as the chart, so Y turns a price into the pixel row a drawing is
    /// expected at.
    /// </summary>
    static readonly ChartScale Scale = new ChartScale(90, 110, ChartHost.PanelHeight);
    // DistanciaDoPreco 12 bars of 8 px right of the last chart bar.
    const float FirstX = 152 + 96;
    // A bullish gap (bar 2 over bar 0) and a bearish one (bar 4 under bar 2).
    static readonly Bar[] Gaps = Bars(99, 100, 98, 99.5, 100, 104, 100, 103.5, 103, 106, 102, 105, 104, 104.5, 101, 101.5, 99, 99.5, 97, 98);

    /// <summary>
    /// Takes the values four at a time as open, high, low, close, 15 minutes apart; leftovers past
    /// a multiple of four are dropped.
    /// </summary>
    static Bar[] Bars(params double[] ohlc)
    {
        return Enumerable.Range(0, ohlc.Length / 4)
            .Select(i => new Bar(T0.AddMinutes(15 * i), ohlc[4 * i], ohlc[4 * i + 1], ohlc[4 * i + 2], ohlc[4 * i + 3])).ToArray();
    }

    // Up bars, each closing a quarter point above the one before.
    static Bar[] Rising(int n)
    {
        return Enumerable.Range(0, n).Select(i => new Bar(T0.AddMinutes(15 * i), 100, 100.5 + i * 0.25, 99.75, 100.25 + i * 0.25)).ToArray();
    }

    static Func<BarsPeriodType, int, IList<Bar>> M15(Bar[] bars)
    {
        // Every other period gets null, so the tests expect only the first block to be drawn.
        return (type, period) => period == 15 ? bars : null;
    }

    static ChartHost Run(Func<BarsPeriodType, int, IList<Bar>> barsOf, params string[] settings)
    {
        var host = new ChartHost(new JalraZo());
        foreach (string s in settings)
            host.Set(s.Split('=')[0], s.Split('=')[1]);
        host.Run(Chart, barsOf);
        return host;
    }

    static List<DrawCall> Calls(ChartHost host, string kind, params string[] colors)
    {
        // An empty colour list matches every colour of that kind.
        return host.RenderTarget.Calls.Where(c => c.Kind == kind && (colors.Length == 0 || colors.Contains(c.Color))).ToList();
    }

    static float Y(double price)
    {
        return Scale.GetYByValue(price);
    }

    static void At(DrawCall call, float x1, float y1, float x2, float y2)
    {
        Assert.Equal(new[] { x1, y1, x2, y2 }, new[] { call.X1, call.Y1, call.X2, call.Y2 }, (a, b) => Math.Abs(a - b) < 0.01);
    }

    [Fact]
    public void Defaults_AskForMinute15And60AndDrawBoth()
    {
        var host = Run((type, period) => Rising(3));

        Assert.Equal("JalraZo", host.Indicator.Name);
        Assert.Equal(new[] { (BarsPeriodType.Minute, 15), (BarsPeriodType.Minute, 60) }, host.Series);
        Assert.Equal(new[] { "15m  •  00:00", "1H  •  00:00" }, Calls(host, "DrawText").Select(c => c.Text));
    }

    [Fact]
    public void Timeframes_EnabledOnesAreNumberedInSettingsOrder()
    {
        // Turning timeframe 2 off and 3 on leaves 15 and 240 minutes as series 1 and 2; the 240
        // series gets one down bar, 95 to 94.5.
        var host = Run((type, period) => period == 15 ? Rising(1) : Bars(95, 96, 94, 94.5), "AtivarTimeframe2=false", "AtivarTimeframe3=true");

        Assert.Equal(new[] { (BarsPeriodType.Minute, 15), (BarsPeriodType.Minute, 240) }, host.Series);
        Assert.Equal(new[] { "15m  •  00:00", "4H  •  00:00" }, Calls(host, "DrawText").Select(c => c.Text));
        // Series 2's down bar is drawn in the second block, 32 + 64 px after the first.
        At(Calls(host, "FillRectangle", Down).Single(), FirstX + 96, Y(95), FirstX + 128, Y(94.5));
    }

    [Fact]
    public void BarsKept_NewestOfEachSeriesUpToTheCandleCount()
    {
        var host = Run((type, period) => Rising(period == 15 ? 12 : 3));

        var bodies = Calls(host, "FillRectangle", Up);
        // Ten of the twelve 15-minute bars are kept, and the three bars of the 60-minute series
        // add three more.
        Assert.Equal(13, bodies.Count);
        // Newest first and rightmost; the tenth back is bar 2 of 12.
        Assert.Equal(Y(100.25 + 11 * 0.25), bodies[0].Y1, 2);
        Assert.Equal(FirstX + 9 * 48, bodies[0].X1);
        Assert.Equal(Y(100.25 + 2 * 0.25), bodies[9].Y1, 2);
        Assert.Equal(FirstX, bodies[9].X1);
    }

    [Fact]
    public void Candles_BodiesWicksAndBordersRightOfPrice()
    {
        var host = Run(M15(Bars(100, 104, 98, 102, 102, 103, 96, 97)));

        // The first bar rises 100 to 102, so its body runs from Y(102) down to Y(100); the second
        // falls 102 to 97 one 48 px step right, its wick at 48 + 16.
        At(Calls(host, "FillRectangle", Up).Single(), FirstX, Y(102), FirstX + 32, Y(100));
        At(Calls(host, "FillRectangle", Down).Single(), FirstX + 48, Y(102), FirstX + 80, Y(97));
        At(Calls(host, "DrawRectangle", "#FF008080").Single(), FirstX, Y(102), FirstX + 32, Y(100));
        At(Calls(host, "DrawLine", "#FF808080")[0], FirstX + 64, Y(103), FirstX + 64, Y(96));
    }

    [Fact]
    public void Fvg_ZonesOverTheThreeCandlesWithMidlines()
    {
        var host = Run(M15(Gaps));

        // Bar 2's low 102 is above bar 0's high 100, so the bullish zone is 100 to 102 with
        // midline 101, from bar 0's left edge to bar 2's right edge.
        At(Calls(host, "FillRectangle", FvgUp).Single(), FirstX, Y(102), FirstX + 2 * 48 + 32, Y(100));
        At(Calls(host, "DrawLine", "#FF00BFFF").Single(), FirstX, Y(101), FirstX + 2 * 48 + 32, Y(101));
        // Bar 4's high 99.5 is below bar 2's low 102, giving the bearish zone 99.5 to 102, midline
        // 100.75, over bars 2 to 4.
        At(Calls(host, "FillRectangle", FvgDown).Single(), FirstX + 96, Y(102), FirstX + 4 * 48 + 32, Y(99.5));
        At(Calls(host, "DrawLine", "#FFFF69B4").Single(), FirstX + 96, Y(100.75), FirstX + 4 * 48 + 32, Y(100.75));
    }

    [Fact]
    public void Frame_PaddedAroundTheBlock()
    {
        var host = Run(M15(Bars(100, 104, 98, 102, 102, 103, 96, 97)), "MostrarMoldura=true");

        // The two candles span highs and lows 104 to 96 and 80 px across, with 6 px added on every
        // side.
        At(Calls(host, "DrawRectangle", "#FF666677").Single(), FirstX - 6, Y(104) - 6, FirstX + 80 + 6, Y(96) + 6);
    }

    [Fact]
    public void Label_TimeframeAndCountdownAboveTheBlock()
    {
        // Bar stamped 90 min 30.9 s ahead: the countdown drops the fraction and shows hours.
        var bar = new Bar(DateTime.Now.AddSeconds(90 * 60 + 30.9), 100, 101, 99, 100.5);
        var host = Run(M15(new[] { bar }));

        var label = Calls(host, "DrawText").Single();
        Assert.Equal("15m  •  01:30:30", label.Text);
        // Lower edge 10 px above the high 101, centred on the one-candle block.
        Assert.Equal(Y(101) - 6 - 4, label.Y2, 2);
        Assert.Equal(FirstX + 16, (label.X1 + label.X2) / 2, 2);
    }

    [Fact]
    public void Opacity_TakenBySettings_AndEveryBrushReleased()
    {
        var host = Run(M15(Gaps), "MostrarMoldura=true", "OpacidadeCorpo=40");

        // OpacidadeCorpo is a percentage, so 40 gives 0.4 on the bodies; the other opacities are
        // expected fixed.
        Assert.All(Calls(host, "FillRectangle", Up, Down), c => Assert.Equal(0.4f, c.Opacity));
        Assert.All(Calls(host, "FillRectangle", FvgUp, FvgDown), c => Assert.Equal(0.22f, c.Opacity));
        Assert.Equal(0.8f, Calls(host, "DrawRectangle", "#FF666677").Single().Opacity);
        Assert.Equal(0.75f, Calls(host, "FillRectangle", "#FF0C0C12").Single().Opacity);
        // Twelve brushes are expected to be created, each disposed by the end of the run.
        Assert.Equal(12, host.RenderTarget.Brushes.Count);
        Assert.All(host.RenderTarget.Brushes, b => Assert.True(b.IsDisposed));
    }

    [Fact]
    public void Colours_SavedAsTextAndRestored()
    {
        var saved = new JalraZo { CorCandleAlta = new Media.SolidColorBrush(Media.Color.FromRgb(1, 2, 3)) };

        // The colour travels only as text from one instance to the new one; the body fill must
        // keep its RGB with full alpha.
        var host = Run(M15(Rising(1)), "CorCandleAltaSerializable=" + saved.CorCandleAltaSerializable);

        Assert.Single(Calls(host, "FillRectangle", "#FF010203"));
    }

    [Fact]
    public void Configure_ClampsPeriodAndCount_AndEmptySeriesTakeNoRoom()
    {
        var host = Run((type, period) => period == 60 ? null : Rising(40), "Timeframe1Periodo=0", "Timeframe1Candles=50", "AtivarTimeframe3=true");

        // Period 0 is raised to 1 minute and 50 candles lowered to 30.
        Assert.Equal((BarsPeriodType.Minute, 1), host.Series[0]);
        var bodies = Calls(host, "FillRectangle", Up);
        // The 1H series has no bars, so only 30 one-minute bodies and 8 from the 4H block are
        // drawn.
        Assert.Equal(30 + 8, bodies.Count);
        // The 4H block follows the 30 candles of the first, 8 bars of 8 px after it.
        Assert.Equal(FirstX + 30 * 48 - 16 + 64, bodies.Last().X1);
    }

    [Fact]
    public void InvalidBar_DrawsNoCandleButKeepsItsSlot()
    {
        var bars = Rising(3);
        bars[1] = bars[1] with { High = double.NaN };

        var host = Run((type, period) => period == 15 ? bars : Rising(1));

        // Bar 2 at FirstX + 96 and bar 0 at FirstX are drawn, bar 1's slot at FirstX + 48 stays
        // empty, and the 1H block still starts after three slots, 3 × 48 − 16 + 64 px on.
        Assert.Equal(new[] { FirstX + 96, FirstX, FirstX + 3 * 48 - 16 + 64 }, Calls(host, "FillRectangle", Up).Select(c => c.X1));
    }

    [Theory]
    [InlineData(0.25, 0.125)]
    [InlineData(0, 0.005)]
    public void Doji_WidenedToOneTick(double tickSize, double half)
    {
        var host = Run(M15(Bars(100, 101, 99, 100)), tickSize > 0 ? new[] { "TickSize=" + tickSize } : new string[0]);

        // A doji at 100 gets a body one tick tall centred on the price: tick 0.25 puts the top at
        // 100.125; with no TickSize set, half of 0.01.
        Assert.Equal(Y(100 + half), Calls(host, "FillRectangle", Up).Single().Y1, 2);
    }

    [Fact]
    public void Fvg_NeedsAStrictGapThreeCandlesAndItsSettings()
    {
        // Bar 2's low 100 equals bar 0's high 100, so the gap is not strict and no zone is drawn.
        var touching = Bars(99, 100, 98, 99.5, 100, 102, 100, 101, 101, 103, 100, 102);

        Assert.Empty(Calls(Run(M15(touching)), "FillRectangle", FvgUp, FvgDown));
        Assert.Empty(Calls(Run(M15(Gaps), "MostrarFVG=false"), "FillRectangle", FvgUp, FvgDown));
        Assert.Empty(Calls(Run(M15(Gaps), "Timeframe1Candles=2"), "FillRectangle", FvgUp, FvgDown));
        var noMidline = Run(M15(Gaps), "MostrarMidlineFVG=false");
        Assert.Equal(2, Calls(noMidline, "FillRectangle", FvgUp, FvgDown).Count);
        Assert.Empty(Calls(noMidline, "DrawLine", "#FF00BFFF", "#FFFF69B4"));
    }

    [Theory]
    [InlineData("Minute", 90, "90m  •  00:00")]
    [InlineData("Minute", 240, "4H  •  00:00")]
    [InlineData("Day", 1, "1D  •  00:00")]
    [InlineData("Week", 1, "1S  •  00:00")]
    [InlineData("Month", 1, "1M  •  00:00")]
    [InlineData("Tick", 500, "500T  •  tempo n/d")]
    [InlineData("Volume", 1000, "1000V  •  tempo n/d")]
    public void Label_NamesEachTimeframe(string type, int period, string text)
    {
        // Whole hours of minutes become H, Week shows as S, and tick and volume bars get no
        // countdown.
        var host = Run((t, p) => Rising(1), "Timeframe1Base=" + type, "Timeframe1Periodo=" + period, "AtivarTimeframe2=false");

        Assert.Equal(text, Calls(host, "DrawText").Single().Text);
    }

    [Theory]
    [InlineData(93784.9, "15m  •  1d 02:03:04")]
    [InlineData(45.9, "15m  •  00:45")]
    public void Countdown_DaysAndSecondsFormats(double seconds, string text)
    {
        // 93784.9 s is 1 day 2 h 3 min 4 s; under an hour only minutes and seconds show, 45.9 s
        // giving 00:45.
        var host = Run(M15(new[] { new Bar(DateTime.Now.AddSeconds(seconds), 100, 101, 99, 100.5) }));

        Assert.Equal(text, Calls(host, "DrawText").Single().Text);
    }

    [Fact]
    public void Countdown_DailyBarRunsToTheEndOfItsTradingDay()
    {
        // The stub session ends this bar's trading day one day after its date.
        var host = Run((t, p) => new[] { new Bar(DateTime.Today.AddDays(1), 100, 101, 99, 100.5) }, "Timeframe1Base=Day", "Timeframe1Periodo=1", "AtivarTimeframe2=false");

        TimeSpan left = DateTime.Today.AddDays(2) - DateTime.Now;
        string text = Calls(host, "DrawText").Single().Text;
        // Time read after rendering is up to a second short, so that value or one second more is
        // accepted.
        Assert.Contains(text, new[] { left, left.Add(TimeSpan.FromSeconds(1)) }.Select(s => "1D  •  1d " + s.ToString(@"hh\:mm\:ss")));
    }

    [Fact]
    public void FeaturesOff_DrawOnlyTheBodies()
    {
        var host = Run(M15(Rising(2)), "MostrarPavios=false", "EspessuraBorda=0", "MostrarLabelTimeframe=false", "MostrarContagemRegressiva=false");

        Assert.Equal(new[] { Up, Up }, host.RenderTarget.Calls.Select(c => c.Color));
    }
}
