/*
 * Draws candles from up to four higher timeframes to the right of the last visible chart bar, each
 * block with optional fair value gap zones, a frame and a label with the timeframe and a
 * countdown. OnStateChange sets defaults, adds one secondary data series per enabled timeframe and
 * stores its BarsInProgress index. OnBarUpdate copies the newest OHLC bars of each series into a
 * per-timeframe cache, and OnRender reads that cache under the same lock to lay the blocks out
 * from left to right. Direct2D brushes are built from the WPF brush properties whenever the render
 * target changes, and they are released on termination or before each rebuild.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using NinjaTrader.Core;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// JalraZo
    /// Usa NinjaTrader.Gui.DxExtensions.ToDxBrush(..., RenderTarget) para converter os brushes Media em brushes DirectX.
    /// </summary>
    public class JalraZo : Indicator
    {
        /// <summary>
        /// Holds four timeframe slots after Configure, in the order of the property groups,
        /// including disabled ones. It is null before Configure and after Terminated, and
        /// OnBarUpdate and OnRender check for that first.
        /// </summary>
        private TfRuntime[] _tf;
        // Trading hours of the chart, read by the countdown of day, week and month bars.
        private SessionIterator _sessions;

        /// <summary>
        /// Direct2D copies of the Cor* brushes, bound to the current RenderTarget.
        /// OnRenderTargetChanged rebuilds them, DisposeDx releases them, and each is null while it
        /// does not exist, so every draw checks it first.
        /// </summary>
        private SharpDX.Direct2D1.Brush _dxAlta;
        private SharpDX.Direct2D1.Brush _dxBaixa;
        private SharpDX.Direct2D1.Brush _dxBordaAlta;
        private SharpDX.Direct2D1.Brush _dxBordaBaixa;
        private SharpDX.Direct2D1.Brush _dxPavio;
        private SharpDX.Direct2D1.Brush _dxLabel;
        private SharpDX.Direct2D1.Brush _dxFundoLabel;
        private SharpDX.Direct2D1.Brush _dxMoldura;
        private SharpDX.Direct2D1.Brush _dxFvgAlta;
        private SharpDX.Direct2D1.Brush _dxFvgBaixa;
        private SharpDX.Direct2D1.Brush _dxMidAlta;
        private SharpDX.Direct2D1.Brush _dxMidBaixa;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description                   = "JalraZo — candles HTF à direita do preço com até 4 timeframes, FVG, midline, labels e contagem regressiva.";
                Name                          = "JalraZo";
                // OnEachTick refreshes the cache and repaints on every tick, so the newest candle
                // and the countdown stay current.
                Calculate                     = Calculate.OnEachTick;
                IsOverlay                     = true;
                DisplayInDataBox              = false;
                DrawOnPricePanel              = true;
                IsSuspendedWhileInactive      = true;
                ScaleJustification            = NinjaTrader.Gui.Chart.ScaleJustification.Right;
                // The indicator stays out of the chart's auto scale, so higher timeframe prices
                // outside the visible range are not brought into view.
                IsAutoScale = false;

                // By default two timeframes are on (15 and 60 minutes) and two are off; a disabled
                // slot gets no data series.
                AtivarTimeframe1 = true;
                Timeframe1Base = BarsPeriodType.Minute;
                Timeframe1Periodo = 15;
                Timeframe1Candles = 10;

                AtivarTimeframe2 = true;
                Timeframe2Base = BarsPeriodType.Minute;
                Timeframe2Periodo = 60;
                Timeframe2Candles = 10;

                AtivarTimeframe3 = false;
                Timeframe3Base = BarsPeriodType.Minute;
                Timeframe3Periodo = 240;
                Timeframe3Candles = 8;

                AtivarTimeframe4 = false;
                Timeframe4Base = BarsPeriodType.Day;
                Timeframe4Periodo = 1;
                Timeframe4Candles = 5;

                // These distances and widths count chart bars and are multiplied by the pixel
                // width of one bar when drawn; PaddingMoldura alone is in pixels.
                DistanciaDoPreco              = 12;
                EspacoEntreTimeframes         = 8;
                EspacoEntreCandles            = 2;
                LarguraCorpo                  = 4.0;
                EspessuraPavio                = 1.5;
                EspessuraBorda                = 1.0;
                PaddingMoldura                = 6;

                MostrarPavios                 = true;
                MostrarMoldura                = false;
                MostrarLabelTimeframe         = true;
                MostrarContagemRegressiva     = true;
                MostrarFVG                    = true;
                MostrarMidlineFVG             = true;

                // Os defaults são brushes Media; os brushes SharpDX são criados em OnRenderTargetChanged.
                CorCandleAlta                 = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 166, 156));
                CorCandleBaixa                = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 90, 71));
                CorBordaAlta                  = System.Windows.Media.Brushes.Teal;
                CorBordaBaixa                 = System.Windows.Media.Brushes.OrangeRed;
                CorPavio                      = System.Windows.Media.Brushes.Gray;
                CorLabel                      = System.Windows.Media.Brushes.WhiteSmoke;
                CorFundoLabel                 = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(12, 12, 18));
                CorMoldura                    = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 102, 119));
                CorFVGAlta                    = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 150, 243));
                CorFVGBaixa                   = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(233, 30, 99));
                CorMidlineFVGAlta             = System.Windows.Media.Brushes.DeepSkyBlue;
                CorMidlineFVGBaixa            = System.Windows.Media.Brushes.HotPink;

                // Percentages; OnRenderTargetChanged divides them by 100 and clamps them to 0..1.
                OpacidadeCorpo                = 75;
                OpacidadeFVG                  = 22;
                OpacidadeMoldura              = 80;
                OpacidadeFundoLabel           = 75;
                EspessuraMoldura              = 1.0;
                EspessuraMidlineFVG           = 1.0;
                TamanhoFonteLabel             = 16;
            }
            else if (State == State.Configure)
            {
                // Series index 0 is the chart's own series, so added series are numbered from 1.
                _tf = new TfRuntime[4];
                int bip = 1;

                _tf[0] = CreateRuntime(AtivarTimeframe1, Timeframe1Base, Timeframe1Periodo, Timeframe1Candles);
                _tf[1] = CreateRuntime(AtivarTimeframe2, Timeframe2Base, Timeframe2Periodo, Timeframe2Candles);
                _tf[2] = CreateRuntime(AtivarTimeframe3, Timeframe3Base, Timeframe3Periodo, Timeframe3Candles);
                _tf[3] = CreateRuntime(AtivarTimeframe4, Timeframe4Base, Timeframe4Periodo, Timeframe4Candles);

                // Each enabled slot gets the next index in the order AddDataSeries is called. With
                // slots 1, 2 and 4 enabled, their Bip values are 1, 2 and 3, and slot 3 keeps -1.
                for (int i = 0; i < _tf.Length; i++)
                {
                    if (!_tf[i].Enabled)
                        continue;

                    // Keeps the period at 1 or more before it is passed to AddDataSeries.
                    if (_tf[i].Period < 1)
                        _tf[i].Period = 1;

                    // AddDataSeries is only allowed in Configure, and its call order has to match
                    // the Bip numbers assigned next to it.
                    AddDataSeries(_tf[i].Base, _tf[i].Period);
                    _tf[i].Bip = bip++;
                }
            }
            else if (State == State.DataLoaded)
            {
                // Caches are sized once the series exist. The session iterator over the primary
                // bars is what GetCountdownText uses for day, week and month ends.
                EnsureAllCacheSizes();
                _sessions = new SessionIterator(Bars);
            }
            else if (State == State.Terminated)
            {
                // Releasing the brushes here frees the GPU resources, and the null array makes any
                // late OnBarUpdate or OnRender call return early.
                DisposeDx();
                _tf = null;
            }
        }

        /// <summary>
        /// Clamps the inputs: a period of 0 or -5 becomes 1, and a candle count of 45 becomes 30
        /// while 0 becomes 1.
        /// </summary>
        private TfRuntime CreateRuntime(bool enabled, BarsPeriodType baseType, int period, int count)
        {
            return new TfRuntime
            {
                Enabled = enabled,
                Base = baseType,
                Period = Math.Max(1, period),
                Count = Math.Max(1, Math.Min(30, count))
            };
        }

        /// <summary>
        /// Runs for the primary series and for each added series. It refreshes the cache of every
        /// enabled timeframe on a primary update, and only the matching timeframe on a secondary
        /// update.
        /// </summary>
        protected override void OnBarUpdate()
        {
            if (_tf == null || CurrentBars == null)
                return;

            bool anyChanged = false;

            for (int i = 0; i < _tf.Length; i++)
            {
                TfRuntime t = _tf[i];

                // Skips disabled slots and slots whose index is not among the loaded series.
                if (t == null || !t.Enabled || t.Bip < 1 || t.Bip >= CurrentBars.Length)
                    continue;

                // Atualiza na série principal (índice 0) ou na série secundária deste timeframe.
                if (BarsInProgress != 0 && BarsInProgress != t.Bip)
                    continue;

                // OnRender reads and refreshes the same cache on the UI thread.
                lock (t)
                    RefreshCache(t);
                // Any refreshed cache triggers a repaint, because OnRender draws only from the
                // caches.
                anyChanged = true;
            }

            if (anyChanged)
            {
                // Asks the chart to call OnRender again. An exception from it is ignored, so a
                // failed repaint request does not stop bar processing.
                try { ForceRefresh(); }
                catch { }
            }
        }

        private void EnsureAllCacheSizes()
        {
            if (_tf == null)
                return;

            for (int i = 0; i < _tf.Length; i++)
                EnsureCacheSize(_tf[i]);
        }

        /// <summary>
        /// Allocates a new array only when the length differs, so a repeated call keeps existing
        /// values. A new array starts with every slot Valid false.
        /// </summary>
        private void EnsureCacheSize(TfRuntime t)
        {
            if (t == null || !t.Enabled)
                return;

            int count = Math.Max(1, Math.Min(30, t.Count));
            if (t.Cache == null || t.Cache.Length != count)
                t.Cache = new HtfBar[count];
        }

        /// <summary>
        /// Fills slot k with the bar that is k bars back on series Bip, so slot 0 is the newest,
        /// possibly still forming, bar. CacheCount then tells readers how many leading slots were
        /// written.
        /// </summary>
        private void RefreshCache(TfRuntime t)
        {
            if (t == null || !t.Enabled || t.Bip < 1 || CurrentBars.Length <= t.Bip)
                return;

            EnsureCacheSize(t);

            // Lê no máximo o tamanho do cache, limitado às barras realmente existentes.
            int availableBars = CurrentBars[t.Bip] + 1;
            // CurrentBars is -1 before the first bar of the series, which gives 0 available bars
            // and an empty cache.
            if (availableBars < 1)
            {
                t.CacheCount = 0;
                return;
            }

            // With a 10-slot cache and a series at CurrentBars 3, four bars exist, so toRead is 4.
            // Slots 4 to 9 are not touched and lie beyond CacheCount.
            int toRead = Math.Min(t.Cache.Length, availableBars);

            for (int k = 0; k < toRead; k++)
            {
                // Só lê o slot se CurrentBars[Bip] permite esse índice.
                if (CurrentBars[t.Bip] < k)
                {
                    t.Cache[k].Valid = false;
                    continue;
                }

                double o = Opens[t.Bip][k];
                double h = Highs[t.Bip][k];
                double l = Lows[t.Bip][k];
                double c = Closes[t.Bip][k];

                // A slot with a NaN or infinite price is marked invalid, and the candle drawing,
                // the FVG scan and the countdown all skip it.
                if (!IsFinite(o) || !IsFinite(h) || !IsFinite(l) || !IsFinite(c))
                {
                    t.Cache[k].Valid = false;
                    continue;
                }

                t.Cache[k].O = o;
                t.Cache[k].H = h;
                t.Cache[k].L = l;
                t.Cache[k].C = c;
                // If reading the time throws, the slot takes the current local time and still
                // counts as valid.
                try { t.Cache[k].Time = Times[t.Bip][k]; }
                catch { t.Cache[k].Time = DateTime.Now; }
                t.Cache[k].Valid = true;
            }

            t.CacheCount = toRead;
        }

        /// <summary>
        /// True only for a number that is neither NaN nor positive or negative infinity.
        /// </summary>
        private bool IsFinite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// Brushes belong to one render target, so the old ones are released before new ones are
        /// made. With no target, all brushes stay null and OnRender calls this again later.
        /// </summary>
        public override void OnRenderTargetChanged()
        {
            DisposeDx();

            if (RenderTarget == null)
                return;

            try
            {
                _dxAlta       = DxExtensions.ToDxBrush(CorCandleAlta, RenderTarget);
                _dxBaixa      = DxExtensions.ToDxBrush(CorCandleBaixa, RenderTarget);
                _dxBordaAlta  = DxExtensions.ToDxBrush(CorBordaAlta, RenderTarget);
                _dxBordaBaixa = DxExtensions.ToDxBrush(CorBordaBaixa, RenderTarget);
                _dxPavio      = DxExtensions.ToDxBrush(CorPavio, RenderTarget);
                _dxLabel      = DxExtensions.ToDxBrush(CorLabel, RenderTarget);
                _dxFundoLabel = DxExtensions.ToDxBrush(CorFundoLabel, RenderTarget);
                _dxMoldura    = DxExtensions.ToDxBrush(CorMoldura, RenderTarget);
                _dxFvgAlta    = DxExtensions.ToDxBrush(CorFVGAlta, RenderTarget);
                _dxFvgBaixa   = DxExtensions.ToDxBrush(CorFVGBaixa, RenderTarget);
                _dxMidAlta    = DxExtensions.ToDxBrush(CorMidlineFVGAlta, RenderTarget);
                _dxMidBaixa   = DxExtensions.ToDxBrush(CorMidlineFVGBaixa, RenderTarget);

                // Example: OpacidadeCorpo 75 gives 0.75. Values outside 0..100 are held at 0 or 1.
                float opCorpo   = Clamp01(OpacidadeCorpo / 100.0f);
                float opFvg     = Clamp01(OpacidadeFVG / 100.0f);
                float opMold    = Clamp01(OpacidadeMoldura / 100.0f);
                float opLabelBg = Clamp01(OpacidadeFundoLabel / 100.0f);

                // Only the body fills, FVG zones, frame and label background get these opacities;
                // borders, wicks, midlines and label text keep their brush's own opacity.
                if (_dxAlta      != null) _dxAlta.Opacity      = opCorpo;
                if (_dxBaixa     != null) _dxBaixa.Opacity     = opCorpo;
                if (_dxFvgAlta   != null) _dxFvgAlta.Opacity   = opFvg;
                if (_dxFvgBaixa  != null) _dxFvgBaixa.Opacity  = opFvg;
                if (_dxMoldura   != null) _dxMoldura.Opacity   = opMold;
                if (_dxFundoLabel!= null) _dxFundoLabel.Opacity= opLabelBg;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Limits a value to the closed range 0..1.
        /// </summary>
        private float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }

        /// <summary>
        /// Releases all twelve brushes and leaves every field null, so it is safe to call
        /// repeatedly.
        /// </summary>
        private void DisposeDx()
        {
            DisposeBrush(ref _dxAlta);
            DisposeBrush(ref _dxBaixa);
            DisposeBrush(ref _dxBordaAlta);
            DisposeBrush(ref _dxBordaBaixa);
            DisposeBrush(ref _dxPavio);
            DisposeBrush(ref _dxLabel);
            DisposeBrush(ref _dxFundoLabel);
            DisposeBrush(ref _dxMoldura);
            DisposeBrush(ref _dxFvgAlta);
            DisposeBrush(ref _dxFvgBaixa);
            DisposeBrush(ref _dxMidAlta);
            DisposeBrush(ref _dxMidBaixa);
        }

        /// <summary>
        /// The ref parameter lets it set the field itself to null once the brush is disposed.
        /// </summary>
        private void DisposeBrush(ref SharpDX.Direct2D1.Brush brush)
        {
            if (brush != null)
            {
                brush.Dispose();
                brush = null;
            }
        }

        /// <summary>
        /// Works out the pixel width of one chart bar and places the timeframe blocks in slot
        /// order, starting a fixed number of bars to the right of the last visible bar.
        /// </summary>
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            base.OnRender(chartControl, chartScale);

            if (Bars == null || ChartBars == null || chartControl == null || chartScale == null || RenderTarget == null || _tf == null)
                return;

            // Builds the brushes again if they were never made or were lost. Without both body
            // brushes nothing is drawn.
            if (_dxAlta == null || _dxBaixa == null)
                OnRenderTargetChanged();

            if (_dxAlta == null || _dxBaixa == null)
                return;

            // ToIndex is the last bar visible on the chart. When it is below 1, the last loaded
            // bar is used instead, and fewer than two bars means there is no spacing to measure.
            int rightIndex = ChartBars.ToIndex;
            if (rightIndex < 1)
                rightIndex = Bars.Count - 1;

            if (rightIndex < 1)
                return;

            // The spacing between the last two bars sets the scale; for example bars drawn at x
            // 500 and 494 give 6 px per bar. If that is under half a pixel, the chart's bar
            // distance is used, then 6.
            float xRight = chartControl.GetXByBarIndex(ChartBars, rightIndex);
            float xPrev  = chartControl.GetXByBarIndex(ChartBars, rightIndex - 1);
            float pxPerBar = Math.Abs(xRight - xPrev);
            if (pxPerBar < 0.5f)
                pxPerBar = chartControl.Properties.BarDistance;
            if (pxPerBar < 0.5f)
                pxPerBar = 6f;

            // Example: DistanciaDoPreco 12 at 6 px per bar starts the first block 72 px to the
            // right of the last bar. A negative setting counts as 0.
            float x = xRight + Math.Max(0, DistanciaDoPreco) * pxPerBar;

            for (int ti = 0; ti < _tf.Length; ti++)
            {
                TfRuntime t = _tf[ti];
                if (t == null || !t.Enabled || t.Bip < 1)
                    continue;

                float blockW;
                // The data thread writes this cache in OnBarUpdate, so it is held while read here.
                lock (t)
                {
                    // An empty cache is filled here on the render thread before drawing, while the
                    // same lock keeps OnBarUpdate out.
                    if (t.CacheCount < 1)
                        RefreshCache(t);

                    if (t.CacheCount < 1)
                        continue;

                    blockW = RenderTimeframe(chartControl, chartScale, t, x, pxPerBar);
                }
                // The next block starts after this one plus EspacoEntreTimeframes bars; a slot
                // that was skipped adds no space.
                x += blockW + Math.Max(0, EspacoEntreTimeframes) * pxPerBar;
            }
        }

        /// <summary>
        /// Draws the n newest cached bars of one timeframe from startX, oldest on the left, and
        /// returns the width reserved for the block. The caller holds the slot's lock during this
        /// call.
        /// </summary>
        private float RenderTimeframe(ChartControl chartControl, ChartScale chartScale, TfRuntime t, float startX, float pxPerBar)
        {
            // Only slots below CacheCount are read, so slots the last refresh did not write are
            // never drawn.
            int n = Math.Min(Math.Min(30, t.Count), t.CacheCount);
            if (n < 1)
                return 0f;

            // Example: LarguraCorpo 4 and EspacoEntreCandles 2 at 6 px per bar give a body of 24
            // px, a gap of 12 and slots of 36. Ten candles then take 10 × 36 − 12 = 348 px.
            float bodyW = Math.Max(1.0f, (float)(LarguraCorpo * pxPerBar));
            float gap   = Math.Max(0f, (float)(EspacoEntreCandles * pxPerBar));
            float slotW = bodyW + gap;
            float blockW = Math.Max(bodyW, n * slotW - gap);

            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            bool any = false;

            // Zones are painted before the candles so the bodies and wicks sit on top of them, and
            // a gap needs at least three bars.
            if (MostrarFVG && n >= 3)
                RenderFvgs(chartScale, t, n, startX, slotW, bodyW);

            for (int i = 0; i < n; i++)
            {
                if (!t.Cache[i].Valid)
                    continue;

                // Slot 0, the newest bar, goes to the rightmost position: with n 10, slot 0 maps
                // to position 9 and slot 9 to position 0.
                int localIndex = n - 1 - i;
                float left = startX + localIndex * slotW;
                float right = left + bodyW;
                float wickX = (left + right) * 0.5f;

                double open = t.Cache[i].O;
                double high = t.Cache[i].H;
                double low  = t.Cache[i].L;
                double close = t.Cache[i].C;

                double bodyTopVal = Math.Max(open, close);
                double bodyBotVal = Math.Min(open, close);

                // Uses the instrument's tick size, falling back to the script's TickSize, and to
                // 0.01 if that is not positive.
                double tick = Instrument != null && Instrument.MasterInstrument != null ? Instrument.MasterInstrument.TickSize : TickSize;
                if (tick <= 0d)
                    tick = 0.01;

                // A body thinner than half a tick is widened to one tick centred on its prices.
                // With tick 0.25 and open = close = 100, the body runs from 99.875 to 100.125.
                if (Math.Abs(bodyTopVal - bodyBotVal) < tick * 0.5)
                {
                    bodyTopVal += tick * 0.5;
                    bodyBotVal -= tick * 0.5;
                }

                float bodyTopY = chartScale.GetYByValue(bodyTopVal);
                float bodyBotY = chartScale.GetYByValue(bodyBotVal);
                float highY    = chartScale.GetYByValue(high);
                float lowY     = chartScale.GetYByValue(low);

                // Screen Y grows downward, so a higher price gives a smaller Y; taking the min and
                // max gives a proper top and bottom whatever the candle direction.
                float rectTop = Math.Min(bodyTopY, bodyBotY);
                float rectBot = Math.Max(bodyTopY, bodyBotY);
                float rectH   = Math.Max(1.0f, rectBot - rectTop);

                // A bar that closes equal to its open is drawn with the up colours.
                bool up = close >= open;
                SharpDX.Direct2D1.Brush fill = up ? _dxAlta : _dxBaixa;
                SharpDX.Direct2D1.Brush border = up ? _dxBordaAlta : _dxBordaBaixa;

                if (MostrarPavios && _dxPavio != null)
                    RenderTarget.DrawLine(new Vector2(wickX, highY), new Vector2(wickX, lowY), _dxPavio, (float)Math.Max(0.1, EspessuraPavio));

                RectangleF rect = new RectangleF(left, rectTop, bodyW, rectH);
                if (fill != null)
                    RenderTarget.FillRectangle(rect, fill);
                if (border != null && EspessuraBorda > 0.0)
                    RenderTarget.DrawRectangle(rect, border, (float)EspessuraBorda);

                // The vertical extent takes in the wick, or the body when it is taller than the
                // wick, so the frame and label sit above the highest point drawn.
                float y1 = Math.Min(highY, rectTop);
                float y2 = Math.Max(lowY,  rectBot);

                if (!any)
                {
                    minX = left; maxX = right; minY = y1; maxY = y2;
                    any = true;
                }
                else
                {
                    if (left  < minX) minX = left;
                    if (right > maxX) maxX = right;
                    if (y1    < minY) minY = y1;
                    if (y2    > maxY) maxY = y2;
                }
            }

            // When every slot is invalid, no frame or label is drawn, but the block keeps its
            // width so later blocks do not move.
            if (!any)
                return blockW;

            // The frame is the box around all drawn candles, grown by the padding in pixels on
            // each side.
            float pad = Math.Max(0f, PaddingMoldura);
            float frameL = minX - pad;
            float frameR = maxX + pad;
            float frameT = minY - pad;
            float frameB = maxY + pad;

            if (MostrarMoldura && _dxMoldura != null && EspessuraMoldura > 0.0)
                RenderTarget.DrawRectangle(new RectangleF(frameL, frameT, Math.Max(1f, frameR - frameL), Math.Max(1f, frameB - frameT)), _dxMoldura, (float)EspessuraMoldura);

            // Joins the timeframe and the countdown with a bullet, for example "1H  •  12:34". If
            // either is empty, only the other is shown.
            if (MostrarLabelTimeframe || MostrarContagemRegressiva)
            {
                string label = "";
                if (MostrarLabelTimeframe)
                    label = FormatTimeframe(t);

                if (MostrarContagemRegressiva)
                {
                    string cr = GetCountdownText(t);
                    if (!string.IsNullOrEmpty(cr))
                        label = string.IsNullOrEmpty(label) ? cr : label + "  •  " + cr;
                }

                if (!string.IsNullOrEmpty(label))
                    DrawTopLabel(frameL, frameR, frameT, label);
            }

            return blockW;
        }

        /// <summary>
        /// Scans every run of three consecutive cached bars. Each zone spans from the left edge of
        /// the oldest bar to the right edge of the newest one.
        /// </summary>
        private void RenderFvgs(ChartScale chartScale, TfRuntime t, int n, float startX, float slotW, float bodyW)
        {
            // Índice 0 = mais recente, índice 1 = anterior, índice 2 = o anterior a esse.
            for (int i = 0; i <= n - 3; i++)
            {
                if (!t.Cache[i].Valid || !t.Cache[i + 1].Valid || !t.Cache[i + 2].Valid)
                    continue;

                // Bullish when the newest bar's low is above the oldest bar's high. For example,
                // an oldest high of 100 and a newest low of 102 give a zone from 100 to 102 with
                // its midline at 101. Bearish is the mirror case: the newest high below the oldest
                // low. The bullish case is checked first.
                bool bullish = t.Cache[i].L > t.Cache[i + 2].H;
                bool bearish = t.Cache[i].H < t.Cache[i + 2].L;

                if (!bullish && !bearish)
                    continue;

                int oldestLocalIndex = n - 1 - (i + 2);
                int newestLocalIndex = n - 1 - i;

                float x1 = startX + oldestLocalIndex * slotW;
                float x2 = startX + newestLocalIndex * slotW + bodyW;

                double zoneTopVal;
                double zoneBotVal;
                SharpDX.Direct2D1.Brush zoneBrush;
                SharpDX.Direct2D1.Brush midlineBrush;

                if (bullish)
                {
                    zoneTopVal = t.Cache[i].L;
                    zoneBotVal = t.Cache[i + 2].H;
                    zoneBrush = _dxFvgAlta;
                    midlineBrush = _dxMidAlta;
                }
                else
                {
                    zoneTopVal = t.Cache[i + 2].L;
                    zoneBotVal = t.Cache[i].H;
                    zoneBrush = _dxFvgBaixa;
                    midlineBrush = _dxMidBaixa;
                }

                float yTop = chartScale.GetYByValue(zoneTopVal);
                float yBot = chartScale.GetYByValue(zoneBotVal);

                float top = Math.Min(yTop, yBot);
                float bot = Math.Max(yTop, yBot);

                // The zone is at least one pixel wide and tall, so a very small gap stays visible.
                RectangleF rect = new RectangleF(x1, top, Math.Max(1f, x2 - x1), Math.Max(1f, bot - top));

                if (zoneBrush != null)
                    RenderTarget.FillRectangle(rect, zoneBrush);

                if (MostrarMidlineFVG && midlineBrush != null && EspessuraMidlineFVG > 0.0)
                {
                    double midVal = (zoneTopVal + zoneBotVal) * 0.5;
                    float y = chartScale.GetYByValue(midVal);

                    RenderTarget.DrawLine(
                        new Vector2(x1, y),
                        new Vector2(x2, y),
                        midlineBrush,
                        (float)EspessuraMidlineFVG);
                }
            }
        }

        /// <summary>
        /// Centres a label above the frame. The label is as wide as the frame or as a width
        /// estimated from the text length, whichever is larger. For example, at font size 16 a
        /// 13-character text is estimated at 16 × 7.15 ≈ 114 px.
        /// </summary>
        private void DrawTopLabel(float frameL, float frameR, float frameT, string text)
        {
            if (RenderTarget == null || _dxLabel == null || string.IsNullOrEmpty(text))
                return;

            TextFormat fmt = null;

            try
            {
                float fontSize = Math.Max(8f, TamanhoFonteLabel);
                float textW = Math.Max(frameR - frameL, fontSize * Math.Max(6f, text.Length * 0.55f));
                float textH = fontSize + 10f;

                float centerX = (frameL + frameR) * 0.5f;
                float left = centerX - textW * 0.5f;
                // The label's bottom edge sits 4 px above the top of the frame.
                float top  = frameT - textH - 4f;

                if (_dxFundoLabel != null)
                {
                    RenderTarget.FillRectangle(
                        new RectangleF(left - 4f, top - 2f, textW + 8f, textH + 4f),
                        _dxFundoLabel);
                }

                // A text format is created for each call and released in the finally block, even
                // when drawing fails.
                fmt = new TextFormat(Globals.DirectWriteFactory, "Segoe UI", FontWeight.Bold, FontStyle.Normal, fontSize);
                fmt.TextAlignment = TextAlignment.Center;
                fmt.ParagraphAlignment = ParagraphAlignment.Center;

                RenderTarget.DrawText(
                    text,
                    fmt,
                    new RectangleF(left, top, textW, textH),
                    _dxLabel,
                    DrawTextOptions.NoSnap,
                    MeasuringMode.Natural);
            }
            catch
            {
                // Falha de fonte/DirectWrite não deve derrubar o indicador.
            }
            finally
            {
                if (fmt != null) fmt.Dispose();
            }
        }

        /// <summary>
        /// Builds the short timeframe text: Minute 240 gives "4H", Minute 90 gives "90m", and Day 1
        /// gives "1D". Types not listed print the enum name and the period.
        /// </summary>
        private string FormatTimeframe(TfRuntime t)
        {
            switch (t.Base)
            {
                case BarsPeriodType.Second: return t.Period + "s";
                case BarsPeriodType.Minute: return t.Period >= 60 && t.Period % 60 == 0 ? (t.Period / 60) + "H" : t.Period + "m";
                case BarsPeriodType.Day:    return t.Period + "D";
                case BarsPeriodType.Week:   return t.Period + "S";
                case BarsPeriodType.Month:  return t.Period + "M";
                case BarsPeriodType.Tick:   return t.Period + "T";
                case BarsPeriodType.Volume: return t.Period + "V";
                default:                    return t.Base + " " + t.Period;
            }
        }

        /// <summary>
        /// Counts down from the local clock to a time taken from the newest cached bar in slot 0.
        /// It returns an empty string when that slot is missing or invalid.
        /// </summary>
        private string GetCountdownText(TfRuntime t)
        {
            if (t == null || t.CacheCount < 1 || !t.Cache[0].Valid)
                return "";

            // Tick and volume bars do not end at a set time, so they get a fixed text instead of a
            // count.
            if (t.Base == BarsPeriodType.Tick || t.Base == BarsPeriodType.Volume)
                return "tempo n/d";

            DateTime barTime = t.Cache[0].Time;
            try
            {
                DateTime close;

                switch (t.Base)
                {
                    case BarsPeriodType.Second:
                    case BarsPeriodType.Minute:
                        // Contagem até o horário do candle mais recente do timeframe.
                        close = barTime;
                        break;
                    case BarsPeriodType.Day:
                    case BarsPeriodType.Week:
                    case BarsPeriodType.Month:
                        // These bars are stamped with their trading day's date, so the count runs
                        // to the end of that trading day.
                        close = _sessions.GetTradingDayEndLocal(barTime);
                        break;
                    default:
                        return "";
                }

                // Uses the local clock. A time already past is held at zero, which shows as
                // "00:00".
                TimeSpan remaining = close - DateTime.Now;
                if (remaining.TotalSeconds < 0) remaining = TimeSpan.Zero;

                // Examples: 1 day 2 hours gives "1d 02:00:00", 3725 s gives "01:02:05", and 125 s
                // gives "02:05".
                if (remaining.TotalDays >= 1)
                    return ((int)remaining.TotalDays) + "d " + remaining.Hours.ToString("00") + ":" + remaining.Minutes.ToString("00") + ":" + remaining.Seconds.ToString("00");

                if (remaining.TotalHours >= 1)
                    return ((int)remaining.TotalHours).ToString("00") + ":" + remaining.Minutes.ToString("00") + ":" + remaining.Seconds.ToString("00");

                return remaining.Minutes.ToString("00") + ":" + remaining.Seconds.ToString("00");
            }
            catch
            {
                // Any failure, such as an error from the session iterator, gives an empty string,
                // and the label then shows only the timeframe.
                return "";
            }
        }

        #region Properties

        /// <summary>
        /// Each timeframe group holds an on/off switch, a unit, a period and a candle count. These
        /// are read only once, in Configure, so changing them needs the indicator to reload.
        /// </summary>
        [Display(Name="Ativar Timeframe 1", Order=1, GroupName="1. Timeframe 1")]
        public bool AtivarTimeframe1 { get; set; }

        [Display(Name="Unidade", Order=2, GroupName="1. Timeframe 1")]
        public BarsPeriodType Timeframe1Base { get; set; }

        [Range(1, int.MaxValue)]
        [Display(Name="Período", Order=3, GroupName="1. Timeframe 1")]
        public int Timeframe1Periodo { get; set; }

        /// <summary>
        /// The 1..30 range matches the limit of 30 applied again in CreateRuntime and
        /// EnsureCacheSize.
        /// </summary>
        [Range(1, 30)]
        [Display(Name="Quantidade de candles", Order=4, GroupName="1. Timeframe 1")]
        public int Timeframe1Candles { get; set; }

        [Display(Name="Ativar Timeframe 2", Order=1, GroupName="2. Timeframe 2")]
        public bool AtivarTimeframe2 { get; set; }

        [Display(Name="Unidade", Order=2, GroupName="2. Timeframe 2")]
        public BarsPeriodType Timeframe2Base { get; set; }

        [Range(1, int.MaxValue)]
        [Display(Name="Período", Order=3, GroupName="2. Timeframe 2")]
        public int Timeframe2Periodo { get; set; }

        [Range(1, 30)]
        [Display(Name="Quantidade de candles", Order=4, GroupName="2. Timeframe 2")]
        public int Timeframe2Candles { get; set; }

        [Display(Name="Ativar Timeframe 3", Order=1, GroupName="3. Timeframe 3")]
        public bool AtivarTimeframe3 { get; set; }

        [Display(Name="Unidade", Order=2, GroupName="3. Timeframe 3")]
        public BarsPeriodType Timeframe3Base { get; set; }

        [Range(1, int.MaxValue)]
        [Display(Name="Período", Order=3, GroupName="3. Timeframe 3")]
        public int Timeframe3Periodo { get; set; }

        [Range(1, 30)]
        [Display(Name="Quantidade de candles", Order=4, GroupName="3. Timeframe 3")]
        public int Timeframe3Candles { get; set; }

        [Display(Name="Ativar Timeframe 4", Order=1, GroupName="4. Timeframe 4")]
        public bool AtivarTimeframe4 { get; set; }

        [Display(Name="Unidade", Order=2, GroupName="4. Timeframe 4")]
        public BarsPeriodType Timeframe4Base { get; set; }

        [Range(1, int.MaxValue)]
        [Display(Name="Período", Order=3, GroupName="4. Timeframe 4")]
        public int Timeframe4Periodo { get; set; }

        [Range(1, 30)]
        [Display(Name="Quantidade de candles", Order=4, GroupName="4. Timeframe 4")]
        public int Timeframe4Candles { get; set; }

        /// <summary>
        /// Counted in chart bars from the last visible bar; a large value can push the blocks past
        /// the right edge of the chart.
        /// </summary>
        [Range(0, int.MaxValue)]
        [Display(Name="Distância lateral do preço (barras)", Description="Sem limite artificial de espaçamento. Valores muito altos podem colocar os HTFs fora da área visível.", Order=1, GroupName="5. Layout")]
        public int DistanciaDoPreco { get; set; }

        [Range(0, int.MaxValue)]
        [Display(Name="Espaço entre timeframes (barras)", Order=2, GroupName="5. Layout")]
        public int EspacoEntreTimeframes { get; set; }

        [Range(0, 100)]
        [Display(Name="Espaço entre candles (barras)", Order=3, GroupName="5. Layout")]
        public int EspacoEntreCandles { get; set; }

        /// <summary>
        /// The body width in bars is multiplied by the pixel width of one bar and never drops below
        /// 1 px.
        /// </summary>
        [Range(0.2, 30.0)]
        [Display(Name="Largura do corpo (barras)", Order=4, GroupName="5. Layout")]
        public double LarguraCorpo { get; set; }

        [Range(0.1, 20.0)]
        [Display(Name="Espessura do pavio", Order=5, GroupName="5. Layout")]
        public double EspessuraPavio { get; set; }

        /// <summary>
        /// A value of 0 turns the candle borders off.
        /// </summary>
        [Range(0, 20)]
        [Display(Name="Espessura da borda", Order=6, GroupName="5. Layout")]
        public double EspessuraBorda { get; set; }

        /// <summary>
        /// The padding is in pixels and is added on each side of the frame.
        /// </summary>
        [Range(0, 100)]
        [Display(Name="Padding da moldura (px)", Order=7, GroupName="5. Layout")]
        public int PaddingMoldura { get; set; }

        [Display(Name="Mostrar pavios", Order=1, GroupName="6. Recursos")]
        public bool MostrarPavios { get; set; }

        [Display(Name="Mostrar moldura", Order=2, GroupName="6. Recursos")]
        public bool MostrarMoldura { get; set; }

        [Display(Name="Mostrar label do timeframe", Order=3, GroupName="6. Recursos")]
        public bool MostrarLabelTimeframe { get; set; }

        [Display(Name="Mostrar contagem regressiva", Order=4, GroupName="6. Recursos")]
        public bool MostrarContagemRegressiva { get; set; }

        [Display(Name="Mostrar FVG", Order=5, GroupName="6. Recursos")]
        public bool MostrarFVG { get; set; }

        [Display(Name="Mostrar midline do FVG", Order=6, GroupName="6. Recursos")]
        public bool MostrarMidlineFVG { get; set; }

        /// <summary>
        /// Read only when the brushes are rebuilt in OnRenderTargetChanged.
        /// </summary>
        [Range(0, 100)]
        [Display(Name="Opacidade do corpo (%)", Order=1, GroupName="7. Aparência")]
        public int OpacidadeCorpo { get; set; }

        [Range(0, 100)]
        [Display(Name="Opacidade do FVG (%)", Order=2, GroupName="7. Aparência")]
        public int OpacidadeFVG { get; set; }

        [Range(0, 100)]
        [Display(Name="Opacidade da moldura (%)", Order=3, GroupName="7. Aparência")]
        public int OpacidadeMoldura { get; set; }

        /// <summary>
        /// A value of 0 hides the frame even when MostrarMoldura is on.
        /// </summary>
        [Range(0, 20)]
        [Display(Name="Espessura da moldura", Order=4, GroupName="7. Aparência")]
        public double EspessuraMoldura { get; set; }

        [Range(0, 20)]
        [Display(Name="Espessura da midline FVG", Order=5, GroupName="7. Aparência")]
        public double EspessuraMidlineFVG { get; set; }

        /// <summary>
        /// DrawTopLabel also keeps the font at 8 or larger.
        /// </summary>
        [Range(8, 72)]
        [Display(Name="Tamanho da fonte do label", Order=6, GroupName="7. Aparência")]
        public int TamanhoFonteLabel { get; set; }

        [Range(0, 100)]
        [Display(Name="Opacidade do fundo da label (%)", Order=7, GroupName="7. Aparência")]
        public int OpacidadeFundoLabel { get; set; }

        /// <summary>
        /// The WPF brush is left out of XML; the string property after it is what gets saved and
        /// loaded, using the platform's Serialize helpers.
        /// </summary>
        [XmlIgnore]
        [Display(Name="Candle de alta", Order=1, GroupName="8. Cores")]
        public System.Windows.Media.Brush CorCandleAlta { get; set; }

        /// <summary>
        /// Hidden from the property grid; it only carries the brush as text for saving and loading.
        /// </summary>
        [Browsable(false)]
        public string CorCandleAltaSerializable
        {
            get { return Serialize.BrushToString(CorCandleAlta); }
            set { CorCandleAlta = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name="Candle de baixa", Order=2, GroupName="8. Cores")]
        public System.Windows.Media.Brush CorCandleBaixa { get; set; }

        [Browsable(false)]
        public string CorCandleBaixaSerializable
        {
            get { return Serialize.BrushToString(CorCandleBaixa); }
            set { CorCandleBaixa = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name="Borda de alta", Order=3, GroupName="8. Cores")]
        public System.Windows.Media.Brush CorBordaAlta { get; set; }

        [Browsable(false)]
        public string CorBordaAltaSerializable
        {
            get { return Serialize.BrushToString(CorBordaAlta); }
            set { CorBordaAlta = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name="Borda de baixa", Order=4, GroupName="8. Cores")]
        public System.Windows.Media.Brush CorBordaBaixa { get; set; }

        [Browsable(false)]
        public string CorBordaBaixaSerializable
        {
            get { return Serialize.BrushToString(CorBordaBaixa); }
            set { CorBordaBaixa = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name="Pavio", Order=5, GroupName="8. Cores")]
        public System.Windows.Media.Brush CorPavio { get; set; }

        [Browsable(false)]
        public string CorPavioSerializable
        {
            get { return Serialize.BrushToString(CorPavio); }
            set { CorPavio = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name="Label", Order=6, GroupName="8. Cores")]
        public System.Windows.Media.Brush CorLabel { get; set; }

        [Browsable(false)]
        public string CorLabelSerializable
        {
            get { return Serialize.BrushToString(CorLabel); }
            set { CorLabel = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name="Fundo da label", Order=7, GroupName="8. Cores")]
        public System.Windows.Media.Brush CorFundoLabel { get; set; }

        [Browsable(false)]
        public string CorFundoLabelSerializable
        {
            get { return Serialize.BrushToString(CorFundoLabel); }
            set { CorFundoLabel = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name="Moldura", Order=8, GroupName="8. Cores")]
        public System.Windows.Media.Brush CorMoldura { get; set; }

        [Browsable(false)]
        public string CorMolduraSerializable
        {
            get { return Serialize.BrushToString(CorMoldura); }
            set { CorMoldura = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name="FVG de alta", Order=9, GroupName="8. Cores")]
        public System.Windows.Media.Brush CorFVGAlta { get; set; }

        [Browsable(false)]
        public string CorFVGAltaSerializable
        {
            get { return Serialize.BrushToString(CorFVGAlta); }
            set { CorFVGAlta = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name="FVG de baixa", Order=10, GroupName="8. Cores")]
        public System.Windows.Media.Brush CorFVGBaixa { get; set; }

        [Browsable(false)]
        public string CorFVGBaixaSerializable
        {
            get { return Serialize.BrushToString(CorFVGBaixa); }
            set { CorFVGBaixa = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name="Midline FVG alta", Order=11, GroupName="8. Cores")]
        public System.Windows.Media.Brush CorMidlineFVGAlta { get; set; }

        [Browsable(false)]
        public string CorMidlineFVGAltaSerializable
        {
            get { return Serialize.BrushToString(CorMidlineFVGAlta); }
            set { CorMidlineFVGAlta = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name="Midline FVG baixa", Order=12, GroupName="8. Cores")]
        public System.Windows.Media.Brush CorMidlineFVGBaixa { get; set; }

        [Browsable(false)]
        public string CorMidlineFVGBaixaSerializable
        {
            get { return Serialize.BrushToString(CorMidlineFVGBaixa); }
            set { CorMidlineFVGBaixa = Serialize.StringToBrush(value); }
        }

        #endregion

        /// <summary>
        /// Settings and cached bars of one timeframe slot. Bip stays -1 until Configure gives it a
        /// series index, and Cache starts empty until EnsureCacheSize sizes it. The instance also
        /// serves as the lock shared by the data and render threads.
        /// </summary>
        private sealed class TfRuntime
        {
            public bool Enabled;
            public BarsPeriodType Base;
            public int Period;
            public int Count;
            /// <summary>
            /// The number of leading Cache slots written by the last refresh; slots beyond it may
            /// hold values from earlier refreshes.
            /// </summary>
            public int CacheCount;
            public int Bip = -1;
            public HtfBar[] Cache = new HtfBar[0];
        }

        /// <summary>
        /// A value type, so cache slots are edited in place through the array without copies. Valid
        /// is false until a refresh writes finite prices into the slot.
        /// </summary>
        private struct HtfBar
        {
            public double O;
            public double H;
            public double L;
            public double C;
            public DateTime Time;
            public bool Valid;
        }
    }
}
