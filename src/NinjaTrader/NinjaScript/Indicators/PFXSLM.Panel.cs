/*
 * Draws the indicator's key-level and shelf lines on the chart and builds the rows of its text
 * panel. DrawKeyLevels and DrawShelves first remove the objects they drew last time, using the
 * tags they remembered, and then redraw. Key levels that round to the same tick are merged into
 * one labelled line. DrawPanel turns the setups, signals, refusal counters and sizing settings
 * into a list of PRow entries and stores it in panelRows; when InspectSignal is set, it stores a
 * frozen view of one past signal instead. FitRows trims a row list by priority to fit a height,
 * and OnRender hands drawing to DrawAlignedDisplay after the base render.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using SharpDX;
#endregion

// ============================================================================
// GALDALIN SLM NT8 v2.31
// ============================================================================
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class PFXSLM : Indicator
    {
        private void DrawKeyLevels(double pdh, double pdl, double pwh, double pwl)
        {
            // Each level's text object uses its line tag plus "t", so both are removed. This stops
            // levels that moved or were switched off from staying on the chart.
            foreach (var tg in klTags) { Kill(tg); Kill(tg + "t"); }
            klTags.Clear();

            // Merge levels sitting on the same tick (e.g. Midnight == NY08:30) into one line
            // labelled with all their names - stacked text was the old unreadable behaviour
            var ks = new List<KeyLvl>();
            // A negative start bar means the session start is not yet known. The line then starts
            // 100 bars back for daily levels and 300 bars back for weekly ones.
            int fromD = dayStartBar < 0 ? CurrentBar - 100 : dayStartBar;
            int fromW = wkStartBar < 0 ? CurrentBar - 300 : wkStartBar;
            // Skips NaN prices. If an existing entry rounds to the same tick, the name is appended
            // with "·" and the start moves to the earlier bar. For example, Midnight and NY 08:30
            // both at 100.25 become "Midnight·NY 08:30". Otherwise a new entry is added.
            Action<double, string, Brush, int> add = (px, txt, c, from) =>
            {
                if (double.IsNaN(px)) return;
                foreach (var k in ks)
                    if (Instrument.MasterInstrument.RoundToTickSize(k.Px) == Instrument.MasterInstrument.RoundToTickSize(px)) { k.Txt += "·" + txt; k.FromBar = Math.Min(k.FromBar, from); return; }
                ks.Add(new KeyLvl { Px = px, Txt = txt, C = c, FromBar = from });
            };
            // The order of the adds matters, because the first level on a tick keeps its price and
            // brush for the merged line.
            if (ShowPD) { add(pdh, "PDH", CBear, fromD); add(pdl, "PDL", CBull, fromD); }
            if (ShowPW) { add(pwh, "PWH", CBear, fromW); add(pwl, "PWL", CBull, fromW); }
            if (ShowMid) add(midOpen, "Midnight", CStruct, fromD);
            if (ShowNyO) add(nyAmOpen, "NY 08:30", CStruct, fromD);

            // Tags are numbered by position in the merged list. The count can change from one pass
            // to the next, which is why every old tag is removed at the top of the method.
            int idx = 0;
            foreach (var k in ks)
            {
                string tag = "GALDALIN_K" + idx++;
                // When the weak level sits on this key level's tick, the label gets the weak
                // suffix and the separate weak-level text object is removed, so the name does not
                // appear twice.
                if (ShowWeak && !double.IsNaN(weakPx) && Instrument.MasterInstrument.RoundToTickSize(k.Px) == Instrument.MasterInstrument.RoundToTickSize(weakPx))
                { k.Txt += trendDir > 0 ? " / Weak High" : " / Weak Low"; Kill("GALDALIN_WKt"); }
                // The line runs from the earliest contributing bar to three bars past the current
                // bar, and the label sits at that right end.
                DrawLn(tag, k.FromBar, k.Px, CurrentBar + 3, k.Px, k.C, DashStyleHelper.DashDot, 1);
                DrawTxt(tag + "t", k.Txt + " " + Px(k.Px), CurrentBar + 3, k.Px, k.C, fontSmall, System.Windows.TextAlignment.Left);
                klTags.Add(tag);
            }
        }

        /// <summary>
        /// Returns the overlap of two bar ranges as a fraction of the shorter range. For example,
        /// 10–20 and 15–40 give an overlap of 5 over a length of 10, which is 0.5. Ranges that are
        /// disjoint or only touch give 0, and so does any zero-width range.
        /// </summary>
        private static double OvTime(int aL, int aR, int bL, int bR)
        {
            double ov = Math.Min(aR, bR) - Math.Max(aL, bL);
            double mn = Math.Min(aR - aL, bR - bL);
            return mn > 0 && ov > 0 ? ov / mn : 0;
        }

        private void DrawShelves()
        {
            // The previous shelves are removed by their stored tags, because the number placed can
            // shrink between passes.
            foreach (var tg in shelfTags) { Kill(tg); Kill(tg + "t"); }
            shelfTags.Clear();
            int placed = 0;
            // Both pools share a cap of ShelfMax shelves, and lows are placed first, so highs are the
            // ones dropped at the cap. Numbering runs across both pools so tags never collide.
            foreach (var p in lowPool)
                if (p.Cnt >= ShelfMinCnt && placed < ShelfMax) { DrawShelf(p, CBull, ++placed); }
            foreach (var p in hiPool)
                if (p.Cnt >= ShelfMinCnt && placed < ShelfMax) { DrawShelf(p, CBearZone, ++placed); }
        }

        /// <summary>
        /// The label depends on the brush instance itself: only CBull gives "Equal lows", and any
        /// other brush gives "Equal highs". The line and the text are drawn with different fades of
        /// the same brush.
        /// </summary>
        private void DrawShelf(Pool p, Brush c, int n)
        {
            string tag = "GALDALIN_SH" + n;
            DrawLn(tag, p.Bar, p.Px, CurrentBar + 3, p.Px, Fade(c, 45), DashStyleHelper.Solid, 1);
            DrawTxt(tag + "t", (ReferenceEquals(c, CBull) ? "Equal lows" : "Equal highs") + " ×" + p.Cnt, CurrentBar + 3, p.Px, Fade(c, 25), fontSmall, System.Windows.TextAlignment.Left);
            shelfTags.Add(tag);
        }

        /// <summary>
        /// These are small row factories. Note rows default to Pri 2, so FitRows sheds them first.
        /// Det overrides the priority of any row.
        /// </summary>
        private static PRow Hd(string l, string v, int t) { return new PRow { K = PRowKind.Title, L = l, V = v, T = t }; }
        private static PRow Sec(string l) { return new PRow { K = PRowKind.Divider, L = l }; }
        private static PRow Kv(string l, string v, int t = 0) { return new PRow { K = 2, L = l, V = v, T = t }; }
        private static PRow Note(string l, int t = PTone.Muted) { return new PRow { K = PRowKind.Note, L = l, T = t, Pri = 2 }; }
        private static PRow Det(PRow r, int pri) { r.Pri = pri; return r; }

        /// <summary>
        /// Maps the sign of a direction to a tone: positive is Up, negative is Dn, and zero is
        /// Muted.
        /// </summary>
        private static int DirTone(int d) { return d > 0 ? PTone.Up : d < 0 ? PTone.Dn : PTone.Muted; }

        private void DrawPanel(int b1, int b2, int b3, double A)
        {
            var R = new List<PRow>();
            // DataHealth returns a status word and fills why with a reason. The rows below compare
            // the status against "OK" and "WARMING".
            string why; string hw = DataHealth(out why);
            // The header tone follows data health: Good when OK, Warn while warming, and Bad otherwise.
            R.Add(Hd("GALDALIN SLM", Version + "  ·  " + Instrument.MasterInstrument.Name + " " + BarsPeriod.Value + "m", hw == "OK" ? PTone.Good : hw == "WARMING" ? PTone.Warn : PTone.Bad));
            // The Data row and its reason appear only when health is not OK. A blank reason adds
            // no note.
            if (hw != "OK") { R.Add(Kv("Data", hw, hw == "WARMING" ? PTone.Warn : PTone.Bad));
                if (why != "") R.Add(Note(why)); }
            // ---- inspector only: freeze the panel on a closed signal for static audit capture ----
            if (InspectSignal > 0)
            {
                Sig iv = null;
                // The scan keeps the last entry whose Seq matches, so if a number repeats, the
                // latest one wins.
                foreach (var s in inspectLog) if (s.Seq == InspectSignal) iv = s;
                R.Add(Sec("INSPECT #" + InspectSignal));
                if (iv == null) R.Add(Note("Not in memory - last 200 signals of this load"));
                else
                {
                    R.Add(Kv("Time", iv.Time.ToString("yyyy-MM-dd HH:mm") + "  (frozen)", PTone.Muted));
                    R.Add(Kv(iv.Dir == 1 ? "Long" : "Short", Px(iv.Entry) + "  →  " + Px(iv.Tp), DirTone(iv.Dir)));
                    R.Add(Kv("Stop", Px(iv.Sl)));
                    R.Add(Kv("Grade", iv.Grade + "   " + iv.GradeWhy.Replace(";", "  ") + "  (" + iv.GapTimingBars + "b)"));
                    R.Add(Kv("Check", iv.Checklist, PTone.Accent));
                    R.Add(Note(CheckWords(iv.CheckWhy)));
                    R.Add(Kv("Risk", iv.RActTicks.ToString("0") + "t  (plan " + iv.RPlanTicks.ToString("0") + "t)" + (double.IsNaN(iv.ExtR) ? "" : "  ext " + (iv.ExtR >= 0 ? "+" : "") + iv.ExtR.ToString("0.00") + "R")));
                    // Substring(6) drops the first six characters of RoomWords' sentence, so that
                    // sentence must be at least six characters long. The row appears only when an
                    // obstacle count was stored.
                    if (iv.Obstacles >= 0) R.Add(Kv("Room", RoomWords(iv.RoomR, iv.RoomKind, iv.Obstacles).Substring(6)));   // stored already classified: render that sentence
                    R.Add(Kv("Sweep", iv.SweepSeq + (iv.SweepCnt >= 0 ? "  (x" + iv.SweepCnt + ", " + iv.SweepBarsToChoch + "b)" : "")));
                    R.Add(Kv("Session", iv.SessPhase + "   ON " + iv.OnPos + "  OR " + iv.OrPos + "  IB " + iv.IbPos));
                    R.Add(Kv("Regime", iv.Regime + "  (ER " + F(iv.Er, "0.00") + ", vol " + F(iv.VolRatio, "0.00") + ")"));
                    R.Add(Kv("Retest", iv.RetestKind + "  " + iv.Contacts + " bar(s), " + F(iv.MaxPenPct, "0") + "%, " + F(iv.Speed, "0.00") + " ATR/b"));
                    R.Add(Kv("VWAP", "session " + F(iv.VwapDist, "+0.00;-0.00") + "   ChoCH " + F(iv.ChochVwapDist, "+0.00;-0.00") + " ATR"));
                    R.Add(Kv("Result", iv.Done ? iv.Outcome + "  " + Signed(iv.R) : "open", iv.Done ? (iv.R > 0 ? PTone.Good : iv.R < 0 ? PTone.Bad : PTone.Muted) : PTone.Muted));
                }
                R.Add(Note("Inspector on - live rows hidden. Set 'Inspect signal #' to 0 to return."));
                // The method returns early with the inspector rows, so the market, setup, live and
                // results sections are not built while inspecting.
                panelRows = R; return;
            }
            R.Add(Sec("MARKET"));
            if (ShowBias) R.Add(new PRow { K = PRowKind.Chips, L = "Bias", P = new List<KeyValuePair<string, int>> {
                new KeyValuePair<string, int>(BiasTf1 + "m " + (b1 == 1 ? "▲" : b1 == -1 ? "▼" : "–"), DirTone(b1)),
                new KeyValuePair<string, int>(BiasTf2 + "m " + (b2 == 1 ? "▲" : b2 == -1 ? "▼" : "–"), DirTone(b2)), new KeyValuePair<string, int>(BiasTf3 + "m " + (b3 == 1 ? "▲" : b3 == -1 ? "▼" : "–"), DirTone(b3)) } });
            R.Add(Kv("Structure", trendDir == 1 ? "Bullish" : trendDir == -1 ? "Bearish" : "–", DirTone(trendDir)));
            R.Add(Sec("SETUP"));
            if (setups.Count > 0)
            {
                // The panel describes only the last setup in the list.
                Setup s = setups[setups.Count - 1];
                R.Add(Kv("State", SetupIdentity(s) + " · " + SetupWait(s), PTone.Warn));
                // The distance from the close to the setup mid is divided by A and shown with one
                // or two decimals.
                R.Add(Kv(s.Dir == 1 ? "Long" : "Short", Px(s.Mid) + "   " + (Math.Abs(Close[0] - s.Mid) / A).ToString("0.0#") + " ATR away", DirTone(s.Dir)));
                R.Add(Kv("Age", (CurrentBar - s.ArmBar) + " / " + SetupExpiry + " bars", PTone.Muted));
                if (s.HeldBy != "") R.Add(Kv("Held", HeldWord(s.HeldBy), PTone.Bad));
                // Distance from the actual fill (Entry) to actual TP, classified as one value
                {
                    // la is the stop edge: Bot for a long and Top for a short. m0 is the risk from
                    // Mid to that edge, and tp0 is Mid plus or minus TpRunR times m0. For example,
                    // a long with Mid 100, Bot 98 and TpRunR 2 gives m0 = 2 and tp0 = 104.
                    double la = s.Dir == 1 ? s.Bot : s.Top, m0 = Math.Abs(s.Mid - la), tp0 = s.Dir == 1 ? s.Mid + TpRunR * m0 : s.Mid - TpRunR * m0;
                    string roomKind; int obstacles;
                    double room = RoomScan(s.Dir, s.Mid, m0, tp0, SeriesPrevHigh(S_DAY), SeriesPrevLow(S_DAY), SeriesPrevHigh(S_WEEK), SeriesPrevLow(S_WEEK), out roomKind, out obstacles);
                    // A NaN room means nothing was found in the way and shows as Good. A room of 1
                    // or more uses tone 0, and anything smaller shows as Warn.
                    R.Add(Kv("Room", RoomWords(room, roomKind, obstacles).Substring(6), double.IsNaN(room) ? PTone.Good : room >= 1 ? 0 : PTone.Warn));
                }
            }
            else if (huntState == 1) { R.Add(Kv("State", "ChoCH – waiting for gap", PTone.Warn)); R.Add(Kv(huntDir == 1 ? "Long" : "Short", (CurrentBar - huntBar) + " / " + FvgWindow + " bars", DirTone(huntDir))); }
            else R.Add(Note("No setup armed"));
            R.Add(Sec("LIVE"));
            bool any = false;
            var open = new List<Sig>();
            foreach (var w in sigs) if (!w.Done) open.Add(w);
            // Reversing puts the last entries of sigs first, and only the first LiveShown of them
            // get rows.
            open.Reverse();
            for (int i = 0; i < open.Count && i < LiveShown; i++)
            {
                var sig = open[i]; any = true;
                // live is the open result in R: the move in the signal's favour divided by the
                // stop distance. For example, a long with entry 100, stop 98 and close 101 gives
                // 0.5R. A zero stop distance gives 0.
                double stopDist = Math.Abs(sig.Entry - sig.Sl), live = stopDist > 0 ? (sig.Dir == 1 ? Close[0] - sig.Entry : sig.Entry - Close[0]) / stopDist : 0;
                // With RunBE on and the signal at stage 1 or later, the stop is shown at the entry
                // price and marked BE.
                bool bePromoted = RunBE && sig.Stage >= 1;
                // Every signal after the first gets one compact row at Pri 1, which FitRows can
                // shed.
                if (i > 0) R.Add(Det(Kv((sig.Dir > 0 ? "Long" : "Short") + " #" + sig.Seq, Px(sig.Entry) + " → " + Px(sig.Tp) + "   " + Signed(live) + (bePromoted ? "  BE" : ""), live > 0 ? PTone.Good : live < 0 ? PTone.Bad : PTone.Muted), 1));
                else
                {
                    R.Add(Kv((sig.Dir > 0 ? "Long" : "Short") + " #" + sig.Seq, Px(sig.Entry) + "  →  " + Px(sig.Tp), DirTone(sig.Dir)));
                    R.Add(Kv("Now", Signed(live) + "   " + (CurrentBar - sig.Bar) + " bars", live > 0 ? PTone.Good : live < 0 ? PTone.Bad : PTone.Muted));
                    R.Add(Kv("Stop", Px(bePromoted ? sig.Entry : sig.Sl) + (bePromoted ? "   BE" : ""), bePromoted ? PTone.Good : 0));
                    // The bias mark reads n/a unless GateReady is set. Both ticks are read from
                    // the substrings "bias=1" and "timing=1" in GradeWhy.
                    if (sig.Grade != "") R.Add(Det(Kv("Grade", sig.Grade + "   bias " + (sig.GateReady ? (sig.GradeWhy.Contains("bias=1") ? "✓" : "✗") : "n/a") + "  legacy timing " + (sig.GradeWhy.Contains("timing=1") ? "✓" : "✗") + (double.IsNaN(sig.ExtR) ? "" : "  ext " + (sig.ExtR >= 0 ? "+" : "") + sig.ExtR.ToString("0.00") + "R"), 0), 1));
                    // The checklist's own components and defects, for a live signal as much as a frozen replay
                    if (sig.Checklist != "") { R.Add(Det(Kv("Check", sig.Checklist, PTone.Accent), 1)); R.Add(Note(CheckWords(sig.CheckWhy))); }
                    if (sig.Obstacles >= 0 || sig.RoomKind != "") R.Add(Det(Kv("Room", RoomWords(sig.RoomR, sig.RoomKind, sig.Obstacles).Substring(6)), 1));
                }
            }
            // Open signals beyond LiveShown are only counted, not listed.
            if (open.Count > LiveShown) R.Add(Kv("", "+" + (open.Count - LiveShown) + " more open signal(s)", PTone.Muted));
            if (!any) R.Add(Note("No open signal"));
            R.Add(Sec("RESULTS"));
            {
                // Finished signals are tallied: TP counts as a win, SL as a loss, and any other
                // outcome as X. totalR sums R over all of them, including X.
                int wins = 0, losses = 0, other = 0; double totalR = 0; foreach (var w in sigs) if (w.Done) { if (w.Outcome == "TP") wins++; else if (w.Outcome == "SL") losses++; else other++; totalR += w.R; }
                // The win rate leaves X out. For example, 3W, 1L and 2X give 75%, and it shows "–"
                // when there are no wins or losses.
                int finished = wins + losses + other; if (finished == 0) R.Add(Note("No finished signals yet (last " + SignalKeep + ")"));
                else R.Add(new PRow { K = PRowKind.Hero, L = Signed(totalR), T = totalR > 0 ? PTone.Good : totalR < 0 ? PTone.Bad : PTone.Muted, V = "last " + finished + "   " + wins + "W  " + losses + "L" + (other > 0 ? "  " + other + "X" : "") + "   win " + (wins + losses > 0 ? (100.0 * wins / (wins + losses)).ToString("0") : "–") + "%" });
                // Filter status: why nothing shows up
                var held = new List<string>();
                // Only gates with a non-zero Ended count are listed, each with its count.
                foreach (var g in new[] { "BiasGate", "MinR", "MaxRisk", "LevelBlock", "WrongSide", "TestedZone" })
                    if (Ended(g) > 0) held.Add(HeldWord(g) + " " + Ended(g));
                int nExp = Ended("Expired"), nKill = Ended("KilledThroughEdge");
                // The FILTERS section appears only when there is a refusal, a lapse or a last
                // refusal to report.
                if (held.Count > 0 || nExp + nKill > 0 || lastRefusal != "")
                {
                    R.Add(Sec("FILTERS"));
                    if (held.Count > 0) R.Add(Det(Kv("Refused", string.Join("  ·  ", held), 0), 2));
                    if (nExp + nKill > 0) R.Add(Det(Kv("Lapsed", (nExp > 0 ? "expired " + nExp : "") + (nExp > 0 && nKill > 0 ? "  ·  " : "") + (nKill > 0 ? "gap failed " + nKill : ""), PTone.Muted), 2));
                    if (lastRefusal != "") R.Add(Det(Kv("Last", HeldWord(lastRefusal) + "  ·  " + (CurrentBar - lastRefusalBar) + " bars ago", PTone.Muted), 2));
                }
                // Sizing rows appear only when both the risk percent and the account size are
                // positive.
                if (RiskPct > 0 && AccountSize > 0)
                {
                    // The budget is AccountSize × RiskPct / 100. For example, 50000 at 0.5% gives
                    // 250. The point value is passed to SizeWords along with the stop distance.
                    double budgetD = AccountSize * RiskPct / 100.0, pvD = Instrument.MasterInstrument.PointValue;
                    R.Add(Sec("SIZE  " + RiskPct.ToString("0.##") + "% = " + budgetD.ToString("0.##")));
                    bool anySize = false;
                    if (setups.Count > 0)
                    {
                        Setup s = setups[setups.Count - 1];
                        R.Add(Kv("Planned", SizeWords(budgetD, Math.Abs(s.Mid - (s.Dir == 1 ? s.Bot : s.Top)), pvD) + "  @ " + Px(s.Mid), PTone.Accent));
                        // pN is the distance from the current close to the setup's stop edge. Zero
                        // or less means price is already at or beyond the stop, so no size is
                        // shown.
                        double pN = s.Dir == 1 ? Close[0] - s.Bot : s.Top - Close[0];
                        R.Add(Kv("If now", pN > 0 ? SizeWords(budgetD, pN, pvD) + "  @ " + Px(Close[0]) : "n/a - price is through the stop", PTone.Muted));
                        anySize = true;
                    }
                    // Each open signal is sized on its own entry-to-stop distance.
                    foreach (var w in sigs) if (!w.Done) { R.Add(Kv("Live #" + w.Seq, SizeWords(budgetD, Math.Abs(w.Entry - w.Sl), pvD), PTone.Accent)); anySize = true; }
                    if (!anySize) R.Add(Note("n/a - no armed setup or open signal"));
                }
                // DrawPanel only builds the rows; it stores them in panelRows and draws nothing
                // itself.
                panelRows = R;
            }
        }

        /// <summary>
        /// Works on a copy, so the caller's list is left unchanged. The total height is recomputed
        /// after every removal.
        /// </summary>
        private static List<PRow> FitRows(List<PRow> rows, Func<PRow, float> rowH, float hMax, float fixedH)
        {
            // Never clip by panel height. Shed detail rows (Pri 2 first, then 1) until
            // the whole block fits, then leave one explicit 'expand' row at the end.
            rows = new List<PRow>(rows);
            Func<float> totalH = () => { float h = fixedH; foreach (var r in rows) h += rowH(r); return h; };
            // The first pass removes rows with Pri ≥ 2 from the bottom up, and the second removes
            // rows with Pri ≥ 1. Each pass stops as soon as the total fits hMax.
            for (int pri = 2; pri >= 1 && totalH() > hMax; pri--)
                for (int i = rows.Count - 1; i >= 0 && totalH() > hMax; i--)
                    if (rows[i].Pri >= pri) rows.RemoveAt(i);
            // If the rows still overflow, trailing rows are dropped until the clipped note fits,
            // but at least one row is always kept. The result can therefore still be taller than
            // hMax.
            if (totalH() > hMax)
            {
                var more = new PRow { K = PRowKind.Note, L = "⋯ clipped - enlarge the chart or lower Text size", T = PTone.Warn };
                while (rows.Count > 1 && totalH() + rowH(more) > hMax) rows.RemoveAt(rows.Count - 1);
                rows.Add(more);
            }
            return rows;
        }

        /// <summary>
        /// Brushes that are not solid fall back to white. The alpha argument replaces the brush's
        /// own alpha.
        /// </summary>
        private static Color4 Dx(Brush b, float alpha = 1f)
        {
            var sb = b as SolidColorBrush; var c = sb != null ? sb.Color : Colors.White;
            return new Color4(c.R / 255f, c.G / 255f, c.B / 255f, alpha);
        }

        /// <summary>
        /// The base render runs first, then the custom display is drawn on top.
        /// </summary>
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            base.OnRender(chartControl, chartScale);
            DrawAlignedDisplay(chartControl, chartScale);
        }
    }
}
