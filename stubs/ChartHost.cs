// Stand-in for the NinjaTrader 8 chart that hosts an indicator: it takes the indicator through its
// states as NinjaTrader does, applies settings as the settings dialog does, plays the bars of every
// series in time order and renders once into the recording RenderTarget.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using SharpDX.Direct2D1;

namespace Stubs
{
    /// <summary>One bar; Time is its close time, as NinjaTrader stamps time-based bars.</summary>
    public sealed record Bar(DateTime Time, double Open, double High, double Low, double Close);

    public sealed class ChartHost
    {
        public const float BarDistance = 8f;
        public const float PanelHeight = 600f;

        public ChartHost(Indicator indicator)
        {
            Indicator = indicator;
            Step(State.SetDefaults);
        }

        public Indicator Indicator { get; }
        public RenderTarget RenderTarget { get; } = new RenderTarget();
        /// <summary>The series the indicator asked for; the first is series 1.</summary>
        public IReadOnlyList<(BarsPeriodType Type, int Period)> Series { get { return Indicator.Requested; } }
        /// <summary>The bars of every series once loaded; series 0 is the chart's own.</summary>
        public IList<Bar>[] Data { get { return Indicator.Data; } }

        /// <summary>Sets a public property; TickSize gives the chart's instrument that tick size.</summary>
        public void Set(string name, string value)
        {
            if (name == "TickSize")
            {
                Indicator.Instrument = new Instrument(double.Parse(value, CultureInfo.InvariantCulture));
                return;
            }
            var property = Indicator.GetType().GetProperty(name);
            if (property == null || property.GetSetMethod() == null)
                throw new ArgumentException("unknown setting: " + name);
            Type type = property.PropertyType;
            property.SetValue(Indicator, type.IsEnum ? Enum.Parse(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }

        /// <summary>Configure, load, play every bar, render once asked to, then terminate.</summary>
        public void Run(IList<Bar> chart, Func<BarsPeriodType, int, IList<Bar>> barsOf)
        {
            Step(State.Configure);
            Indicator.Load(new[] { chart }.Concat(Series.Select(s => barsOf(s.Type, s.Period) ?? new Bar[0])).ToArray());
            Step(State.DataLoaded);

            var played = Data.SelectMany((bars, s) => bars.Select((bar, i) => (bar.Time, Series: s, Index: i)))
                .OrderBy(e => e.Time).ThenBy(e => e.Series);
            foreach (var e in played)
            {
                Indicator.CurrentBars[e.Series] = e.Index;
                Indicator.BarsInProgress = e.Series;
                Indicator.OnBarUpdate();
            }

            Indicator.RenderTarget = RenderTarget;
            Indicator.OnRenderTargetChanged();
            if (Indicator.RefreshAsked)
            {
                var prices = chart.SelectMany(b => new[] { b.High, b.Low }).Where(double.IsFinite).DefaultIfEmpty(0d);
                Indicator.OnRender(new ChartControl(BarDistance), new ChartScale(prices.Min(), prices.Max(), PanelHeight));
            }
            Step(State.Terminated);
        }

        private void Step(State state)
        {
            Indicator.State = state;
            Indicator.OnStateChange();
        }
    }
}
