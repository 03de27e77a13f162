// Stand-in for the NinjaTrader 8 platform (NinjaTrader.NinjaScript.Indicators): the indicator base and
// the two built-in indicators the script asks for, computed for real.
using System;
using System.Collections.Generic;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class Indicator : NinjaScriptBase
    {
        public ATR ATR(int period)
        {
            return new ATR(BarsArray[0], period);
        }

        public EMA EMA(ISeries<double> input, int period)
        {
            return new EMA(input, period);
        }
    }

    /// <summary>
    /// Values computed once per bar of the input, up to its current bar; [barsAgo] follows the
    /// input's current bar.
    /// </summary>
    public abstract class ComputedSeries : ISeries<double>
    {
        private readonly ISeries<double> input;
        protected readonly List<double> Values = new List<double>();

        protected ComputedSeries(ISeries<double> input)
        {
            this.input = input;
        }

        public int CurrentBar
        {
            get { return input.CurrentBar; }
        }

        public double this[int barsAgo]
        {
            get
            {
                while (Values.Count <= input.CurrentBar)
                    Values.Add(Compute(Values.Count, input));
                return Values[input.CurrentBar - barsAgo];
            }
        }

        protected abstract double Compute(int index, ISeries<double> input);
    }

    /// <summary>
    /// Average true range: the first bar's high - low, then the running average of true range over
    /// min(bars so far, period).
    /// </summary>
    public class ATR : ComputedSeries
    {
        private readonly Bars bars;
        private readonly int period;

        public ATR(Bars input, int period) : base(input)
        {
            bars = input;
            this.period = period;
        }

        protected override double Compute(int i, ISeries<double> input)
        {
            double high = bars.GetHigh(i), low = bars.GetLow(i);
            if (i == 0)
                return high - low;
            double prevClose = bars.GetClose(i - 1);
            double trueRange = Math.Max(high, prevClose) - Math.Min(low, prevClose);
            int n = Math.Min(i + 1, period);
            return (Values[i - 1] * (n - 1) + trueRange) / n;
        }
    }

    /// <summary>
    /// Exponential moving average seeded with the first input, then k = 2 / (period + 1).
    /// </summary>
    public class EMA : ComputedSeries
    {
        private readonly double k;

        public EMA(ISeries<double> input, int period) : base(input)
        {
            k = 2d / (period + 1);
        }

        protected override double Compute(int i, ISeries<double> input)
        {
            double x = input[input.CurrentBar - i];
            return i == 0 ? x : Values[i - 1] + k * (x - Values[i - 1]);
        }
    }
}
