// Stand-in for the NinjaTrader 8 platform (NinjaTrader.NinjaScript): the script base the indicator
// derives from, its series and enums. Replay.cs plays the host that drives it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NinjaScriptPropertyAttribute : Attribute
    {
    }

    public enum State { SetDefaults, Configure, DataLoaded, Historical, Realtime, Terminated }
    public enum Calculate { OnBarClose }
    public enum MaximumBarsLookBack { Infinite }
    public enum Priority { High }

    public interface ISeries<T>
    {
        T this[int barsAgo] { get; }

        /// <summary>
        /// The index that barsAgo 0 reads.
        /// </summary>
        int CurrentBar { get; }
    }

    /// <summary>
    /// One value per primary bar, read and written at the primary's current bar less barsAgo; a
    /// bar never written reads as default(T).
    /// </summary>
    public class Series<T> : ISeries<T>
    {
        private readonly NinjaScriptBase owner;
        private readonly List<T> values = new List<T>();

        public Series(NinjaScriptBase owner)
        {
            this.owner = owner;
        }

        public int CurrentBar
        {
            get { return owner.CurrentBars[0]; }
        }

        public T this[int barsAgo]
        {
            get
            {
                int index = CurrentBar - barsAgo;
                return index < values.Count ? values[index] : default(T);
            }
            set
            {
                int index = CurrentBar - barsAgo;
                while (values.Count <= index)
                    values.Add(default(T));
                values[index] = value;
            }
        }
    }

    /// <summary>
    /// A field of one series' bars, read at that series' current bar less barsAgo.
    /// </summary>
    internal class BarsValues<T> : ISeries<T>
    {
        private readonly Func<Bars> bars;
        private readonly Func<Bars, int, T> read;

        public BarsValues(Func<Bars> bars, Func<Bars, int, T> read)
        {
            this.bars = bars;
            this.read = read;
        }

        public int CurrentBar
        {
            get { return bars().CurrentBar; }
        }

        public T this[int barsAgo]
        {
            get
            {
                Bars b = bars();
                return read(b, b.CurrentBar - barsAgo);
            }
        }
    }

    public abstract class NinjaScriptBase
    {
        internal readonly List<BarsPeriod> Requested = new List<BarsPeriod>();
        internal readonly Dictionary<string, DrawingTool> DrawObjects = new Dictionary<string, DrawingTool>();

        protected NinjaScriptBase()
        {
            Open = new BarsValues<double>(() => BarsArray[BarsInProgress], (b, i) => b.GetOpen(i));
            High = new BarsValues<double>(() => BarsArray[BarsInProgress], (b, i) => b.GetHigh(i));
            Low = new BarsValues<double>(() => BarsArray[BarsInProgress], (b, i) => b.GetLow(i));
            Close = new BarsValues<double>(() => BarsArray[BarsInProgress], (b, i) => b.GetClose(i));
            Volume = new BarsValues<double>(() => BarsArray[BarsInProgress], (b, i) => b.GetVolume(i));
            Time = new BarsValues<DateTime>(() => BarsArray[BarsInProgress], (b, i) => b.GetTime(i));
        }

        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// This is only the Name, whereas NinjaTrader's default display name also lists the
        /// parameters.
        /// </summary>
        public virtual string DisplayName
        {
            get { return Name; }
        }

        public State State { get; internal set; }
        public Calculate Calculate { get; set; }
        public MaximumBarsLookBack MaximumBarsLookBack { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }
        public bool IsOverlay { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool PaintPriceMarkers { get; set; }

        public Instrument Instrument { get; internal set; }

        public double TickSize
        {
            get { return Instrument.MasterInstrument.TickSize; }
        }

        public Bars[] BarsArray { get; private set; }
        public int[] CurrentBars { get; private set; }
        public int BarsInProgress { get; internal set; }

        public int CurrentBar
        {
            get { return CurrentBars[BarsInProgress]; }
        }

        public Bars Bars
        {
            get { return BarsArray[0]; }
        }

        public BarsPeriod BarsPeriod
        {
            get { return Bars.BarsPeriod; }
        }

        public ISeries<double> Open { get; private set; }
        public ISeries<double> High { get; private set; }
        public ISeries<double> Low { get; private set; }
        public ISeries<double> Close { get; private set; }
        public ISeries<double> Volume { get; private set; }
        public ISeries<DateTime> Time { get; private set; }
        public ISeries<double>[] Highs { get; private set; }
        public ISeries<double>[] Lows { get; private set; }
        public ISeries<double>[] Closes { get; private set; }

        // Chart members: a replay has no chart, so they stay unset and there is no overlay collection.
        public bool IsInHitTest { get; set; }
        public SharpDX.Direct2D1.RenderTarget RenderTarget { get; set; }
        public ChartPanel ChartPanel { get; set; }
        public ChartBars ChartBars { get; set; }
        public Collection<FrameworkElement> UserControlCollection { get { return null; } }

        protected internal virtual void OnStateChange()
        {
        }

        protected internal virtual void OnBarUpdate()
        {
        }

        protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
        }

        /// <summary>
        /// Sets the series the script reads, each before its first bar.
        /// </summary>
        internal void SetBars(Bars[] bars)
        {
            BarsArray = bars;
            CurrentBars = new int[bars.Length];
            Highs = new ISeries<double>[bars.Length];
            Lows = new ISeries<double>[bars.Length];
            Closes = new ISeries<double>[bars.Length];
            for (int i = 0; i < bars.Length; i++)
            {
                Bars b = bars[i];
                b.CurrentBar = -1;
                CurrentBars[i] = -1;
                Highs[i] = new BarsValues<double>(() => b, (s, k) => s.GetHigh(k));
                Lows[i] = new BarsValues<double>(() => b, (s, k) => s.GetLow(k));
                Closes[i] = new BarsValues<double>(() => b, (s, k) => s.GetClose(k));
            }
        }

        /// <summary>
        /// This writes to the console, whereas NinjaTrader writes to its Output window.
        /// </summary>
        public void Print(string text)
        {
            Console.WriteLine(text);
        }

        public void AddDataSeries(BarsPeriodType barsPeriodType, int value)
        {
            Requested.Add(new BarsPeriod { BarsPeriodType = barsPeriodType, Value = value });
        }

        /// <summary>
        /// Prints the message; there is no sound here.
        /// </summary>
        public void Alert(string id, Priority priority, string message, string soundLocation, int rearmSeconds, Brush backBrush, Brush foreBrush)
        {
            Console.WriteLine("Alert " + id + ": " + message);
        }

        /// <summary>
        /// This always gives the primary close, even in State.Realtime, whereas NinjaTrader
        /// substitutes the close only on historical bars and otherwise gives the live ask.
        /// </summary>
        public double GetCurrentAsk()
        {
            return Bars.GetClose(CurrentBars[0]);
        }

        /// <summary>
        /// This is also the primary close, whereas NinjaTrader gives the live bid in real time.
        /// </summary>
        public double GetCurrentBid()
        {
            return Bars.GetClose(CurrentBars[0]);
        }

        public void RemoveDrawObject(string tag)
        {
            DrawObjects.Remove(tag);
        }

        /// <summary>
        /// Without a chart there is nothing to repaint.
        /// </summary>
        public void ForceRefresh()
        {
        }

        public void TriggerCustomEvent(Action<object> action, object state)
        {
            action(state);
        }
    }
}
