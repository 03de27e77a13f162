/*
 * Resolves signal outcomes bar by bar and supplies the pivot, session and time-zone helpers they
 * rely on. StepSig advances one signal per primary bar: it fills a pending time or flat exit at
 * the open, tracks excursions in R, and checks stop and target touches against a stop that becomes
 * the entry once ArmBe has set Stage 1. When one bar touches both levels, SameBarFirst decides
 * from a setting or by replaying one-minute bars that M1First gathers and M1Chronology validates.
 * InSession filters bars by starting hour in a chosen zone, converting platform times through
 * ToZone.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.Data;
#endregion
using System.Linq;

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>GALDALIN 25u20 SLM — price-only OB/FVG + CHoCH + BOS (1:11) Asia/London Refined.</summary>
    public partial class PFXSLM : Indicator
    {
        /// <summary>
        /// Falls back to 0.01 when TickSize is not positive, so the breakeven test in StepSig keeps
        /// a nonzero tolerance.
        /// </summary>
        private double Tick { get { return TickSize > 0 ? TickSize : 0.01; } }

        /// <summary>
        /// Strict pivot: High[n] must exceed every other High in the 2n+1 bars ending now, and ties
        /// reject; e.g. n=2 compares High[2] with High[0], [1], [3] and [4].
        /// </summary>
        private bool PivotHighAt(int n)
        {
            if (CurrentBar < 2 * n) return false;
            double v = High[n];
            for (int j = 0; j <= 2 * n; j++)
                if (j != n && High[j] >= v) return false;
            return true;
        }
        /// <summary>
        /// Same test on Lows: any equal or lower Low in the window disqualifies bar n.
        /// </summary>
        private bool PivotLowAt(int n)
        {
            if (CurrentBar < 2 * n) return false;
            double v = Low[n];
            for (int j = 0; j <= 2 * n; j++)
                if (j != n && Low[j] <= v) return false;
            return true;
        }
        /// <summary>
        /// Gives NaN when no completed entry exists for key s, so any comparison against it is
        /// false.
        /// </summary>
        private double SeriesPrevHigh(int s) { return completed.ContainsKey(s) ? completed[s].High : double.NaN; }
        private double SeriesPrevLow(int s) { return completed.ContainsKey(s) ? completed[s].Low : double.NaN; }
        /// <summary>
        /// Gives a neutral 0 when no completed entry exists for s, otherwise the stored Bias.
        /// </summary>
        private int Bias(int s, EMA e, int period)
        {
            if (!completed.ContainsKey(s)) return 0;
            return completed[s].Bias;
        }

        /// <summary>
        /// Clears Kind so ConvertTime reads t as wall-clock time in the platform zone, then
        /// converts it to tz; times in a skipped or repeated hour throw instead of being guessed.
        /// </summary>
        private static DateTime ToZone(DateTime t, TimeZoneInfo tz)
        {
            TimeZoneInfo src = NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo;
            t = DateTime.SpecifyKind(t, DateTimeKind.Unspecified);
            // Chart/session history in a timezone with repeated or skipped hours cannot be
            // converted losslessly. Choose a non-DST source clock rather than invent a time.
            if (src.IsInvalidTime(t) || src.IsAmbiguousTime(t))
                throw new InvalidOperationException("GALDALIN ambiguous/invalid source timestamp; use UTC platform timezone for DST-overlap history: " + t.ToString("o"));
            return TimeZoneInfo.ConvertTime(t, src, tz);
        }

        private bool InSession()
        {
            if (!UseSession || SessionStart == SessionEnd) return true;
            // Steps back one BarsPeriod.Value in minutes from the bar's stamp, so the hour tested
            // is the one the bar started in.
            DateTime bt = Time[0].AddMinutes(-BarsPeriod.Value);
            int hr;
            try
            {
                switch (SessionTz)
                {
                    case GaldalinSlmSessTz.Utc: hr = ToZone(bt, TimeZoneInfo.Utc).Hour; break;
                    case GaldalinSlmSessTz.London: hr = ToZone(bt, ukTz).Hour; break;
                    case GaldalinSlmSessTz.NewYork: hr = ToZone(bt, nyTz).Hour; break;
                    default: hr = bt.Hour; break;
                }
            }
            catch (Exception ex)
            {
                // Any conversion failure, including ToZone's ambiguous-time throw, is rewrapped
                // with the original kept as inner exception.
                throw new InvalidOperationException("GALDALIN session timezone conversion failed", ex);
            }
            // A start after the end wraps past midnight: start 22 and end 3 accept hours 22, 23,
            // 0, 1 and 2.
            if (SessionStart >= SessionEnd) return (hr >= SessionStart || hr < SessionEnd);
            return (hr >= SessionStart && hr < SessionEnd);
        }

        /// <summary>Same-bar resolution: stop-first, target-first, or one-minute chronology.
        /// Returns -1 = SL first, 1 = TP first. An unresolved one-minute decision counts as
        /// uncertain and falls back to stop-first.</summary>
        private int SameBarFirst(int dir, double sl, double tp, out string approx)
        {
            approx = "";
            if (SameBar == GaldalinSlmSameBar.Stop) { approx = "assumed-stop"; return -1; }
            if (SameBar == GaldalinSlmSameBar.Target) { approx = "assumed-target"; return 1; }
            string why;
            int r = M1First(dir, sl, tp, out why);
            // Any nonempty reason, including both levels hit in one minute, counts as uncertain,
            // and a 0 result becomes stop-first.
            if (why != "") { dM1Uncertain++; approx = "M1-" + why; return (r == 0 ? -1 : r); }
            return r;
        }

        /// <summary>Collect the 1-minute bars inside the current primary bar and decide
        /// which of stop and target was touched first.</summary>
        private int M1First(int dir, double sl, double tp, out string why)
        {
            why = "none";
            // With no one-minute series loaded, why stays "none", which SameBarFirst treats as
            // uncertain, and the result falls back to stop-first.
            if (S_M1 < 0 || CurrentBar < 1 || CurrentBars[S_M1] < 0) return 0;
            if (BarsPeriod.BarsPeriodType != BarsPeriodType.Minute || BarsPeriod.Value < 2) { why = "unsupported-primary"; return 0; }
            DateTime eEnd = Time[0];
            DateTime eStart = Time[0].AddMinutes(-BarsPeriod.Value);
            // Starts at the later of the previous bar's stamp and this bar's nominal open, so a
            // gap pulls in no older minutes; a 10:00–10:05 bar gives expected = 5.
            DateTime sFrom = Time[1] > eStart ? Time[1] : eStart;
            int expected = (int)Math.Round((eEnd - sFrom).TotalMinutes);
            Bars m1 = BarsArray[S_M1];
            int c = CurrentBars[S_M1];
            int last = m1.Count - 1;
            // Moves c forward over one-minute bars stamped up to eEnd, capped at expected+2 steps,
            // since that series' current index can lag the primary bar.
            for (int k = 0; k < expected + 2 && c + 1 <= last && m1.GetTime(c + 1) <= eEnd; c++, k++) { }
            var t = new List<DateTime>(); var h = new List<double>(); var l = new List<double>();
            // Scans backward, skipping minutes after eEnd and stopping at sFrom or after
            // expected+4 looks; Insert(0) keeps times ascending.
            for (int k = c, seen = 0; k >= 0 && seen < expected + 4; k--, seen++)
            {
                DateTime bt = m1.GetTime(k);
                if (bt > eEnd) { continue; }
                if (bt <= sFrom) { break; }
                t.Insert(0, bt); h.Insert(0, m1.GetHigh(k)); l.Insert(0, m1.GetLow(k));
            }
            return M1Chronology(sFrom, eEnd, t, h, l, dir, sl, tp, out why);
        }
        /// <summary>
        /// Decides only on contiguous data: the first minute touching the stop returns -1, the
        /// first touching the target returns 1, and every other case returns 0 with a reason.
        /// </summary>
        private static int M1Chronology(DateTime from, DateTime to, IList<DateTime> t, IList<double> h, IList<double> l, int dir, double sl, double tp, out string why)
        {
            why = "";
            int expected = (int)Math.Round((to - from).TotalMinutes);
            if (expected < 1 || from.AddMinutes(expected) != to) { why = "unaligned-bar"; return 0; }
            if (t == null || t.Count == 0) { why = "none"; return 0; }
            for (int k = 1; k < t.Count; k++)
            {
                if (t[k] == t[k - 1]) { why = "duplicate"; return 0; }
                if (t[k] < t[k - 1]) { why = "disorder"; return 0; }
            }
            for (int k = 0; k < t.Count; k++)
            {
                // From 10:00, t[0] must be 10:01 and t[1] 10:02; 10:03 at k=1 reports "gap".
                if (t[k] != from.AddMinutes(k + 1)) { why = k == 0 ? "missing-first" : "gap"; return 0; }
                bool s = dir == 1 ? l[k] <= sl : h[k] >= sl;
                bool tg = dir == 1 ? h[k] >= tp : l[k] <= tp;
                if (s && tg) { why = "one-minute"; return -1; }
                if (s) return -1;
                if (tg) return 1;
            }
            // Without a touch, reports "missing-last" if bars are short, else "no-touch".
            why = t.Count < expected ? "missing-last" : "no-touch";
            return 0;
        }

        /// <summary>Advance one outcome: the bar the signal printed cannot decide its own trade,
        /// a pending time or flat exit fills at this bar's open, and the stop moves to entry
        /// once breakeven is armed.</summary>
        private bool StepSig(Sig g, int bar, double o, double h, double l, double c, bool flatNow)
        {
            // The signal's own bar and earlier bars never move the trade.
            if (g.Done || bar <= g.Bar) return false;
            // rk is the initial risk in price, and s flips shorts so favourable moves give
            // positive R.
            double rk = Math.Abs(g.Entry - g.Sl), s = g.Dir == 1 ? 1.0 : -1.0;
            if (g.PendExit != 0)                    // deferred exit executes at this bar's open
            {
                g.Outcome = g.PendExit == 1 ? "TIME" : "EOD";   // 1 = TIME, 2 = EOD/flat
                // Long entry 100, stop 98, open 103 gives R = 1.5; zero risk gives R = 0.
                g.ExitPx = o; g.R = rk > 0 ? s * (o - g.Entry) / rk : 0;
                g.Done = true; g.DoneBar = bar; return true;
            }
            if (rk > 0)
            {
                double pu = g.Dir == 1 ? h - g.Entry : g.Entry - l;   // favourable/adverse excursion
                double ad = g.Dir == 1 ? g.Entry - l : h - g.Entry;
                // Running maxima in R, updated before exits are checked, so the exit bar counts.
                if (pu / rk > g.MfeR) g.MfeR = pu / rk;
                if (ad / rk > g.MaeR) g.MaeR = ad / rk;
            }
            double sl = RunBE && g.Stage >= 1 ? g.Entry : g.Sl;
            bool hs = (g.Dir == 1 ? l <= sl : h >= sl), ht = (g.Dir == 1 ? h >= g.Tp : l <= g.Tp);
            if (hs && ht)
            {
                string approx;
                // SameBarFirst breaks the tie and records how in Approx.
                if (SameBarFirst(g.Dir, sl, g.Tp, out approx) > 0) hs = false; else ht = false;
                g.Approx = approx;
            }
            if (ht || hs)
            {
                double ex = ht ? g.Tp : sl;
                // A stop within one tick of entry is labelled BE; long entry 100, stop 98, target
                // 104 gives R = 2 on TP.
                g.Outcome = ht ? "TP" : (Math.Abs(sl - g.Entry) < Tick ? "BE" : "SL");
                g.ExitPx = ex; g.R = rk > 0 ? s * (ex - g.Entry) / rk : 0;
                g.Done = true; g.DoneBar = bar; return true;
            }
            // Flat takes precedence over the time exit; both are only marked here and filled at
            // the next call's open. With Bar 10 and TimeExitBars 3, marking happens at bar 14.
            if (flatNow) g.PendExit = 2;
            else if (TimeExit && bar - (g.Bar + 1) >= TimeExitBars) g.PendExit = 1;   // entry bar excluded
            return false;
        }
        /// <summary>A close beyond the BOS level after the entry bar arms breakeven (Stage 1, once).</summary>
        private bool ArmBe(Sig g, int bar, double c)
        {
            if (g.Done || bar <= g.Bar) return false;
            // Needs a Bos level and a close strictly beyond it; the Stage check makes it return
            // true only once.
            if (RunBE && g.Stage < 1 && !double.IsNaN(g.Bos) && (g.Dir == 1 ? c > g.Bos : c < g.Bos))
            { g.Stage = 1; return true; }
            return false;
        }
        /// <summary>Overlap of A and B as a fraction of the smaller extent (0 if either has no extent).</summary>
        private static double OvFrac(double aT, double aB, double bT, double bB)
        {
            // A 10..8 and B 9..5 give overlap 1 over smaller extent 2, so 0.5; edges that only
            // touch give 0.
            double ov = Math.Min(aT, bT) - Math.Max(aB, bB), den = Math.Min(aT - aB, bT - bB);
            return (ov <= 0 || den <= 0) ? 0 : ov / den;
        }
    }
}
