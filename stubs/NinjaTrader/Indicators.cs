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
    /// Average true range: the first bar's high - low, then the running average of true range over
    /// min(bars so far, period).
    /// </summary>
    public class ATR : ISeries<double>
    {
        private readonly Bars input;
        private readonly int period;
        private readonly List<double> values = new List<double>();

        public ATR(Bars input, int period)
        {
            this.input = input;
            this.period = period;
        }

        public int CurrentBar
        {
            get { return input.CurrentBar; }
        }

        public double this[int barsAgo]
        {
            get
            {
                while (values.Count <= input.CurrentBar)
                {
                    int i = values.Count;
                    double high = input.GetHigh(i), low = input.GetLow(i);
                    if (i == 0)
                    {
                        values.Add(high - low);
                        continue;
                    }
                    double prevClose = input.GetClose(i - 1);
                    double trueRange = Math.Max(high, prevClose) - Math.Min(low, prevClose);
                    int n = Math.Min(i + 1, period);
                    values.Add((values[i - 1] * (n - 1) + trueRange) / n);
                }
                return values[input.CurrentBar - barsAgo];
            }
        }
    }

    /// <summary>
    /// Exponential moving average seeded with the first input, then k = 2 / (period + 1).
    /// </summary>
    public class EMA : ISeries<double>
    {
        private readonly ISeries<double> input;
        private readonly double k;
        private readonly List<double> values = new List<double>();

        public EMA(ISeries<double> input, int period)
        {
            this.input = input;
            k = 2d / (period + 1);
        }

        public int CurrentBar
        {
            get { return input.CurrentBar; }
        }

        public double this[int barsAgo]
        {
            get
            {
                while (values.Count <= input.CurrentBar)
                {
                    int i = values.Count;
                    double x = input[input.CurrentBar - i];
                    values.Add(i == 0 ? x : values[i - 1] + k * (x - values[i - 1]));
                }
                return values[input.CurrentBar - barsAgo];
            }
        }
    }
}
