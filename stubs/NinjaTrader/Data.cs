// Stand-in for the NinjaTrader 8 platform (NinjaTrader.Data): bar periods and the bars of one series.
using System;
using System.Collections.Generic;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Data
{
    public enum BarsPeriodType { Minute, Day, Week, Month }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
    }

    /// <summary>
    /// The bars of one BarsPeriod, each stamped with its close time. As a series it gives the
    /// close of the current bar less barsAgo.
    /// </summary>
    public class Bars : ISeries<double>
    {
        private readonly List<DateTime> times = new List<DateTime>();
        private readonly List<double> opens = new List<double>();
        private readonly List<double> highs = new List<double>();
        private readonly List<double> lows = new List<double>();
        private readonly List<double> closes = new List<double>();
        private readonly List<long> volumes = new List<long>();

        public Bars(BarsPeriod barsPeriod)
        {
            BarsPeriod = barsPeriod;
            CurrentBar = -1;
        }

        public BarsPeriod BarsPeriod { get; private set; }

        /// <summary>
        /// The bar being processed; -1 before the first.
        /// </summary>
        public int CurrentBar { get; internal set; }

        public int Count
        {
            get { return times.Count; }
        }

        public bool IsTickReplay
        {
            get { return false; }
        }

        public double this[int barsAgo]
        {
            get { return closes[CurrentBar - barsAgo]; }
        }

        public void Add(DateTime time, double open, double high, double low, double close, long volume)
        {
            times.Add(time);
            opens.Add(open);
            highs.Add(high);
            lows.Add(low);
            closes.Add(close);
            volumes.Add(volume);
        }

        public DateTime GetTime(int index) { return times[index]; }
        public double GetOpen(int index) { return opens[index]; }
        public double GetHigh(int index) { return highs[index]; }
        public double GetLow(int index) { return lows[index]; }
        public double GetClose(int index) { return closes[index]; }
        public long GetVolume(int index) { return volumes[index]; }

        /// <summary>
        /// The first bar whose close is at or after the time, or the last bar when none is.
        /// </summary>
        public int GetBar(DateTime time)
        {
            for (int i = 0; i < times.Count; i++)
                if (times[i] >= time)
                    return i;
            return times.Count - 1;
        }
    }
}
