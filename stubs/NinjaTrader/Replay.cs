// Stand-in for the NinjaTrader 8 platform: the host's part of a run. It walks a script through its
// states and calls OnBarUpdate on every bar of every series it asked for, all built from one series
// of 1-minute bars: history first, then the bars from a given time on as live ones.
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript
{
    public static class Replay
    {
        /// <summary>
        /// The user's settings are applied after SetDefaults, as the platform applies its
        /// property grid. Bars whose time is at or after liveFrom arrive in State.Realtime;
        /// DateTime.MaxValue keeps the whole run historical.
        /// </summary>
        public static void Run<T>(T script, Instrument instrument, int primaryMinutes, Bars minuteBars, DateTime liveFrom, Action<T> settings) where T : NinjaScriptBase
        {
            Change(script, State.SetDefaults);
            settings(script);
            script.Instrument = instrument;
            script.SetBars(new[] { Build(minuteBars, new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = primaryMinutes }) });
            Change(script, State.Configure);
            script.SetBars(new[] { script.BarsArray[0] }.Concat(script.Requested.Select(p => Build(minuteBars, p))).ToArray());
            Change(script, State.DataLoaded);
            Change(script, State.Historical);
            // Every bar of every series in time order; at equal times the primary goes first and
            // the others follow in the order they were added (OrderBy keeps that order).
            var steps = script.BarsArray.SelectMany((bars, series) => Enumerable.Range(0, bars.Count)
                    .Select(index => new KeyValuePair<int, int>(series, index)))
                .OrderBy(s => script.BarsArray[s.Key].GetTime(s.Value)).ThenBy(s => s.Key);
            foreach (KeyValuePair<int, int> step in steps)
            {
                if (script.State == State.Historical && script.BarsArray[step.Key].GetTime(step.Value) >= liveFrom)
                    Change(script, State.Realtime);
                script.BarsArray[step.Key].CurrentBar = step.Value;
                script.CurrentBars[step.Key] = step.Value;
                script.BarsInProgress = step.Key;
                script.OnBarUpdate();
            }
            Change(script, State.Terminated);
        }

        private static void Change(NinjaScriptBase script, State state)
        {
            script.State = state;
            script.OnStateChange();
        }

        /// <summary>
        /// Folds 1-minute bars (stamped with their close) into the period: Minute N bars close on
        /// whole multiples of N minutes from midnight, Day bars go by calendar date and Week bars
        /// by weeks starting Monday. Each bar takes the close time of its last minute; Minute 1 is
        /// the input itself.
        /// </summary>
        internal static Bars Build(Bars minutes, BarsPeriod period)
        {
            if (period.BarsPeriodType == BarsPeriodType.Minute && period.Value == 1)
                return minutes;
            Func<DateTime, DateTime> key = t =>
            {
                // A minute's calendar date is that of its open, so 23:59-00:00 belongs to the day
                // it started in.
                DateTime day = t.AddMinutes(-1).Date;
                switch (period.BarsPeriodType)
                {
                    case BarsPeriodType.Minute: return t.Date.AddMinutes(Math.Ceiling(t.TimeOfDay.TotalMinutes / period.Value) * period.Value);
                    case BarsPeriodType.Day: return day;
                    case BarsPeriodType.Week: return day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
                    default: return new DateTime(day.Year, day.Month, 1);
                }
            };
            Bars bars = new Bars(period);
            for (int i = 0; i < minutes.Count; )
            {
                DateTime k = key(minutes.GetTime(i));
                double open = minutes.GetOpen(i), high = minutes.GetHigh(i), low = minutes.GetLow(i);
                long volume = 0;
                int last = i;
                for (; i < minutes.Count && key(minutes.GetTime(i)) == k; i++)
                {
                    high = Math.Max(high, minutes.GetHigh(i));
                    low = Math.Min(low, minutes.GetLow(i));
                    volume += minutes.GetVolume(i);
                    last = i;
                }
                bars.Add(minutes.GetTime(last), open, high, low, minutes.GetClose(last), volume);
            }
            return bars;
        }
    }
}
