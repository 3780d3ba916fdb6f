// Stand-in for NinjaTrader 8's NinjaScript API (a whole host program that runs only on Windows):
// the indicator base with the members JalraZo calls, its enums, bar data and instrument.
// ChartHost plays the part of the chart that drives it.
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using SharpDX.Direct2D1;
using Stubs;

namespace NinjaTrader.NinjaScript
{
    /// <summary>
    /// Only four of NinjaTrader's states; Active, Historical, Transition and Realtime never occur
    /// in this stub.
    /// </summary>
    public enum State { SetDefaults, Configure, DataLoaded, Terminated }

    /// <summary>
    /// Only OnEachTick here; NinjaTrader also offers OnBarClose and OnPriceChange.
    /// </summary>
    public enum Calculate { OnEachTick }

    /// <summary>A bar series read by barsAgo, counted back from the series' current bar.</summary>
    public sealed class Series<T>
    {
        private readonly Func<int, T> _at;

        internal Series(Func<int, T> at) { _at = at; }

        public T this[int barsAgo] { get { return _at(barsAgo); } }
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    public abstract class Indicator
    {
        internal readonly List<(BarsPeriodType Type, int Period)> Requested = new List<(BarsPeriodType, int)>();
        internal IList<Bar>[] Data;
        internal bool RefreshAsked;

        public State State { get; internal set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }
        public bool IsAutoScale { get; set; }
        public ScaleJustification ScaleJustification { get; set; }

        public int[] CurrentBars { get; internal set; }
        public int BarsInProgress { get; internal set; }
        public Series<double>[] Opens { get; private set; }
        public Series<double>[] Highs { get; private set; }
        public Series<double>[] Lows { get; private set; }
        public Series<double>[] Closes { get; private set; }
        public Series<DateTime>[] Times { get; private set; }

        public RenderTarget RenderTarget { get; internal set; }
        public Bars Bars { get; private set; }
        public ChartBars ChartBars { get; private set; }
        public Instrument Instrument { get; internal set; }
        public double TickSize { get { return Instrument != null ? Instrument.MasterInstrument.TickSize : 0d; } }

        /// <summary>
        /// Only records the request; in NinjaTrader the platform loads the added series, here the
        /// host supplies its bars.
        /// </summary>
        protected void AddDataSeries(BarsPeriodType barsPeriodType, int period)
        {
            Requested.Add((barsPeriodType, period));
        }

        public void ForceRefresh()
        {
            // Only sets a flag, where NinjaTrader queues a chart repaint.
            RefreshAsked = true;
        }

        protected internal virtual void OnStateChange() { }

        protected internal virtual void OnBarUpdate() { }

        public virtual void OnRenderTargetChanged() { }

        protected internal virtual void OnRender(ChartControl chartControl, ChartScale chartScale) { }

        /// <summary>Series 0 is the chart's own; no bar is current until the host plays it.</summary>
        internal void Load(IList<Bar>[] data)
        {
            Data = data;
            CurrentBars = Enumerable.Repeat(-1, data.Length).ToArray();
            Opens = Make(b => b.Open);
            Highs = Make(b => b.High);
            Lows = Make(b => b.Low);
            Closes = Make(b => b.Close);
            Times = Make(b => b.Time);
            Bars = new Bars(data[0].Count);
            // Every bar counts as visible, whereas NinjaTrader's ChartBars range follows the
            // scrolled view.
            ChartBars = new ChartBars(0, data[0].Count - 1);
        }

        private Series<T>[] Make<T>(Func<Bar, T> field)
        {
            return Enumerable.Range(0, Data.Length)
                .Select(s => new Series<T>(barsAgo => field(Data[s][CurrentBars[s] - barsAgo])))
                .ToArray();
        }
    }
}

namespace NinjaTrader.Data
{
    public enum BarsPeriodType { Tick, Volume, Second, Minute, Day, Week, Month }

    public sealed class Bars
    {
        internal Bars(int count) { Count = count; }

        public int Count { get; }
    }

    /// <summary>The chart's trading hours: here every calendar day is one whole trading day.</summary>
    public sealed class SessionIterator
    {
        public SessionIterator(Bars bars) { }

        public DateTime GetTradingDayEndLocal(DateTime tradingDay)
        {
            return tradingDay.Date.AddDays(1);
        }
    }
}

namespace NinjaTrader.Cbi
{
    public sealed class Instrument
    {
        internal Instrument(double tickSize) { MasterInstrument = new MasterInstrument { TickSize = tickSize }; }

        public MasterInstrument MasterInstrument { get; }
    }

    public sealed class MasterInstrument
    {
        public double TickSize { get; internal set; }
    }
}

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static SharpDX.DirectWrite.Factory DirectWriteFactory { get; } = new SharpDX.DirectWrite.Factory();
    }
}
