/*
 * Folds one-minute bars into three session windows, each tracked as a running high and low, and
 * into a per-trade-date VWAP. It also classifies the market regime, scores signals against a
 * five-factor checklist, and keeps bounded lists of follow-ups and shadow trades whose evictions
 * are logged as events. OnStateChange sets defaults and adds seven extra data series in a fixed
 * order, storing each index in an S_ field. Once data loads it builds indicators, time zones,
 * fonts, a config hash and file paths. Session state must be stepped in bar order: StepWin
 * publishes a finished window before it starts a new one, and WinPos and WinLive read only the
 * published F fields for the current trade date. The drawing helpers route every Draw call through
 * RememberDrawing, turning absolute bar indices into bars-ago and clamping left edges with
 * SafeBar.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class PFXSLM : Indicator
    {
        #region SWEEP CONTEXT LOOKBACK
        /// <summary>
        /// Walks sweeps from newest to oldest and uses the first one that qualifies. It orders the
        /// sweep, ChoCH and gap bars into a sequence string and reports how many bars the sweep
        /// came before the ChoCH.
        /// </summary>
        private void SweepContext(int dir, int chochBar, int gapBar, out string seq, out int toChoch, out int cnt)
        {
            // These defaults are what the caller gets when no sweep qualifies.
            seq = "None"; toChoch = int.MinValue; cnt = -1;
            for (int k = sweeps.Count - 1; k >= 0; k--)
            {
                SweepRec s = sweeps[k];
                // Only sweeps on the side opposite the signal count, and only those no later than
                // the current bar and at most SweepLook bars before the ChoCH bar.
                if (s.Side != -dir || s.Bar > CurrentBar || s.Bar < chochBar - SweepLook) continue;
                List<KeyValuePair<int, string>> ev = new List<KeyValuePair<int, string>>
                    { new KeyValuePair<int, string>(s.Bar, "Sweep"), new KeyValuePair<int, string>(chochBar, "ChoCH"), new KeyValuePair<int, string>(gapBar, "Gap") };
                // OrderBy is a stable sort, so events on the same bar keep the order Sweep, ChoCH,
                // Gap.
                ev = ev.OrderBy(e => e.Key).ToList();
                StringBuilder sb = new StringBuilder(ev[0].Value);
                for (int i = 1; i < ev.Count; i++)
                    sb.Append(ev[i].Key == ev[i - 1].Key ? "=" : ">").Append(ev[i].Value);
                // Example: a sweep on bar 100 with the ChoCH and the gap both on bar 105 gives
                // "Sweep>ChoCH=Gap" and toChoch 5.
                seq = sb.ToString(); toChoch = chochBar - s.Bar; cnt = s.Cnt;
                return;
            }
        }
        #endregion

        #region SESSION MACHINE
        /// <summary>
        /// Windows are minutes of the day. When Start is not below End the window wraps past
        /// midnight, so with Start 1080 and End 570, minute 60 is inside. With Start equal to End
        /// every minute is inside.
        /// </summary>
        private static bool InWin(SessWin w, int m) { return w.Start < w.End ? m >= w.Start && m < w.End : m >= w.Start || m < w.End; }
        /// <summary>
        /// For a wrapping window with Start 1080 and End 570, the length is 1440 - 1080 + 570 = 930
        /// minutes.
        /// </summary>
        private static int WinLen(SessWin w) { return w.Start < w.End ? w.End - w.Start : 1440 - w.Start + w.End; }
        /// <summary>
        /// Adding 1440 keeps the offset non-negative for minutes after midnight: with Start 1080,
        /// minute 60 gives (60 - 1080 + 1440) % 1440 = 420.
        /// </summary>
        private static int MinsInto(SessWin w, int m) { return (m - w.Start + 1440) % 1440; }

        /// <summary>
        /// Advances one window by one minute bar, where m is the bar's open minute and trade is its
        /// trade date.
        /// </summary>
        private void StepWin(SessWin w, int m, DateTime t, DateTime trade, bool seenBefore, double hi, double lo)
        {
            bool inW = InWin(w, m);
            // A window being built is closed first when the bar falls outside it or a new trade
            // date starts, so the next build never mixes two days.
            if (w.Building && (!inW || trade != w.TradeDate)) FinishWin(w);
            // Once a window is finished for this trade date, later bars inside it must not start a
            // second build.
            if (inW && !w.Building && w.FTradeDate == trade) return; // hold until the date rolls
            if (!inW) return;
            if (!w.Building)
            {
                w.Building = true; w.TradeDate = trade; w.H = hi; w.L = lo; w.Bars = 0; w.Gapped = false;
                // Stores the primary-series bar index one past the current one; the drawing code
                // later uses it as the left edge of the window's lines.
                w.From = CurrentBars[0] + 1;
                // A window counts as anchored only if an earlier minute bar was already seen and
                // the build began within its first five minutes, so a window joined partway
                // through is never anchored.
                w.Anchored = seenBefore && MinsInto(w, m) < 5;
            }
            else if ((t - w.LastT).TotalMinutes > Math.Max(5, WinLen(w) / 10)) w.Gapped = true;
            w.H = Math.Max(w.H, hi); w.L = Math.Min(w.L, lo);
            w.Bars++; w.LastMin = m; w.LastT = t;
            // Finishing on the window's last minute publishes its levels right away instead of
            // waiting for the next bar outside it.
            if (MinsInto(w, m) == WinLen(w) - 1) FinishWin(w);
        }

        private void FinishWin(SessWin w)
        {
            w.Building = false;
            // The result is valid only if the window was anchored, had no gap, its last bar fell
            // in the final five minutes, and it had bars for at least half its minutes. Example: a
            // 60-minute window with 30 bars ending at minute 57 passes.
            w.Ok = w.Anchored && !w.Gapped && MinsInto(w, w.LastMin) >= WinLen(w) - 5
                && w.Bars * 2 >= WinLen(w);
            // The published F copies stay stable while the next day's build overwrites the working
            // fields.
            w.FH = w.H; w.FL = w.L; w.FFrom = w.From; w.FTradeDate = w.TradeDate;
        }

        private string WinPos(SessWin w, double px)
        {
            // A build for today reports Forming; a failed or stale window reports NA. A price
            // equal to the high or low counts as Inside.
            if (w.Building && w.TradeDate == curTradeDate) return "Forming";
            if (!w.Ok || w.FTradeDate != curTradeDate) return "NA";
            return px > w.FH ? "Above" : px < w.FL ? "Below" : "Inside";
        }

        private bool WinLive(SessWin w) { return !w.Building && w.Ok && w.FTradeDate == curTradeDate; }

        // Session date: opens from 18:00 NY on belong to the next day.
        private static DateTime TradeDateOf(DateTime nyOpen)
        {
            // An open at 18:00 NY or later belongs to the next calendar date, while 17:59 stays on
            // the same date.
            return nyOpen.Hour * 60 + nyOpen.Minute < 18 * 60 ? nyOpen.Date : nyOpen.Date.AddDays(1);
        }

        /// <summary>
        /// Folds every minute bar that closed at or before the primary bar's close, so session
        /// state is current at that close. It then closes windows whose time has passed even if no
        /// later minute bar has arrived. m1Done is shared with StepSessionsM1, so each minute bar
        /// is folded only once.
        /// </summary>
        private void CatchUpM1()
        {
            if (!ctxOn || S_M1 < 0 || S_M1 >= BarsArray.Length) return;
            Bars m1 = BarsArray[S_M1];
            DateTime headClose = Time[0];
            while (m1Done + 1 < m1.Count && m1.GetTime(m1Done + 1) <= headClose)
                FoldM1(m1, ++m1Done);
            DateTime closeNy;
            try { closeNy = ToZone(headClose, nyTz); }
            catch { return; }
            SessWin[] ws = { sOn, sOr, sIb };
            for (int i = 0; i < ws.Length; i++)
            {
                SessWin w = ws[i];
                if (w.Building && WindowOver(w, closeNy)) FinishWin(w);
            }
        }

        /// <summary>
        /// Treats the minute before the close as the open of the last minute bar. A later trade
        /// date means the window is over and an earlier one means it is not. On the same date it is
        /// over once that minute is outside the window or is its final minute.
        /// </summary>
        private static bool WindowOver(SessWin w, DateTime closeNy)
        {
            DateTime open = closeNy.AddMinutes(-1);
            DateTime td = TradeDateOf(open);
            if (td != w.TradeDate) return td > w.TradeDate;
            int m = open.Hour * 60 + open.Minute;
            return !InWin(w, m) || MinsInto(w, m) == WinLen(w) - 1;
        }

        /// <summary>
        /// Catches the fold up to the minute series' own current bar, using the same m1Done cursor
        /// as CatchUpM1.
        /// </summary>
        private void StepSessionsM1()
        {
            Bars m1 = BarsArray[S_M1];
            while (m1Done < CurrentBars[S_M1]) FoldM1(m1, ++m1Done);
        }

        private void FoldM1(Bars b, int i)
        {
            StepSessionsAt(b.GetTime(i), b.GetHigh(i), b.GetLow(i), b.GetClose(i), b.GetVolume(i));
        }

        /// <summary>
        /// Bar times are close times, so the open of a one-minute bar is one minute earlier. That
        /// open minute decides window membership and the trade date.
        /// </summary>
        private void StepSessionsAt(DateTime closeTime, double high, double low, double close, double volume)
        {
            DateTime closeNy;
            try { closeNy = ToZone(closeTime, nyTz); }
            catch { sessBad = true; return; }
            DateTime openNy = closeNy.AddMinutes(-1);
            int openMin = openNy.Hour * 60 + openNy.Minute;
            DateTime td = TradeDateOf(openNy);
            // Read before m1Seen is set, so the very first minute bar can never anchor a window or
            // the VWAP.
            bool seenBefore = m1Seen;
            StepWin(sOn, openMin, openNy, td, seenBefore, high, low);
            StepWin(sOr, openMin, openNy, td, seenBefore, high, low);
            StepWin(sIb, openMin, openNy, td, seenBefore, high, low);
            if (td != vwapDate)
            {
                vwapDate = td; vPV = 0; vV = 0;
                // The VWAP restarts on each trade date. It counts as valid only if the restart
                // came from a bar within the first five minutes of the overnight window and
                // earlier data existed.
                vwapOk = seenBefore && InWin(sOn, openMin) && MinsInto(sOn, openMin) < 5;
            }
            else if (seenBefore && (openNy - lastM1Ny).TotalMinutes > 60) vwapOk = false;
            // Accumulates typical price times volume; SessVwap later divides this by total volume.
            vPV += (high + low + close) / 3 * volume; vV += volume;
            lastM1Ny = openNy; m1Seen = true;
        }

        private string SessPhase(int openMin)
        {
            // The checks are ordered, so if windows overlap the overnight window wins, then the
            // opening range, then the initial balance.
            return InWin(sOn, openMin) ? "Overnight"
                : InWin(sOr, openMin) ? "OpeningRange"
                : InWin(sIb, openMin) ? "InitialBalance" : "Day";
        }

        /// <summary>
        /// Draws each live window's published high and low as dashed lines from its start bar to
        /// three bars past the current bar, with a price label at the right end. A window that is
        /// not live has its four tagged objects removed.
        /// </summary>
        private void DrawSessMap()
        {
            foreach (SessWin w in new[] { sOn, sOr, sIb })
            {
                string tg = "GALDALIN_SS" + w.Name;
                if (!WinLive(w))
                {
                    Kill(tg + "H"); Kill(tg + "Ht"); Kill(tg + "L"); Kill(tg + "Lt");
                    continue;
                }
                Brush c = Fade(CStruct, 45);
                DrawLn(tg + "H", w.FFrom, w.FH, CurrentBar + 3, w.FH, c, DashStyleHelper.Dash, 1);
                DrawLn(tg + "L", w.FFrom, w.FL, CurrentBar + 3, w.FL, c, DashStyleHelper.Dash, 1);
                DrawTxt(tg + "Ht", w.Name + "H " + Px(w.FH), CurrentBar + 3, w.FH, Fade(CStruct, 25), fontSmall, TextAlignment.Left);
                DrawTxt(tg + "Lt", w.Name + "L " + Px(w.FL), CurrentBar + 3, w.FL, Fade(CStruct, 25), fontSmall, TextAlignment.Left);
            }
        }
        #endregion

        #region CONTEXT LAYERS
        /// <summary>
        /// True range of bar i uses the previous bar's close at i + 1, so it needs one bar of
        /// history beyond i.
        /// </summary>
        private double TrAt(int i) { return Math.Max(High[i], Close[i + 1]) - Math.Min(Low[i], Close[i + 1]); }

        /// <summary>
        /// Returns the regime as trend/volatility text. er is the net close change over ErLen bars
        /// divided by the sum of absolute bar changes. Example: closes 12, 10, 11, 10 (newest
        /// first) with ErLen 3 give changes 2 + 1 + 1 = 4 and a net change of 2, so er = 0.5 and
        /// the trend part is Trend.
        /// </summary>
        private string Regime(out double er, out double vr)
        {
            er = double.NaN; vr = double.NaN;
            if (CurrentBar < TrSlow + 1) return "NA";
            double abs = 0;
            for (int i = 0; i < ErLen; i++) abs += Math.Abs(Close[i] - Close[i + 1]);
            // Perfectly flat closes give a zero sum, which sets er to 0 and so classifies as
            // Range.
            er = abs > 0 ? Math.Abs(Close[0] - Close[ErLen]) / abs : 0;
            double fast = 0, slow = 0;
            for (int i = 0; i < TrSlow; i++)
            {
                double t = TrAt(i); slow += t;
                if (i < TrFast) fast += t;
            }
            // vr is the mean true range over TrFast bars divided by the mean over TrSlow bars. A
            // fast mean of 3 against a slow mean of 2 gives 1.5, which is Expansion.
            vr = slow > 0 ? (fast / TrFast) / (slow / TrSlow) : double.NaN;
            string trend = er >= 0.3 ? "Trend" : "Range";
            string exp = double.IsNaN(vr) ? "NA" : vr >= 1.2 ? "Expansion" : vr <= 0.8 ? "Compression" : "Normal";
            return trend + "/" + exp;
        }

        private double SessVwap()
        {
            // Returns NaN unless the VWAP is valid, belongs to the current trade date and has
            // volume behind it.
            return vwapOk && vwapDate == curTradeDate && vV > 0 ? vPV / vV : double.NaN;
        }

        private double AnchoredVwap(int fromBar)
        {
            // Sums bars from fromBar up to the current bar, at most ChochVwapCap + 1 bars. If
            // fromBar is after the current bar, n is negative, the loop never runs and the result
            // is NaN.
            double pv = 0, v = 0; int n = Math.Min(CurrentBar - fromBar, ChochVwapCap);
            for (int i = n; i >= 0; i--) { pv += (High[i] + Low[i] + Close[i]) / 3 * Volume[i]; v += Volume[i]; }
            return v > 0 ? pv / v : double.NaN;
        }

        private static double SideDist(int dir, double entry, double vwap, double a)
        {
            // Signed distance from the VWAP in units of a, positive on the direction's side.
            // Example: dir 1, entry 105, vwap 100 and a 2 give 2.5.
            return double.IsNaN(vwap) || a <= 0 ? double.NaN : dir * (entry - vwap) / a;
        }
        #endregion

        #region CHECKLIST AND SHADOW
        /// <summary>
        /// Turns a tri-state factor into text: positive gives "1", negative "0", zero "na".
        /// </summary>
        private static string Mark(int v) { return v > 0 ? "1" : v < 0 ? "0" : "na"; }

        /// <summary>
        /// Each factor is +1 for pass, -1 for fail and 0 for not applicable. The factors are bias
        /// agreement, zone height in ATR units, an untested zone, gap timing, and room to the
        /// target.
        /// </summary>
        private void Checklist(Sig g, Setup s, double a)
        {
            int f1 = g.GateReady ? (g.GateBias == g.Dir ? 1 : -1) : 0;
            int f2 = a > 0 ? ((s.Top - s.Bot) / a >= CheckDispAtr ? 1 : -1) : 0;
            int f3 = g.ZoneTested ? -1 : 1;
            int f4 = Math.Abs(g.GapTimingBars) <= CheckTimingBars ? 1 : -1;
            // Room is not applicable when the obstacle count is negative or the kind is NA or
            // ClearPartial. Clear passes, and any other kind passes only if RoomR reaches
            // CheckRoomR.
            int f5 = g.Obstacles < 0 || g.RoomKind == "NA" || g.RoomKind == "ClearPartial" ? 0
                : g.RoomKind == "Clear" ? 1 : g.RoomR >= CheckRoomR ? 1 : -1;
            int[] fs = { f1, f2, f3, f4, f5 };
            int pass = 0, scored = 0, na = 0;
            foreach (int f in fs) { if (f == 0) { na++; continue; } scored++; if (f > 0) pass++; }
            // Example: factors 1, -1, 1, 0, 1 give "3/4 (1 n/a)" and CheckWhy
            // "htf=1;disp=0;fresh=1;timing=na;room=1".
            g.Checklist = pass + "/" + scored + (na > 0 ? " (" + na + " n/a)" : "");
            g.CheckWhy = "htf=" + Mark(f1) + ";disp=" + Mark(f2) + ";fresh=" + Mark(f3) + ";timing=" + Mark(f4) + ";room=" + Mark(f5);
        }

        private void StartFollow(int setupId, int dir, double top, double bot, string source)
        {
            if (!EventsEligible()) return;
            follows.Add(new Follow { SetupId = setupId, Dir = dir, Top = top, Bot = bot,
                From = CurrentBar, Source = source, Origin = Rt });
            // The list holds at most 200 entries; the oldest is dropped first, with a censored
            // event logged for it.
            while (follows.Count > 200) { CensorFollow(follows[0], "Evicted"); evEvicted++; follows.RemoveAt(0); }
        }

        private void CensorFollow(Follow f, string why)
        {
            // evCensored rises only when Enqueue reports the row was accepted. The bar count is
            // measured from nowBar.
            if (Enqueue(NamedRow("FollowUp", "Censored-" + why, f.SetupId, "", f.Dir, new Dictionary<string, string>
                { { "FollowSource", f.Source }, { "FollowBars", (nowBar - f.From).ToString(CultureInfo.InvariantCulture) }, { "OriginRealtime", f.Origin ? "1" : "0" } })))
                evCensored++;
        }

        private void StepFollows()
        {
            // Iterating backwards keeps the remaining indices valid while RemoveAt deletes
            // resolved entries.
            for (int i = follows.Count - 1; i >= 0; i--)
            {
                Follow f = follows[i];
                // A follow-up is never resolved on the bar it started.
                if (CurrentBar <= f.From) continue;
                bool reclaim = f.Dir == 1 ? Close[0] > f.Bot : Close[0] < f.Top;
                int bars = CurrentBar - f.From;
                // Resolves as Reclaim when the close crosses back past the zone edge. Otherwise it
                // resolves as Acceptance after FollowBars bars.
                if (!(reclaim || bars >= FollowBars)) continue;
                if (EventsEligible())
                    Enqueue(NamedRow("FollowUp", reclaim ? "Reclaim" : "Acceptance", f.SetupId, "", f.Dir,
                        new Dictionary<string, string> { { "FollowSource", f.Source }, { "FollowBars", bars.ToString(CultureInfo.InvariantCulture) } }));
                // Removed even when events are not eligible, so a resolved follow-up is never
                // looked at again.
                follows.RemoveAt(i);
            }
        }

        /// <summary>
        /// Records a shadow trade that is not taken, with its stop and its target rounded to the
        /// tick. Example: a long entry at 100 with r 2 and TpRunR 1.1 gives a target of 102.2.
        /// </summary>
        private void AddShadow(Setup s, double entPx, double stp, double r, string why)
        {
            if (!EventsEligible() || r <= 0) return;
            Sig g = new Sig
            {
                OriginRealtime = Rt, Dir = s.Dir, Bar = CurrentBar, Bos = s.Push, Entry = entPx,
                Sl = Instrument.MasterInstrument.RoundToTickSize(stp),
                Tp = Instrument.MasterInstrument.RoundToTickSize(s.Dir == 1 ? entPx + TpRunR * r : entPx - TpRunR * r),
                Time = Time[0], SetupId = s.Id, ShadowReason = why
            };
            shadows.Add(g);
            // Drops the oldest entries first. evEvicted counts every drop, while evCensored counts
            // only drops whose event Event reports as written.
            while (shadows.Count > ShadowMax)
            {
                if (Event("Censored", "Evicted", null, shadows[0], atr[0])) evCensored++;
                evEvicted++;
                shadows.RemoveAt(0);
            }
        }
        #endregion

        #region LIFECYCLE
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = "GALDALIN Structure & Liquidity Model " + Version + " (detection Pine " + PineRef + ", risk " + RiskRef + "). Signals, levels, context, alerts, forward-test ledger. No orders.";
                Name = "GALDALIN SLM";
                // Logic runs once per closed primary bar, not on every tick.
                Calculate = Calculate.OnBarClose;
                ResultPills = true;
                TradeLinks = true;
                ContextRadiusTicks = 0;
                ReviewChart = true;
                PanelDetails = true;
                PanelTextSize = 12;
                ChartLabelSize = 11;
                IsOverlay = true;
                DisplayInDataBox = false;
                DrawOnPricePanel = true;
                PaintPriceMarkers = false;
                IsSuspendedWhileInactive = false;
                // Keeps the whole history reachable, since values are read back by arbitrary
                // bars-ago offsets.
                MaximumBarsLookBack = MaximumBarsLookBack.Infinite;
                SigStructLiq = true;
                SwingLen = 10;
                UseClose = true;
                RequireChoch = true;
                FvgBack = 10;
                FvgWindow = 12;
                FvgMinAtr = 0.7;
                FvgMaxAtr = 3;
                AtrLen = 14;
                SetupExpiry = 40;
                RetracePct = 60;
                EntryMode = GaldalinEntryMode.ConfirmationClose;
                UseBiasGate = false;
                BiasGateTf = 60;
                BiasGateEma = 50;
                TpRunR = 1.1;
                MinRTicks = 20;
                UseStructFilter = false;
                RunBE = false;
                RiskPct = 1;
                AccountSize = 0;
                UseFlat = false;
                FlatHourNy = 15;
                FlatMinuteNy = 55;
                ShowShelves = true;
                ShelfMinCnt = 2;
                SweepEqTol = 0.15;
                SweepMaxAge = 200;
                ExcludeTestedZones = true;
                ShowSd = true;
                SdStrong = true;
                SdBroken = GaldalinSdBroken.KeepAsBreaker;
                ShowKeyLvls = true;
                ShowPD = true;
                ShowPW = true;
                ShowMid = true;
                ShowNyO = false;
                ShowEq = true;
                ShowZones = true;
                ShowStruct = true;
                StructKeep = 2;
                ShowStrong = true;
                ShowPrevStrong = true;
                ShowWeak = true;
                ShowLevels = true;
                KeepLevels = true;
                LvlBars = 30;
                LvlStagger = 4;
                SignalKeep = 8;
                ShadeRisk = true;
                ShowOutcome = true;
                DeclutterPct = 75;
                HideOverlap = true;
                SigEngineTag = true;
                TxtSize = GaldalinTextSize.Normal;
                TagFix = GaldalinTagFix.On;
                TagGap = 0.65;
                ShowPanel = true;
                ShowBias = true;
                BiasTf1 = 15;
                BiasTf2 = 60;
                BiasTf3 = 240;
                BiasEma = 50;
                PanelPos = GaldalinPanelPos.BottomRight;
                AlertOn = true;
                AlertSound = "Alert1.wav";
                AlertRearmSec = 10;
                ApproachAtr = 0.5;
                ShowSessMap = false;
                NumberArrows = false;
                InspectSignal = 0;
                ShowVwap = false;
                SameBar = GaldalinSlmSameBar.Stop;
                TimeExit = false;
                TimeExitBars = 60;
                UseSession = false;
                SessionTz = GaldalinSlmSessTz.NewYork;
                SessionStart = 8;
                SessionEnd = 17;
                TelegramOn = false;
                TelegramBotToken = "";
                TelegramChatId = "";
                CBull = Hex("#6FA8DC");
                CBear = Hex("#E8E2D5");
                CBearZone = Hex("#7B8B9A");
                CShort = Hex("#E8836B");
                CDead = Hex("#6B7280");
                CStruct = Hex("#9AA0A6");
                CStopLvl = Hex("#A89684");
                CTitle = Hex("#6D8CCD");
                CTarget = Hex("#7FBF8F");
                LedgerOn = false;
                LedgerStart = new DateTime(2026, 9, 8);
                LedgerName = "chart";
                LedgerHistorical = false;
            }
            else if (State == State.Configure)
            {
                // Any primary series that is not minute-based is rejected before data series are
                // added.
                if (BarsPeriod.BarsPeriodType != BarsPeriodType.Minute)
                    throw new InvalidOperationException("GALDALIN requires minute bars.");
                // Series indices follow the order of the AddDataSeries calls, with the primary
                // series at 0, so moving any call shifts every later S_ index.
                int n = 0;
                AddDataSeries(BarsPeriodType.Day, 1); S_DAY = ++n;
                AddDataSeries(BarsPeriodType.Week, 1); S_WEEK = ++n;
                AddDataSeries(BarsPeriodType.Minute, BiasTf1); S_B1 = ++n;
                AddDataSeries(BarsPeriodType.Minute, BiasTf2); S_B2 = ++n;
                AddDataSeries(BarsPeriodType.Minute, BiasTf3); S_B3 = ++n;
                // The gate series never uses a shorter period than the primary chart.
                AddDataSeries(BarsPeriodType.Minute, Math.Max(BiasGateTf, BarsPeriod.Value)); S_GATE = ++n;
                AddDataSeries(BarsPeriodType.Minute, 1); S_M1 = ++n;
            }
            else if (State == State.DataLoaded)
            {
                atr = ATR(AtrLen);
                sigDirS = new Series<double>(this);
                sigEntryS = new Series<double>(this);
                sigStopS = new Series<double>(this);
                sigTargetS = new Series<double>(this);
                sig2DirS = new Series<double>(this);
                sig2EntryS = new Series<double>(this);
                sig2StopS = new Series<double>(this);
                sig2TargetS = new Series<double>(this);
                sigCountS = new Series<double>(this);
                sigBosS = new Series<double>(this);
                sig2BosS = new Series<double>(this);
                sigIdS = new Series<double>(this);
                sig2IdS = new Series<double>(this);
                sigEngS = new Series<double>(this);
                sig2EngS = new Series<double>(this);
                liveStageS = new Series<double>(this);
                liveFlatS = new Series<double>(this);
                if (S_B1 >= 0)
                {
                    emaB1 = EMA(BarsArray[S_B1], BiasEma);
                    emaB2 = EMA(BarsArray[S_B2], BiasEma);
                    emaB3 = EMA(BarsArray[S_B3], BiasEma);
                }
                if (S_GATE >= 0) emaGate = EMA(BarsArray[S_GATE], BiasGateEma);
                // The primary series plus the seven added ones make eight; a smaller count is
                // reported in the output window.
                if (BarsArray.Length < 8)
                    Print("GALDALIN SLM: ⚠ expected 8 data series, got " + BarsArray.Length + " - reads will point at the wrong timeframe. The host's AddDataSeries conditions no longer match the indicator's.");
                else
                    Print("GALDALIN SLM " + Version + ": 7 added series" + (NeedDayWeek ? " day+week" : "") + (NeedBias ? " bias3" : "") + (NeedGate ? " gate" : "") + (NeedM1 ? " M1" : ""));
                nyTz = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                // ctxOn decides whether CatchUpM1 does any session work at all.
                ctxOn = LedgerOn || ShowPanel || ShowSessMap || ShowVwap || InspectSignal > 0;
                using (SHA256 sha = SHA256.Create())
                    cfgHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ConfigText()))).Replace("-", "").Substring(0, 12);
                ukTz = TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time");
                // Font sizes are Tiny 8, Small 10, Normal 12, Large 14 and 16 otherwise. The small
                // font is two points smaller, but never below 7.
                int size = TxtSize == GaldalinTextSize.Tiny ? 8 : TxtSize == GaldalinTextSize.Small ? 10 : TxtSize == GaldalinTextSize.Normal ? 12 : TxtSize == GaldalinTextSize.Large ? 14 : 16;
                fontMain = new SimpleFont("Segoe UI", size);
                fontSmall = new SimpleFont("Segoe UI", Math.Max(7, size - 2));
                string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "GALDALIN");
                // A failure to create the folder is ignored here.
                try { Directory.CreateDirectory(dir); } catch { }
                // Safe swaps characters that are invalid in file names for underscores before the
                // ledger name becomes part of the path.
                ledgerPath = Path.Combine(dir, "SLM_" + Instrument.MasterInstrument.Name + "_" + Safe(LedgerName) + "_" + BarsPeriod.Value + "m_" + auditRunId + ".csv");
                eventsPath = Path.Combine(dir, "SLM_" + Instrument.MasterInstrument.Name + "_" + Safe(LedgerName) + "_" + BarsPeriod.Value + "m_events_" + auditRunId + ".csv");
            }
            else if (State == State.Terminated)
            {
                ReleaseDisplay();
                // The run is finished only if at least one bar was processed and a ledger or
                // events path was set.
                if (nowBar >= 0 && (eventsPath != null || ledgerPath != null)) FinishRun();
            }
        }
        #endregion

        #region DRAWING HELPERS
        /// <summary>
        /// Freezing makes the brush read-only, so it can be shared across threads.
        /// </summary>
        private static Brush Hex(string h)
        {
            SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h));
            b.Freeze();
            return b;
        }

        private static Brush Fade(Brush b, int pineTransp)
        {
            SolidColorBrush s = b as SolidColorBrush;
            if (s == null) return b;
            // pineTransp is a transparency from 0 to 100 that becomes an alpha value: 45 gives
            // round(140.25) = 140 and 25 gives 191. Any brush that is not a solid colour is
            // returned unchanged.
            SolidColorBrush f = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255d * (100 - pineTransp) / 100d), s.Color.R, s.Color.G, s.Color.B));
            f.Freeze();
            return f;
        }

        private static string Safe(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        private string Px(double v) { return Instrument.MasterInstrument.FormatPrice(Instrument.MasterInstrument.RoundToTickSize(v), true); }
        /// <summary>
        /// Turns an absolute bar index into the bars-ago offset that Draw methods expect.
        /// </summary>
        private int Ago(int bar) { return CurrentBar - bar; }
        /// <summary>
        /// Clamps a left edge to at most SafeBack bars back. Example: with CurrentBar 1000 and
        /// SafeBack 500, bar 300 becomes 500.
        /// </summary>
        private int SafeBar(int b) { return Math.Max(b, CurrentBar - SafeBack); }
        private bool Rt { get { return State == State.Realtime; } }

        private void DrawRect(string tag, int leftBar, double top, int rightBar, double bot, Brush border, Brush fill, int fillOpacity)
        {
            // The Draw call is wrapped in a deferred action handed to RememberDrawing together
            // with the tag, kind 0, the right bar and the price span.
            RememberDrawing(tag, 0, rightBar, top, bot, () =>
                Draw.Rectangle(this, tag, false, Ago(SafeBar(leftBar)), top, Ago(rightBar), bot, border, fill, fillOpacity), null, null);
        }

        private void DrawRectDash(string tag, int leftBar, double top, int rightBar, double bot, Brush border, Brush fill, int fillOpacity, DashStyleHelper dash)
        {
            if (dash == DashStyleHelper.Solid) { DrawRect(tag, leftBar, top, rightBar, bot, border, fill, fillOpacity); return; }
            RememberDrawing(tag, 0, rightBar, top, bot, () =>
            {
                Rectangle r = Draw.Rectangle(this, tag, false, Ago(SafeBar(leftBar)), top, Ago(rightBar), bot, border, fill, fillOpacity);
                // When an object comes back, its outline is restyled with the requested dash after
                // creation.
                if (r != null) r.OutlineStroke = new Stroke(border, dash, 1f);
            }, null, null);
        }

        private void DrawLn(string tag, int leftBar, double y1, int rightBar, double y2, Brush b, DashStyleHelper st, int w)
        {
            RememberDrawing(tag, 0, rightBar, y1, y2, () =>
                Draw.Line(this, tag, false, Ago(SafeBar(leftBar)), y1, Ago(rightBar), y2, b, st, w), null, null);
        }

        private void DrawTxt(string tag, string txt, int bar, double y, Brush b, SimpleFont f, TextAlignment al)
        {
            // Left-aligned text placed past the current bar is recorded as kind 2 with its text
            // and brush and no draw action. All other text goes through a kind 1 Draw.Text action.
            if (bar > CurrentBar && al == TextAlignment.Left) { RememberDrawing(tag, 2, bar, y, y, null, txt, b); return; }
            RememberDrawing(tag, 1, bar, y, y, () =>
                Draw.Text(this, tag, false, txt, Ago(SafeBar(bar)), y, 0, b, f, al, Brushes.Transparent, Brushes.Transparent, 0), null, null);
        }

        private void Kill(string tag)
        {
            // The tag is removed from the remembered drawings as well as the chart, so it is not
            // recreated.
            displayDrawings.Remove(tag);
            RemoveDrawObject(tag);
        }

        /// <summary>
        /// Example: a distance of 2.5 with a Tick of 0.25 gives "10t".
        /// </summary>
        private string TickTxt(double a, double b) { return ((int)Math.Round(Math.Abs(a - b) / Tick)) + "t"; }

        /// <summary>
        /// Example: 1.5 gives "+1.5R" and -0.25 gives "-0.25R".
        /// </summary>
        private static string Signed(double v) { return (v >= 0 ? "+" : "") + v.ToString("0.0#") + "R"; }

        private static string OutcomeWord(string o)
        {
            // Outcome codes that are not listed are returned as they are.
            switch (o)
            {
                case "TP": return "target";
                case "SL": return "stop";
                case "BE": return "break-even";
                case "TIME": return "time exit";
                case "EOD": return "end of day";
                default: return o;
            }
        }

        private void KillZone(string tag)
        {
            // Removes the zone's base tag together with its "m" and "t" companion tags.
            Kill(tag); Kill(tag + "m"); Kill(tag + "t");
        }
        #endregion
    }
}
