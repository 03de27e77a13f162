/*
 * Builds and maintains the indicator's zone layer bar by bar: supply/demand zones from order-block
 * candles after a displacement gap, context zones that turn into breakers, strong-high/low levels,
 * structure marks, entry setups with their zones, and signal levels and outcomes. Detection
 * methods add entries to lists that are capped by count (SdMax, ZonesKeep, MaxSetups, SignalKeep,
 * 150 structure marks), dropping the oldest first. Chart objects use tags made from a prefix plus
 * an incrementing sequence, with suffixes such as "t" for labels and "m" for mid lines, so later
 * passes can redraw or remove the same objects. A setup links to its entry zone through ZoneTag.
 * Ending the setup freezes that zone as context-only, and triggering it promotes the zone to a
 * traded zone. Declutter then fades or hides zones that overlap.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using DrawingPoint = System.Windows.Point;
using MediaBrush = System.Windows.Media.Brush;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class PFXSLM : Indicator
    {
        /// <summary>
        /// Merges a swing price into the first pool within tol of it, otherwise starts a new pool
        /// with count 1. A merge keeps the more extreme price: for lows, a pool at 100.0 meeting px
        /// 99.8 with tol 0.25 gets Cnt+1, Bar set to the new bar, and Px 99.8.
        /// </summary>
        private void MergePool(List<Pool> pool, double px, int bar, double tol, bool isLow)
        {
            foreach (Pool q in pool)
                if (Math.Abs(q.Px - px) <= tol)
                {
                    q.Cnt++;
                    q.Bar = bar;
                    q.Px = isLow ? Math.Min(q.Px, px) : Math.Max(q.Px, px);
                    // Stops after the first match, so a price within tol of two pools only feeds
                    // the earlier one in list order.
                    return;
                }
            pool.Add(new Pool { Px = px, Bar = bar, Cnt = 1 });
        }

        /// <summary>
        /// Walks back from one bar ago, looking for the newest candle that closed against dir
        /// (bearish for demand, bullish for supply), and records it as a zone. With SdStrong set,
        /// the walk accepts that candle only after it has met a three-bar gap larger than gsz
        /// between bars b and b-2. A candle at the gap's oldest bar also qualifies. For example,
        /// with dir 1, Low[1] &gt; High[3] + gsz and a bearish bar 3 gives ob = 3.
        /// </summary>
        private void FindSd(int dir, double gsz)
        {
            int fromB = dir == 1 ? lastSLbar : lastSHbar;
            // The walk covers the bars since the last opposite swing (swing low for demand, swing
            // high for supply), or FvgBack bars when no swing is recorded (bar < 0). It is never
            // more than 60 bars.
            int maxLook = Math.Min(fromB < 0 ? FvgBack : (CurrentBar - fromB), 60);
            // Capping at CurrentBar-2 keeps every Low/High/Close index inside the loaded history
            // early in the chart.
            int back = Math.Min(maxLook, CurrentBar - 2);
            int ob = -1;
            bool dispSeen = false;
            for (int b = 1; b <= back; b++)
            {
                if (!dispSeen && b >= 3)
                {
                    bool gap = dir == 1 ? Low[b - 2] > High[b] && (Low[b - 2] - High[b]) > gsz
                                        : High[b - 2] < Low[b] && (Low[b] - High[b - 2]) > gsz;
                    if (gap) dispSeen = true;
                }
                bool opp = dir == 1 ? Close[b] < Open[b] : Close[b] > Open[b];
                if (opp && (dispSeen || !SdStrong)) { ob = b; break; }
            }
            // ob keeps -1 when no candle qualifies, and b starts at 1, so any found block has ob
            // >= 1.
            if (ob <= 0) return;
            int obBar = CurrentBar - ob;
            // Repeated calls that find the same block bar would otherwise stack duplicate zones,
            // so the last block bar per direction is remembered.
            if (dir == 1 ? obBar == lastSdUpBar : obBar == lastSdDnBar) return;
            if (dir == 1) lastSdUpBar = obBar; else lastSdDnBar = obBar;
            // The zone spans the order-block candle's full high-low range. Its tested state is
            // computed once here, at creation.
            SdZone z = new SdZone { Top = High[ob], Bot = Low[ob], Dir = dir, ObBar = obBar, Born = CurrentBar,
                Tested = SdWasTested(obBar, dir, High[ob], Low[ob]) };
            z.Tag = "GALDALIN_SD" + (++sdSeq);
            sd.Add(z);
            // Keeps at most SdMax zones; the oldest is removed from the chart before it leaves the
            // list.
            while (sd.Count > SdMax) { KillZone(sd[0].Tag); sd.RemoveAt(0); }
            // It is drawn visible here, and Declutter may later redraw it as hidden.
            DrawSd(z, false);
        }

        /// <summary>
        /// Runs the same backward walk as FindSd but always requires the displacement gap. It keeps
        /// its result in cSd with its own duplicate markers. These context zones get no tag and are
        /// not drawn, so trimming to SdMax needs no chart removal.
        /// </summary>
        private void FindSdCtx(int dir, double gsz)
        {
            int fromB = dir == 1 ? lastSLbar : lastSHbar;
            int maxLook = Math.Min(fromB < 0 ? FvgBack : (CurrentBar - fromB), 60);
            int back = Math.Min(maxLook, CurrentBar - 2);
            int ob = -1;
            bool dispSeen = false;
            for (int b = 1; b <= back; b++)
            {
                if (!dispSeen && b >= 3)
                {
                    bool gap = dir == 1 ? Low[b - 2] > High[b] && (Low[b - 2] - High[b]) > gsz
                                        : High[b - 2] < Low[b] && (Low[b] - High[b - 2]) > gsz;
                    if (gap) dispSeen = true;
                }
                bool opp = dir == 1 ? Close[b] < Open[b] : Close[b] > Open[b];
                if (opp && dispSeen) { ob = b; break; }
            }
            if (ob <= 0) return;
            int obBar = CurrentBar - ob;
            if (dir == 1 ? obBar == cSdUpBar : obBar == cSdDnBar) return;
            if (dir == 1) cSdUpBar = obBar; else cSdDnBar = obBar;
            cSd.Add(new SdZone { Top = High[ob], Bot = Low[ob], Dir = dir, ObBar = obBar, Born = CurrentBar });
            while (cSd.Count > SdMax) cSd.RemoveAt(0);
        }

        // Context zones turn into breakers on a close through them.
        private void StepSdCtx()
        {
            // Walks backwards so RemoveAt(i) does not skip the next entry.
            for (int i = cSd.Count - 1; i >= 0; i--)
            {
                SdZone z = cSd[i];
                // A demand zone breaks on a close below its bottom, and a supply zone on a close
                // above its top. A close exactly at the edge does not count.
                if (z.Dir == 1 ? Close[0] < z.Bot : Close[0] > z.Top)
                {
                    z.Breaker = true;
                    z.BrBar = CurrentBar;
                    // The same object moves to cBrk with its break bar stamped. cBrk is trimmed to
                    // SdMax, dropping the oldest first.
                    cBrk.Add(z);
                    cSd.RemoveAt(i);
                    while (cBrk.Count > SdMax) cBrk.RemoveAt(0);
                }
            }
            // Breakers expire FlippedKeep bars after the break.
            for (int i = cBrk.Count - 1; i >= 0; i--)
                if (CurrentBar - cBrk[i].BrBar > FlippedKeep) cBrk.RemoveAt(i);
        }

        /// <summary>
        /// When hidden and HideOverlap are both set, the zone is removed from the chart. When
        /// hidden alone is set, it is redrawn with the last DrawRect argument at 0 instead of 10.
        /// </summary>
        private void DrawSd(SdZone z, bool hidden)
        {
            MediaBrush col = z.Dir == 1 ? CBull : CBearZone;
            if (hidden && HideOverlap) { KillZone(z.Tag); return; }
            DrawRect(z.Tag, z.ObBar, z.Top, CurrentBar + 3, z.Bot, Fade(col, 15), col, hidden ? 0 : 10);
            // The label sits midway between the block bar and the right edge, three bars past the
            // current bar. For example, ObBar 100 and CurrentBar 120 give x = (100 + 123) / 2 =
            // 111.
            DrawTxt(z.Tag + "t", z.Dir == 1 ? "Demand" : "Supply",
                (SafeBar(z.ObBar) + CurrentBar + 3) / 2, (z.Top + z.Bot) / 2.0, Fade(col, 8), fontSmall, TextAlignment.Center);
        }

        /// <summary>
        /// Fixed tags mean each call replaces the single current strong-low or strong-high line and
        /// label instead of adding new ones.
        /// </summary>
        private void DrawStrong(bool isLow)
        {
            if (!ShowStrong) return;
            if (isLow)
            {
                DrawLn("GALDALIN_SLO", strongLoBar, strongLo, CurrentBar + 3, strongLo, CBull, DashStyleHelper.Dash, 1);
                // The "+" mark means the new strong low undercut the previous one. A NaN prevSL
                // means there is no previous level, so no mark.
                bool plus = !double.IsNaN(prevSL) && strongLo < prevSL;
                DrawTxt("GALDALIN_SLOt", (plus ? "Strong Low+ " : "Strong Low ") + Px(strongLo), CurrentBar + 3, strongLo, CBull, fontSmall, TextAlignment.Left);
            }
            else
            {
                DrawLn("GALDALIN_SHI", strongHiBar, strongHi, CurrentBar + 3, strongHi, CBear, DashStyleHelper.Dash, 1);
                bool plus = !double.IsNaN(prevSH) && strongHi > prevSH;
                DrawTxt("GALDALIN_SHIt", (plus ? "Strong High+ " : "Strong High ") + Px(strongHi), CurrentBar + 3, strongHi, CBear, fontSmall, TextAlignment.Left);
            }
        }

        private void KillPrev(PrevStrong p)
        {
            // The Drawn flag keeps repeated calls from issuing removals for objects that are not
            // on the chart.
            if (p.Drawn) { Kill(p.Tag); Kill(p.Tag + "t"); p.Drawn = false; }
        }

        // A previous strong level is removed once price closes through it and is
        // shown only while price is within the band of it.
        private void UpkeepPrev(List<PrevStrong> ar, bool isLow, double band)
        {
            // A previous level on the same bar as the current strong level is not drawn, so it
            // does not duplicate DrawStrong's line.
            int curBar = isLow ? strongLoBar : strongHiBar;
            MediaBrush col = isLow ? CBull : CBear;
            for (int i = ar.Count - 1; i >= 0; i--)
            {
                PrevStrong p = ar[i];
                // A previous low breaks on a close below it, and a previous high on a close above
                // it. Broken levels leave the list for good.
                bool broken = isLow ? Close[0] < p.Px : Close[0] > p.Px;
                if (broken) { KillPrev(p); ar.RemoveAt(i); continue; }
                // The level shows only near price. For example, with band 5.0, close 4210 and
                // level 4206, the distance is 4, so the level is drawn.
                bool show = ShowStrong && ShowPrevStrong && p.Bar != curBar && Math.Abs(Close[0] - p.Px) <= band;
                if (show)
                {
                    DrawLn(p.Tag, p.Bar, p.Px, CurrentBar + 3, p.Px, Fade(col, 25), DashStyleHelper.Dash, 1);
                    DrawTxt(p.Tag + "t", (p.Plus ? (isLow ? "Strong Low+ " : "Strong High+ ") : (isLow ? "Strong Low " : "Strong High ")) + Px(p.Px), CurrentBar + 3, p.Px, Fade(col, 15), fontSmall, TextAlignment.Left);
                    p.Drawn = true;
                }
                else KillPrev(p);
            }
        }

        /// <summary>
        /// Draws a dashed structure line from the (clamped) start bar to the current bar, with the
        /// text centred on it. Each mark gets a new tag. Only a text of exactly "ChoCH" is recorded
        /// as a ChoCH mark.
        /// </summary>
        private void DrawStruct(int fromBarRaw, double lvl, string txt)
        {
            int fromBar = SafeBar(fromBarRaw);
            string tag = "GALDALIN_ST" + (++structSeq);
            DrawLn(tag, fromBar, lvl, CurrentBar, lvl, CStruct, DashStyleHelper.Dash, 1);
            DrawTxt(tag + "t", txt, (fromBar + CurrentBar) / 2, lvl, CStruct, fontSmall, TextAlignment.Center);
            structMarks.Add(new StructMark { Tag = tag, Bar = CurrentBar, Choch = txt == "ChoCH" });
            // The list holds at most 150 marks, and the oldest line and label are removed first.
            while (structMarks.Count > 150)
            {
                Kill(structMarks[0].Tag);
                Kill(structMarks[0].Tag + "t");
                structMarks.RemoveAt(0);
            }
        }

        /// <summary>
        /// Keeps the newest ChoCH, and the newest non-ChoCH mark if it is newer than that ChoCH. An
        /// older ChoCH also stays while a hunt, a setup or an open signal points at its bar. Of all
        /// remaining marks, newest first, StructKeep survive. For example, with StructKeep 2 and
        /// marks B,C,B,B,C,B, indices 5 and 4 are kept, 3 and 2 fill the quota, and 1 and 0 are
        /// removed.
        /// </summary>
        private void PruneStruct()
        {
            int lastChoch = -1, lastBos = -1;
            for (int i = structMarks.Count - 1; i >= 0; i--)
            {
                if (structMarks[i].Choch) { lastChoch = i; break; }
                // lastBos is set only before the first ChoCH is reached. It stays -1 when the
                // newest mark is itself a ChoCH.
                if (lastBos < 0) lastBos = i;
            }
            int bosKept = 0;
            // Removing at i while moving downward leaves lower indices unchanged, so lastChoch and
            // lastBos stay valid.
            for (int i = structMarks.Count - 1; i >= 0; i--)
            {
                var m = structMarks[i];
                bool keep = (i == lastChoch || i == lastBos);
                if (!keep && m.Choch)
                {
                    if (huntState == 1 && huntBar == m.Bar) keep = true;
                    if (!keep) foreach (var s in setups) if (s.ChochBar == m.Bar) { keep = true; break; }
                    if (!keep) foreach (var g in sigs) if (!g.Done && g.ChochBar == m.Bar) { keep = true; break; }
                }
                if (keep) continue;
                // bosKept counts every mark not kept above, including unreferenced ChoCH marks. A
                // negative StructKeep is treated as 0.
                if (++bosKept <= Math.Max(0, StructKeep)) continue;
                    Kill(m.Tag);
                    Kill(m.Tag + "t");
                    structMarks.RemoveAt(i);
            }
        }

        private void AddSetup(int dir, double top, double bot, double mid, int gapBar, int cBar, double anchor)
        {
            // A setup in the same direction whose top and bottom both lie within one tick of an
            // existing setup is ignored.
            foreach (Setup s in setups)
                if (s.Dir == dir && Math.Abs(s.Top - top) < Tick && Math.Abs(s.Bot - bot) < Tick) return;
            // A non-negative result means the gap was already tested. With ExcludeTestedZones on,
            // that blocks arming and is tallied.
            int firstGapTest = FirstGapTest(gapBar, dir, top, bot);
            if (ExcludeTestedZones && firstGapTest >= 0)
            {
                Tally("TestedAtArm");
                return;
            }
            string zt = null;
            if (ShowZones)
            {
                // The zone starts one bar before the gap bar.
                EZone e = new EZone { Top = top, Bot = bot, Dir = dir, Left = gapBar - 1, Tested = firstGapTest >= 0 };
                e.Tag = "GALDALIN_Z" + (++zoneSeq);
                eZones.Add(e);
                // Keeps at most ZonesKeep entry zones.
                while (eZones.Count > ZonesKeep) { KillZone(eZones[0].Tag); eZones.RemoveAt(0); }
                DrawEZone(e, CurrentBar + 3);
                zt = e.Tag;
                // setupSeq + 1 equals the Id assigned below by ++setupSeq, so the zone label shows
                // the same number as the setup.
                e.SetupId = setupSeq + 1;
                e.Trigger = mid;
            }
            setups.Add(new Setup { Dir = dir, Top = top, Bot = bot, Mid = mid, GapBar = gapBar, ArmBar = CurrentBar,
                ChochBar = cBar, Tag = false, Anchor = anchor, Push = dir == 1 ? High[0] : Low[0], ZoneTag = zt,
                FirstTestBar = firstGapTest,
                Touch = EntryMode == GaldalinEntryMode.FirstTouch,
                Id = ++setupSeq });
            Event("Armed", "", setups[setups.Count - 1], null, atr[0]);
            while (setups.Count > MaxSetups) EndSetup(0, "Replaced");
        }
        /// <summary>
        /// The display is retired while the setup is still in the list, and the refusal state and
        /// event log are updated before DropSetup removes it. A "Triggered" end is tallied but not
        /// logged as an event here.
        /// </summary>
        private void EndSetup(int idx, string why, Sig snap = null)
        {
            Setup s = setups[idx];
            Tally(why);
            RetireDisplay(s, why);
            if (IsRefusal(why) || why == "TestedZone") { lastRefusal = why; lastRefusalBar = CurrentBar; }
            if (why != "Triggered") Event(IsRefusal(why) ? "Refused" : "Ended", why, s, snap, atr[0]);
            DropSetup(idx, why);
        }
        /// <summary>
        /// With no reason, EndCaption gives "", and DrawEZone then labels the zone "context only".
        /// </summary>
        private void DropSetup(int idx) { DropSetup(idx, ""); }
        /// <summary>
        /// Maps an end reason to the zone caption. An empty reason gives an empty caption, and any
        /// reason not listed gives "retired".
        /// </summary>
        private static string EndCaption(string why)
        {
            switch (why)
            {
                case "Expired": return "expired";
                case "TestedZone": return "tested / spent";
                case "KilledThroughEdge": return "invalidated";
                case "Replaced": return "replaced";
                case "BiasGate": return "blocked: bias";
                case "MinR": return "blocked: stop too small";
                case "MaxRisk": return "blocked: stop too wide";
                case "LevelBlock": return "blocked: opposing level";
                case "WrongSide": return "blocked: wrong side";
                case "OutOfSession": return "blocked: out of session";
                case "FlatWindow": return "blocked: flat window";
                case "DataNotReady": return "blocked: data not ready";
                case "Triggered": return "traded";
                case "": return "";
                default: return "retired";
            }
        }
        /// <summary>
        /// The matching entry zone becomes context-only, with its caption, end time and right edge
        /// frozen at the current bar, and it stays in eZones after the setup is removed. A setup
        /// with no zone tag matches nothing.
        /// </summary>
        private void DropSetup(int idx, string why)
        {
            Setup s = setups[idx];
            foreach (EZone e in eZones)
                if (e.Tag == s.ZoneTag)
                {
                    e.ContextOnly = true;
                    e.EndReason = EndCaption(why);
                    e.EndTime = Time[0];
                    e.Right = CurrentBar;
                }
            setups.RemoveAt(idx);
        }


        // Compact timeframe tag for captions.
        private string TfTag()
        {
            int v = BarsPeriod.Value; var t = BarsPeriod.BarsPeriodType;
            // Minutes that divide evenly into days or hours use the larger unit. For example, 1440
            // gives D1, 240 gives H4, and 90 gives M90.
            if (t == BarsPeriodType.Minute) return v % 1440 == 0 ? "D" + (v / 1440) : (v % 60 == 0 ? "H" + (v / 60) : "M" + v);
            if (t == BarsPeriodType.Day) return "D" + v;
            if (t == BarsPeriodType.Week) return "W" + v;
            if (t == BarsPeriodType.Month) return "MN" + v;
            // Any other bar type shows its value followed by the type name.
            return v + " " + BarsPeriod.BarsPeriodType;
        }

        // Break marker for the newest setup, shown while zones are on and a ChoCH
        // confirmation is required.
        private void DrawBreakMarker()
        {
            // Only the newest setup gets a marker, and the fixed tag means there is at most one on
            // the chart.
            Setup b = setups.Count > 0 ? setups[setups.Count - 1] : null;
            if (!ShowZones || !RequireChoch || b == null || b.ChochBar < 0) // confirmation not required: no break state to show
                { if (breakTag != "") { Kill(breakTag); breakTag = ""; } return; }
            string tag = "GALDALIN_BRK";
            // The label sits at the zone top for longs and at the bottom for shorts, on the ChoCH
            // bar.
            double lvl = b.Dir > 0 ? b.Top : b.Bot;
            DrawTxt(tag, "#" + b.Id + " break", SafeBar(b.ChochBar), lvl, CStruct, fontSmall, TextAlignment.Left);
            breakTag = tag;
        }


        /// <summary>
        /// same is the live setup that owns this zone. Without one, a zone already marked
        /// context-only is drawn greyed at its frozen right edge.
        /// </summary>
        private void DrawEZone(EZone z, int right, int fillOpacity = 16)
        {
            Setup same = setups.FirstOrDefault(s => s.ZoneTag == z.Tag);
            bool ctxOnly = same == null && z.ContextOnly;
            // Distance is 0 while the close is inside the zone. For example, with zone 100 to 102,
            // close 105, tick 0.25 and radius 8, the distance of 3 exceeds 2, so the context zone
            // is removed.
            if (ctxOnly && ContextRadiusTicks > 0 &&
                Math.Max(0, Math.Max(z.Bot - Close[0], Close[0] - z.Top)) > ContextRadiusTicks * Tick)
            { KillZone(z.Tag); return; }
            MediaBrush col = ctxOnly ? CDead : (z.Dir == 1 ? CBull : CShort);
            if (ctxOnly && z.Right >= 0) right = z.Right;
            DrawRectDash(z.Tag, z.Left, z.Top, right, z.Bot, Fade(col, ctxOnly ? 55 : 15),
                col, ctxOnly ? 0 : (z.Tested ? 8 : Math.Max(fillOpacity, 18)), z.Inverted ? DashStyleHelper.Dash : DashStyleHelper.Solid);
            // A live zone marks its setup's trigger price, and a context zone marks the trigger
            // stored at arming.
            double lvl = same != null ? same.Mid : z.Trigger;
            DrawLn(z.Tag + "m", z.Left, lvl, right, lvl, Fade(col, ctxOnly ? 75 : 20), DashStyleHelper.Dot, 1);
            string hdr = "#" + z.SetupId + " " + TfTag();
            string kind = z.Inverted ? " IFVG · " : " FVG · ";
            // A live zone's caption comes from SetupWait. A context zone's caption is its end
            // reason, or "context only" when that reason is empty.
            string w = same != null ? SetupWait(same) : (z.EndReason == "" ? "context only" : z.EndReason);
            if (ctxOnly)
                DrawTxt(z.Tag + "t", hdr + kind + w, (SafeBar(z.Left) + right) / 2, (z.Top + z.Bot) / 2.0, Fade(col, 25), fontSmall, TextAlignment.Center);
            else
                DrawTxt(z.Tag + "t", hdr + kind + w, right, lvl, col, fontSmall, TextAlignment.Left);
        }

        // A setup that just triggered keeps its zone on the chart as a traded-zone marker.
        // Without a stored zone, a new traded zone is drawn when zones are shown.
        private void PromoteTraded(Setup s, double entryPx)
        {
            MediaBrush col = s.Dir == 1 ? CBull : CShort;
            // The traded zone reuses the entry zone's tag, so its chart objects are overwritten in
            // place rather than duplicated. The entry zone leaves eZones so Declutter no longer
            // treats it as live.
            if (s.ZoneTag != null)
                for (int i = eZones.Count - 1; i >= 0; i--)
                    if (eZones[i].Tag == s.ZoneTag)
                    {
                        EZone e = eZones[i];
                        eZones.RemoveAt(i);

                        TZone z = new TZone { Top = s.Top, Bot = s.Bot, Dir = s.Dir, Left = e.Left, Right = CurrentBar + LvlBars, Tag = e.Tag };
                        traded.Add(z);
                        DrawTraded(z, col, entryPx);
                        return;
                    }
            // With no matching entry zone, a fresh traded zone is only made while zones are shown.
            if (ShowZones)
            {
                TZone z = new TZone { Top = s.Top, Bot = s.Bot, Dir = s.Dir, Left = s.GapBar - 1, Right = CurrentBar + LvlBars };
                z.Tag = "GALDALIN_Z" + (++zoneSeq);
                traded.Add(z);
                DrawTraded(z, col, entryPx);
            }
        }

        private void DrawTraded(TZone t, MediaBrush c, double entryPx)
        {
            DrawRect(t.Tag, t.Left, t.Top, t.Right, t.Bot, Fade(c, 30), c, 16);
            double mid = (t.Top + t.Bot) / 2.0;
            DrawLn(t.Tag + "m", t.Left, mid, t.Right, mid, Fade(c, 30), DashStyleHelper.Dot, 1);
            // Traded zones carry no label, so any label left from the entry zone is removed.
            Kill(t.Tag + "t");
            // When entry filled outside the zone, a dotted vertical connector is drawn on the
            // current bar from the nearer edge to the entry. For example, zone 100 to 102 with
            // entry 103 joins 102 to 103.
            if (!double.IsNaN(entryPx) && (entryPx > t.Top || entryPx < t.Bot))
            {
                double edge = entryPx > t.Top ? t.Top : t.Bot;
                DrawLn(t.Tag + "c", CurrentBar, edge, CurrentBar, entryPx, Fade(c, 30), DashStyleHelper.Dot, 1);
                t.HasConn = true;
            }
        }

        // Nearest level strictly between entry and target, or NaN. Checked levels are
        // the weak level, strongHi/strongLo, previous strong levels, and the
        // previous-day/week highs and lows.
        private double LevelBetween(int dir, double entry, double target, double pdh, double pdl, double pwh, double pwl)
        {
            // The half-tick margin excludes levels sitting on entry or target. For example, a long
            // from 100 to 110 with levels 103 and 105 returns 103.
            double eps = TickSize * 0.5, hit = double.NaN;
            Action<double> h = delegate(double L)
            {
                if (double.IsNaN(L)) return;
                if (!(dir == 1 ? (L > entry + eps && L < target - eps) : (L < entry - eps && L > target + eps))) return;
                if (double.IsNaN(hit) || Math.Abs(L - entry) < Math.Abs(hit - entry)) hit = L;
            };
            h(weakPx); h(strongHi); h(strongLo);
            foreach (PrevStrong p in arHi) h(p.Px);
            foreach (PrevStrong p in arLo) h(p.Px);
            h(pdh); h(pdl); h(pwh); h(pwl);
            return hit;
        }
        /// <summary>
        /// Up to two signals per bar get published slots. A zero direction marks the first slot as
        /// free, and the second slot takes the next signal. A third or later signal only bumps the
        /// count and prints a note unless HostQuiet is set.
        /// </summary>
        private void PublishSig(int dir, double e, double st, double tp, double bos, int id)
        {
            int n = (int)sigCountS[0] + 1;
            sigCountS[0] = n;
            if (sigDirS[0] == 0)
            {
                sigDirS[0] = dir; sigEntryS[0] = e; sigStopS[0] = st; sigTargetS[0] = tp;
                sigBosS[0] = bos; sigIdS[0] = id; sigEngS[0] = EngineId;
                return;
            }
            if (n > 2)
            {
                if (!HostQuiet) Print(Time[0].ToString("yyyy-MM-dd HH:mm") + "  " + Name + ": signal " + n + " on this bar has no published slot (" + (dir == 1 ? "BUY " : "SELL ") + Px(e) + ") - SigCount reads " + n + ". It is still drawn, alerted and written to the ledger.");
                return;
            }
            sig2DirS[0] = dir; sig2EntryS[0] = e; sig2StopS[0] = st; sig2TargetS[0] = tp;
            sig2BosS[0] = bos; sig2IdS[0] = id; sig2EngS[0] = EngineId;
        }

        /// <summary>
        /// The arrow tag uses the next sequence number, sigSeq + 1. Arrows sit 2 ticks beyond the
        /// bar's low or high, and labels sit 6 ticks beyond it.
        /// </summary>
        private void MarkSignal(bool isLong, string grade, string src)
        {
            string tag = "GALDALIN_A" + (sigSeq + 1);
            string txt = grade
                + (SigEngineTag && src != "" ? " " + src : "")
                + (NumberArrows ? " #" + (sigSeq + 1) : "");
            if (isLong) Draw.ArrowUp(this, tag, false, 0, Low[0] - TickOffset(2), CBull);
            else Draw.ArrowDown(this, tag, false, 0, High[0] + TickOffset(2), CBear);
            DrawTxt(tag + "t", txt, CurrentBar, isLong ? Low[0] - TickOffset(6) : High[0] + TickOffset(6),
                isLong ? CBull : CBear, fontSmall, TextAlignment.Center);
        }
        private double TickOffset(int n) { return Tick * n; }
        /// <summary>
        /// The lane is the number of open, earlier signals whose entry is within TagGap × ATR of
        /// this one. For example, with TagGap 0.5 and ATR 4, two open signals within 2 points give
        /// lane 2. The lane is 0 whenever the tag fix is off or its inputs are not positive.
        /// </summary>
        private int LaneFor(Sig g, double atrNow)
        {
            if (TagFix != GaldalinTagFix.On || TagGap <= 0 || atrNow <= 0) return 0;
            int lane = 0;
            foreach (Sig o in sigs)
                if (!o.Done && o.Seq < g.Seq && Math.Abs(o.Entry - g.Entry) < TagGap * atrNow) lane++;
            return lane;
        }

        private void DrawSigLevels(Sig g, int right, int lane)
        {
            // Each lane shifts the labels right by one block of three staggers plus 2. For
            // example, with LvlStagger 3 and lane 1, the entry label is at right + 11, the stop at
            // +14 and the target at +17.
            int shift = lane * (3 * LvlStagger + 2);
            int anchor = right + shift;
            int stopR = anchor + LvlStagger;
            int tgtR = anchor + 2 * LvlStagger;
            MediaBrush c = g.Dir > 0 ? CBull : CBear;
            // A stop of 0 or below means no stop. The stop line is then skipped and no R multiple
            // is shown.
            double stopDist = g.Sl > 0 ? Math.Abs(g.Entry - g.Sl) : 0;
            if (ShadeRisk)
            {
                if (g.Sl > 0) DrawRect(g.Tag + "RB", g.Bar, g.Entry, right, g.Sl, Brushes.Transparent, CStopLvl, 18);
                DrawRect(g.Tag + "TB", g.Bar, g.Entry, right, g.Tp, Brushes.Transparent, CTarget, 18);
            }
            DrawLn(g.Tag + "E", g.Bar, g.Entry, anchor, g.Entry, c, DashStyleHelper.Solid, 2);
            DrawTxt(g.Tag + "Et", " ENTRY  " + Px(g.Entry), anchor, g.Entry, c, fontSmall, TextAlignment.Left);
            if (g.Sl > 0)
            {
                DrawLn(g.Tag + "S", g.Bar, g.Sl, stopR, g.Sl, CStopLvl, DashStyleHelper.Dash, 1);
                DrawTxt(g.Tag + "St", " STOP   " + Px(g.Sl) + "   " + TickTxt(g.Entry, g.Sl), stopR, g.Sl, CStopLvl, fontSmall, TextAlignment.Left);
            }
            DrawLn(g.Tag + "T", g.Bar, g.Tp, tgtR, g.Tp, CTarget, DashStyleHelper.Dash, 1);
            // The R multiple is target distance over stop distance. For example, entry 100, stop
            // 98 and target 106 give 3.0R.
            DrawTxt(g.Tag + "Tt", " TARGET " + Px(g.Tp) + "   " + TickTxt(g.Entry, g.Tp) +
                (stopDist > 0 ? "  ·  " + (Math.Abs(g.Tp - g.Entry) / stopDist).ToString("0.0#") + "R" : ""),
                tgtR, g.Tp, CTarget, fontSmall, TextAlignment.Left);
        }

        /// <summary>
        /// Removes the live labels and the stop and target lines. The shade boxes and the entry
        /// line stay, ending at the exit bar, but never less than 4 bars after entry.
        /// </summary>
        private void DrawSigDone(Sig g, string outc, double R)
        {
            string[] parts = { "Et", "S", "St", "T", "Tt" };
            foreach (string s in parts) Kill(g.Tag + s);
            int end = Math.Max(g.DoneBar, g.Bar + 4);
            MediaBrush c = g.Dir > 0 ? CBull : CBear;
            if (ShadeRisk)
            {
                if (g.Sl > 0) DrawRect(g.Tag + "RB", g.Bar, g.Entry, end, g.Sl, Brushes.Transparent, CStopLvl, 14);
                DrawRect(g.Tag + "TB", g.Bar, g.Entry, end, g.Tp, Brushes.Transparent, CTarget, 14);
            }
            else { Kill(g.Tag + "RB"); Kill(g.Tag + "TB"); }
            if (ShowLevels)
                DrawLn(g.Tag + "E", g.Bar, g.Entry, end, g.Entry, Fade(c, 60), DashStyleHelper.Solid, 1);
            if (ShowOutcome && !ExecutionDisplay)
            {
                // SL and BE outcomes are labelled at the stop price, and other outcomes at the
                // target. With no stop set, the SL and BE label sits at 0.
                bool below = outc == "SL" || outc == "BE";
                MediaBrush col = outc == "TP" ? CTarget : (outc == "SL" ? CStopLvl : Fade(CTitle, 70));
                string word = outc == "TP" ? "✔" : (outc == "SL" ? "✘" : "·");
                DrawTxt(g.Tag + "O", " " + word + " " + Signed(R) + "  " + OutcomeWord(outc),
                    end, below ? g.Sl : g.Tp, col, fontSmall, TextAlignment.Left);
            }
        }
        /// <summary>
        /// Keeps the newest SignalKeep finished signals and removes older finished ones from the
        /// chart and the list. Open signals are never pruned here.
        /// </summary>
        private void PruneSigs()
        {
            int kept = 0;
            for (int i = sigs.Count - 1; i >= 0; i--)
            {
                if (!sigs[i].Done) continue;
                if (++kept <= Math.Max(0, SignalKeep)) continue;
                    KillSig(sigs[i]);
                    sigs.RemoveAt(i);
            }
        }

        private void KillSig(Sig g)
        {
            string[] parts = { "E", "Et", "S", "St", "T", "Tt", "O", "RB", "TB" };
            foreach (string p in parts) Kill(g.Tag + p);
            // Arrow tags are rebuilt from the signal's Seq, matching the sigSeq + 1 number
            // MarkSignal used.
            Kill("GALDALIN_A" + g.Seq); Kill("GALDALIN_A" + g.Seq + "t");
        }


        /// <summary>
        /// DeclutterPct is a percentage turned into a fraction threshold. At 0 or below,
        /// supply/demand zones are simply redrawn visible, and entry and traded zones are left
        /// untouched.
        /// </summary>
        private void Declutter()
        {
            double thr = DeclutterPct / 100.0;
            if (DeclutterPct <= 0)
            {
                foreach (SdZone z in sd) DrawSd(z, false);
                return;
            }

            foreach (SdZone z in sd)
            {
                // A supply/demand zone is hidden when its overlap with any entry zone, traded zone
                // or breaker reaches the threshold, as measured by OvFrac.
                bool ov = eZones.Any(e => OvFrac(z.Top, z.Bot, e.Top, e.Bot) >= thr)
                       || traded.Any(t => OvFrac(z.Top, z.Bot, t.Top, t.Bot) >= thr)
                       || breakers.Any(b => OvFrac(z.Top, z.Bot, b.Top, b.Bot) >= thr);
                DrawSd(z, ov);
            }

            for (int i = 0; i < eZones.Count; i++)
            {
                EZone a = eZones[i];
                bool ov = false;
                for (int j = i + 1; j < eZones.Count && !ov; j++)
                {
                    // A zone that owns a live setup is never hidden because of a later zone that
                    // has none.
                    if (setups.Any(s => s.ZoneTag == a.Tag) && !setups.Any(s => s.ZoneTag == eZones[j].Tag)) continue;
                    if (OvFrac(a.Top, a.Bot, eZones[j].Top, eZones[j].Bot) >= thr)
                        if (OvTime(a.Left, CurrentBar + 3, eZones[j].Left, CurrentBar + 3) >= thr) ov = true;
                }
                if (!ov) DrawEZone(a, CurrentBar + 3, 16);
                else if (HideOverlap) KillZone(a.Tag);
                else DrawEZone(a, CurrentBar + 3, 0);
            }

            for (int i = 0; i < traded.Count; i++)
            {
                TZone a = traded[i];
                bool ov = false;
                foreach (EZone e in eZones)
                    if (OvFrac(a.Top, a.Bot, e.Top, e.Bot) >= thr && OvTime(a.Left, a.Right, e.Left, CurrentBar + 3) >= thr) { ov = true; break; }
                for (int j = i + 1; j < traded.Count && !ov; j++)
                    if (OvFrac(a.Top, a.Bot, traded[j].Top, traded[j].Bot) >= thr && OvTime(a.Left, a.Right, traded[j].Left, traded[j].Right) >= thr) ov = true;
                // Overlapped traded zones are only removed, together with their connector, when
                // HideOverlap is on. Otherwise they are left as drawn.
                if (ov && HideOverlap) { KillZone(a.Tag); Kill(a.Tag + "c"); }
            }
        }
    }
}
