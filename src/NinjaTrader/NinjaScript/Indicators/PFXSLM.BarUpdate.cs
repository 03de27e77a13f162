/*
 * Runs the per-bar logic of a chart indicator that looks for structure-break, fair-value-gap and
 * retest trade setups. On secondary series it only caches completed bars and, for the M1 series,
 * steps the session context. On the primary series it follows a fixed order: reset the output
 * series and pass the warm-up checks; derive the New York clock and the end-of-day flat window;
 * update swing pivots, liquidity pools, sweeps, breaks and strong/weak levels; arm, hold, kill or
 * trigger gap setups; then step the outcomes of live signals and counterfactual shadows, issue
 * alerts, redraw and flush events. Setup, signal, pool and zone lists are fields that persist from
 * bar to bar, so each stage works on what earlier bars left behind.
 */
#region Using declarations
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	// GALDALIN SLM - Stop-Loss Model.
	// Structural liq sweep + ChoCH -> FVG -> retest setups, with signal outcomes,
	// counterfactual shadows and event logging.
	public partial class PFXSLM : Indicator
	{
		protected override void OnBarUpdate()
		{
			// secondary series: cache completed bars; M1 drives the session context
			if (BarsInProgress != 0)
			{
				// Secondary-series calls return here, so pivots, setups and signals are evaluated
				// only on primary bars.
				CacheCompleted(BarsInProgress);
				if (ctxOn && BarsInProgress == S_M1) StepSessionsM1();
				return;
			}
			LastCalculatedBar = CurrentBar;
			LastCalculatedTime = Time[0];
			// nowT and nowBar are set before any helper below is called, so those helpers see the
			// current primary bar.
			nowT = Time[0];
			nowBar = CurrentBar;
			CatchUpM1();
			// The exported per-bar series are zeroed before the warm-up and ATR exits, so a bar
			// that leaves early still carries zeros rather than unset values.
			sigDirS[0]  = 0; sigEntryS[0] = 0; sigStopS[0] = 0; sigTargetS[0] = 0;
			sig2DirS[0] = 0; sig2EntryS[0] = 0; sig2StopS[0] = 0; sig2TargetS[0] = 0;
			sigCountS[0] = 0; sigBosS[0] = 0; sig2BosS[0] = 0; sigIdS[0] = 0; sig2IdS[0] = 0;
			sigEngS[0] = 0; sig2EngS[0] = 0;
			// Holds the stage carried over from the previous bar until it is recomputed near the
			// end of this method.
			liveStageS[0] = liveStage;
			liveFlatS[0] = 0;
			// Warm-up needs enough bars for a pivot SwingLen bars back on both sides and for the
			// ATR; e.g. SwingLen 5 and AtrLen 14 need max(13, 17) = 17 bars.
			if (CurrentBar < Math.Max(2 * SwingLen + 3, AtrLen + 3))
				return;
			double atrNow = atr[0];
			// Every threshold below scales with ATR, so a NaN or non-positive value ends the bar.
			if (double.IsNaN(atrNow) || atrNow <= 0)
				return;
			double minGapPx = atrNow * FvgMinAtr;
			// A FvgMaxAtr of zero or less turns the upper bound off. The minimum is strict and the
			// maximum inclusive: with ATR 4 and FvgMinAtr 0.1 a gap of exactly 0.4 is rejected.
			double maxGapPx = FvgMaxAtr <= 0 ? 1e18 : atrNow * FvgMaxAtr;
			Func<double, bool> gapSizeOk = sz => sz > minGapPx && sz <= maxGapPx;

			# region NY clock, flat window, structure pivots, bias and levels
			DateTime barNy, barNyPrev;
			int d, d0, flatMin;
			DateTime curFlat;
			bool flatBoundary, flatWindow, eodFire, inSess;
			int sessMin;
			bool plh, pll;
			int b1, b2, b3, bGate;
			double dayHi, dayLo, weekHi, weekLo;
			// barNyPrev is the bar's open time, found by stepping back BarsPeriod.Value minutes.
			// The counter records every skipped bar, but the message is printed only on the first
			// one.
			try { barNy = ToZone(Time[0], nyTz); barNyPrev = ToZone(Time[0].AddMinutes(-BarsPeriod.Value), nyTz); }
			catch (InvalidOperationException)
			{
				dstSkipped++;
				if (dstSkipped == 1) Print("GALDALIN SLM: bar " + Time[0].ToString("yyyy-MM-dd HH:mm") + " falls in a clock-change hour on this platform's time zone - skipped (no signal). Set NinjaTrader to UTC to avoid it.");
				return;
			}
			d0 = barNyPrev.Hour * 60 + barNyPrev.Minute;       // minute-of-day NY, bar open
			d = barNy.Hour * 60 + barNy.Minute;                // minute-of-day NY, bar close
			flatMin = FlatHourNy * 60 + FlatMinuteNy;
			curFlat = barNy.Date.AddMinutes(flatMin);          // today's EOD boundary
			// curFlat ends up as the latest flat boundary at or before this bar. With a 16:00
			// flat, a 09:30 bar gets yesterday's 16:00 and a 16:05 bar gets today's.
			if (barNy < curFlat) curFlat = curFlat.AddDays(-1);
			// Fires only on the first bar at or past the boundary after a bar that was before it.
			// previousFlatTime holds the previous primary bar's NY time, and the very first bar
			// never fires.
			flatBoundary = previousFlatTime != DateTime.MinValue && previousFlatTime < curFlat && barNy >= curFlat;
			// With a nonzero flat time, every bar from that time until midnight is in the window.
			// With a midnight flat (flatMin 0), only the boundary bar counts, because barNy is
			// always at or after its own date.
			flatWindow = UseFlat ? (flatBoundary || (flatMin != 0 && barNy >= barNy.Date.AddMinutes(flatMin))) : false;
			eodFire = UseFlat && flatBoundary;
			previousFlatTime = barNy;
			inSess = InSession();
			// Minute of day of the last minute inside the bar, wrapped: a bar closing at 00:00 (d
			// = 0) gives 1439.
			sessMin = (d + 1439) % 1440;
			// The trade date comes from one minute before the close, so a bar closing on a day
			// edge keeps the date it ran in.
			curTradeDate = TradeDateOf(barNy.AddMinutes(-1));
			plh = PivotHighAt(SwingLen);
			pll = PivotLowAt(SwingLen);
			// A new pivot moves the last swing into prev and clears the broken flag, so it can be
			// broken once.
			if (plh)
			{
				prevSH = lastSH;
				lastSH = High[SwingLen];
				lastSHbar = CurrentBar - SwingLen;
				shBroken = false;
			}
			if (pll)
			{
				prevSL = lastSL;
				lastSL = Low[SwingLen];
				lastSLbar = CurrentBar - SwingLen;
				slBroken = false;
			}
			b1 = Bias(S_B1, emaB1, BiasEma);
			b2 = Bias(S_B2, emaB2, BiasEma);
			b3 = Bias(S_B3, emaB3, BiasEma);
			bGate = Bias(S_GATE, emaGate, BiasGateEma);
			// Previous day and week extremes, used later for the key-level drawing, room scan and
			// level filter.
			dayHi = SeriesPrevHigh(S_DAY);
			dayLo = SeriesPrevLow(S_DAY);
			weekHi = SeriesPrevHigh(S_WEEK);
			weekLo = SeriesPrevLow(S_WEEK);
			// This is a day key from the bar-open date, so a bar closing exactly at midnight still
			// belongs to the day it opened in. The year is multiplied by 1000, more than 366, to
			// keep keys unique.
			int dayKey = barNyPrev.Year * 1000 + barNyPrev.DayOfYear;
			if (dayKey != nyDatePrev)
			{
				// midOpen is the open of the first primary bar whose open time falls on the new NY
				// day.
				nyDatePrev = dayKey;
				midOpen = Open[0];
				got830 = false;
				dayStartBar = CurrentBar;
			}
			// nyAmOpen latches the open of the first bar of the day that opens at or after 08:30
			// NY.
			if (!got830 && d0 >= 8 * 60 + 30)
			{
				got830 = true;
				nyAmOpen = Open[0];
			}
			// The ISO-style week number is combined with the year times 100, more than 53, so keys
			// stay distinct. Around New Year a week can carry both years' keys and so reset
			// twice.
			int weekKey = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(barNyPrev, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday) + barNyPrev.Year * 100;
			if (weekKey != nyWeekPrev)
			{
				nyWeekPrev = weekKey;
				wkStartBar = CurrentBar;
			}

			# endregion
			# region liquidity pools, sweeps, breaks and strong/weak structure
			// pool MERGE: a fresh swing equal to a pooled level joins it
			double eqTol = atrNow * SweepEqTol;
			// New swings are merged before the expiry loops run, so a swing printed this bar is
			// checked against this bar's close at once.
			if (pll) MergePool(lowPool, Low[SwingLen], CurrentBar - SwingLen, eqTol, true);      // equal lows
			if (plh) MergePool(hiPool, High[SwingLen], CurrentBar - SwingLen, eqTol, false);     // equal highs

			// pools expire (age / close-through)
			for (int i = lowPool.Count - 1; i >= 0; i--)
				if (CurrentBar - lowPool[i].Bar > SweepMaxAge || Close[0] < lowPool[i].Px) lowPool.RemoveAt(i);
			for (int i = hiPool.Count - 1; i >= 0; i--)
				if (CurrentBar - hiPool[i].Bar > SweepMaxAge || Close[0] > hiPool[i].Px) hiPool.RemoveAt(i);

			// The range is floored at one tick so the wick ratios below never divide by zero on a
			// flat bar.
			double siRng = Math.Max(High[0] - Low[0], Tick);              // candle range
			double siLoWick = Math.Min(Open[0], Close[0]) - Low[0];      // lower wick
			double siHiWick = High[0] - Math.Max(Open[0], Close[0]);       // upper wick
			// SWEEP = wick beyond the pool, close back inside (wick-dominant)
			double smallTail = atrNow * 0.05;
			// A low pool is swept when the low pierces it by more than 5% of ATR, the close
			// returns above it, and the lower wick is at least 30% of the range (e.g. 3 of 10
			// ticks). A swept pool is removed.
			for (int i = lowPool.Count - 1; i >= 0; i--)
				if (Low[0] < lowPool[i].Px - smallTail && Close[0] > lowPool[i].Px &&
				    (siLoWick / siRng) * 100.0 >= 30 && lowPool[i].Cnt >= 2)   // >=2 merged pools only
				{ NoteSweep(-1, lowPool[i]); lowPool.RemoveAt(i); }
			for (int i = hiPool.Count - 1; i >= 0; i--)
				if (High[0] > hiPool[i].Px + smallTail && Close[0] < hiPool[i].Px &&
				    (siHiWick / siRng) * 100.0 >= 30 && hiPool[i].Cnt >= 2)
				{ NoteSweep(1, hiPool[i]); hiPool.RemoveAt(i); }

			double condHi = UseClose ? Close[0] : High[0];
			double condLo = UseClose ? Close[0] : Low[0];
			// A break fires once per pivot because the broken flag stays set until a new pivot
			// replaces the level.
			bool shBreak = !double.IsNaN(lastSH) && condHi > lastSH && !shBroken;
			bool slBreak = !double.IsNaN(lastSL) && condLo < lastSL && !slBroken;
			// A break against the trend, or with no trend yet (trendDir 0), is a ChoCH; a break
			// with the trend is a BOS. For example, trendDir -1 plus a broken swing high gives a
			// bullish ChoCH and sets trendDir to 1.
			bool chochBullRaw = shBreak && !(trendDir > 0);
			bool chochBearRaw = slBreak && !(trendDir < 0);
			bool bosBull = shBreak && trendDir > 0;
			bool bosBear = slBreak && trendDir < 0;
			if (shBreak)
			{
				shBroken = true;
				trendDir = 1;
				// STRONG minted once per break event
				if (!double.IsNaN(lastSL) && lastSLbar != mintedLoBar)
				{
					strongLo = lastSL; strongLoBar = lastSLbar; mintedLoBar = lastSLbar;
					bool loPlus = !double.IsNaN(prevSL) && lastSL < prevSL;
					arLo.Add(new PrevStrong { Px = lastSL, Bar = lastSLbar, Plus = loPlus, Tag = "GALDALIN_PS" + (++structSeq) });
					while (arLo.Count > PrevStrongMax) { KillPrev(arLo[0]); arLo.RemoveAt(0); }
					DrawStrong(true);
				}
				if (ShowSd) FindSd(1, minGapPx);
				if (ctxOn) FindSdCtx(1, minGapPx);
			}
			if (slBreak)
			{
				slBroken = true;
				trendDir = -1;
				// Mirror of the bullish case: the last swing high becomes the strong high, and
				// Plus marks a higher high.
				if (!double.IsNaN(lastSH) && lastSHbar != mintedHiBar)
				{
					strongHi = lastSH; strongHiBar = lastSHbar; mintedHiBar = lastSHbar;
					bool hiPlus = !double.IsNaN(prevSH) && lastSH > prevSH;
					arHi.Add(new PrevStrong { Px = lastSH, Bar = lastSHbar, Plus = hiPlus, Tag = "GALDALIN_PS" + (++structSeq) });
					while (arHi.Count > PrevStrongMax) { KillPrev(arHi[0]); arHi.RemoveAt(0); }
					DrawStrong(false);
				}
				if (ShowSd) FindSd(-1, minGapPx);
				if (ctxOn) FindSdCtx(-1, minGapPx);
			}
			// A close through a strong level erases it. Otherwise it is redrawn each bar so its
			// line follows the current bar.
			if (!double.IsNaN(strongLo))
			{
				if (Close[0] < strongLo)
				{
					Kill("GALDALIN_SLO"); Kill("GALDALIN_SLOt"); strongLo = double.NaN; strongLoBar = -1;
				}
				else DrawStrong(true);
			}
			if (!double.IsNaN(strongHi))
			{
				if (Close[0] > strongHi)
				{
					Kill("GALDALIN_SHI"); Kill("GALDALIN_SHIt"); strongHi = double.NaN; strongHiBar = -1;
				}
				else DrawStrong(false);
			}
			// A tolerance of three ATR is passed to the upkeep of the older strong levels.
			double prevTol = atrNow * 3;
			UpkeepPrev(arLo, true, prevTol);
			UpkeepPrev(arHi, false, prevTol);

			// weak swing = the unbroken pivot in the current trend direction
			weakDir = trendDir == 1 && !shBroken && !double.IsNaN(lastSH) ? 1 : trendDir == -1 && !slBroken && !double.IsNaN(lastSL) ? -1 : 0;
			weakPx = weakDir == 1 ? lastSH : weakDir == -1 ? lastSL : double.NaN;
			int weakEpoch = weakDir == 1 ? lastSHbar : weakDir == -1 ? lastSLbar : -1;

			if (ShowWeak)
			{
				// The old weak-level drawing is erased when the weak side disappears or moves to a
				// newer pivot. A weak high uses the bear color and a weak low the bull color.
				if (weakDrawn != -1 && (weakDir == 0 || weakDrawn != weakEpoch))
				{
					Kill("GALDALIN_WK"); Kill("GALDALIN_WKt"); weakDrawn = -1;
				}
				if (weakDir != 0)
				{
					weakDrawn = weakEpoch;
					Brush wb = weakDir == 1 ? CBear : CBull;
					DrawLn("GALDALIN_WK", weakEpoch, weakPx, CurrentBar + 3, weakPx, Fade(wb, 55), DashStyleHelper.Solid, 1);
					DrawTxt("GALDALIN_WKt", (weakDir == 1 ? "Weak High " : "Weak Low ") + Px(weakPx), CurrentBar + 3, weakPx, Fade(wb, 35), fontSmall, TextAlignment.Left);
				}
			}

			// internal range = the leg [last STRONG .. last WEAK]; 50% = equilibrium price
			double eqLo = weakDir == 1 ? strongLo : weakDir == -1 ? strongHi : double.NaN;
			int eqLoEpoch = weakDir == 1 ? strongLoBar : weakDir == -1 ? strongHiBar : -1;
			// Midpoint of the strong-to-weak leg; e.g. a strong low of 100 and a weak high of 110
			// give 105.
			double eqMid = !double.IsNaN(eqLo) && !double.IsNaN(weakPx) ? (eqLo + weakPx) / 2 : double.NaN;
			if (ShowEq)
			{
				if (double.IsNaN(eqMid)) { if (eqDrawn) { Kill("GALDALIN_EQ"); Kill("GALDALIN_EQt"); eqDrawn = false; } }
				else
				{
					// Anchored at the older of the two pivot bars, or 20 bars back when there is
					// no strong bar.
					int eqX = SafeBar(eqLoEpoch < 0 ? CurrentBar - 20 : Math.Min(eqLoEpoch, weakEpoch));
					DrawLn("GALDALIN_EQ", eqX, eqMid, CurrentBar + 3, eqMid, Fade(CStruct, 45), DashStyleHelper.Solid, 1);
					DrawTxt("GALDALIN_EQt", "Range 50% " + Px(eqMid), CurrentBar + 3, eqMid, Fade(CStruct, 25), fontSmall, TextAlignment.Left);
					eqDrawn = true;
				}
			}

			# endregion
			# region setups, triggers, outcomes and drawing
			// ---- ChoCH = the FVG source: hunt backward for the newest qualifying gap ----
			if (RequireChoch && chochBullRaw && SigStructLiq)
			{
				huntState = 1; huntDir = 1; huntBar = CurrentBar;
				int age = lastSLbar < 0 ? FvgBack : CurrentBar - lastSLbar;
				int win = Math.Min(Math.Min(FvgBack, age), CurrentBar - 2);
				for (int j = 0; j <= win; j++)                      // newest first
				{
					double gTop = Low[j], gBot = High[j + 2];       // bullish gap
					if (gTop > gBot && gapSizeOk(gTop - gBot) && (!RequireFreshGap || FreshGap(j, 1, gBot))
					    && (!ExcludeTestedZones || FirstGapTest(CurrentBar - j, 1, gTop, gBot) < 0))
					{
						// The entry mid sits RetracePct up from the gap bottom: bottom 100, top
						// 104 and 50% give 102. The gap bar is CurrentBar-j, the ChoCH bar is this
						// bar, and the middle candle's low is passed last.
						AddSetup(1, gTop, gBot, gBot + (gTop - gBot) * RetracePct / 100.0, CurrentBar - j, CurrentBar, Low[j + 1]);
						huntState = 0;
						break;
					}
				}
			}
			if (RequireChoch && chochBearRaw && SigStructLiq)
			{
				huntState = 1; huntDir = -1; huntBar = CurrentBar;
				int age = lastSHbar < 0 ? FvgBack : CurrentBar - lastSHbar;
				int win = Math.Min(Math.Min(FvgBack, age), CurrentBar - 2);
				for (int j = 0; j <= win; j++)                      // newest first
				{
					double gTop = Low[j + 2], gBot = High[j];       // bearish gap
					if (gBot < gTop && gapSizeOk(gTop - gBot) && (!RequireFreshGap || FreshGap(j, -1, gTop))
					    && (!ExcludeTestedZones || FirstGapTest(CurrentBar - j, -1, gTop, gBot) < 0))
					{
						// The bearish mid is measured from the bottom with 100-RetracePct, so it
						// lies RetracePct below the top: top 104, bottom 100 and 25% give 103.
						AddSetup(-1, gTop, gBot, gBot + (gTop - gBot) * (100.0 - RetracePct) / 100.0, CurrentBar - j, CurrentBar, High[j + 1]);
						huntState = 0;
						break;
					}
				}
			}
			if (ShowStruct && chochBullRaw && lastSHbar >= 0) DrawStruct(lastSHbar, lastSH, "ChoCH");
			if (ShowStruct && chochBearRaw && lastSLbar >= 0) DrawStruct(lastSLbar, lastSL, "ChoCH");

			// Three-bar gaps ending on this bar, held to the same ATR size limits.
			bool bullGap = Low[0] > High[2] && gapSizeOk(Low[0] - High[2]);
			bool bearGap = High[0] < Low[2] && gapSizeOk(Low[2] - High[0]);
			// pending hunt: the first gap printed within the window after the ChoCH
			if (SigStructLiq && huntState == 1 && CurrentBar - huntBar <= FvgWindow)
			{
				if (huntDir == 1 && bullGap)
				{
					AddSetup(1, Low[0], High[2], High[2] + (Low[0] - High[2]) * RetracePct / 100.0, CurrentBar, huntBar, Low[1]);
					huntState = 0;
				}
				if (huntDir == -1 && bearGap)
				{
					AddSetup(-1, Low[2], High[0], High[0] + (Low[2] - High[0]) * (100.0 - RetracePct) / 100.0, CurrentBar, huntBar, High[1]);
					huntState = 0;
				}
			}
			// without ChoCH requirement every qualifying gap arms a setup
			if (SigStructLiq && !RequireChoch)
			{
				if (bullGap) AddSetup(1, Low[0], High[2], High[2] + (Low[0] - High[2]) * RetracePct / 100.0, CurrentBar, CurrentBar, Low[1]);
				if (bearGap) AddSetup(-1, Low[2], High[0], High[0] + (Low[2] - High[0]) * (100.0 - RetracePct) / 100.0, CurrentBar, CurrentBar, High[1]);
			}
			// ---- Supply/Demand zones: active until price CLOSES through ----
			for (int i = sd.Count - 1; i >= 0; i--)
			{
				SdZone z = sd[i];
				// A zone counts as tested only on contact after its birth bar.
				if (CurrentBar > z.Born && ZoneContact(z.Dir, z.Top, z.Bot, Low[0], High[0])) z.Tested = true;
				// Under LeaveOnChart a closed-through zone stays in the list; the other modes
				// either flip it into a breaker or erase it.
				if ((z.Dir == 1 ? Close[0] < z.Bot : Close[0] > z.Top) && SdBroken != GaldalinSdBroken.LeaveOnChart)    // zone BROKEN: CLOSE through it
				{
					if (SdBroken == GaldalinSdBroken.FlipToBreaker)
					{
						Brush bb = z.Dir == 1 ? CBearZone : CBull;       // inverted flip-zone: now opposite-colored
						z.Breaker = true; z.BrBar = CurrentBar;
						DrawRect(z.Tag, z.ObBar, z.Top, CurrentBar + 3, z.Bot, Fade(bb, 55), bb, 10);
						DrawTxt(z.Tag + "t", "Breaker", (SafeBar(z.ObBar) + CurrentBar + 3) / 2, (z.Top + z.Bot) / 2, Fade(bb, 20), fontSmall, TextAlignment.Center);
						breakers.Add(z);
						// At most SdMax breakers are kept, and the oldest is dropped first.
						while (breakers.Count > SdMax) { KillZone(breakers[0].Tag); breakers.RemoveAt(0); }
					}
					else KillZone(z.Tag);
					sd.RemoveAt(i);
				}
			}
			for (int i = breakers.Count - 1; i >= 0; i--)    // surviving breakers -> dashed live box
			{
				// A breaker expires FlippedKeep bars after its flip. Survivors are redrawn each
				// bar so the box follows the current bar.
				if (CurrentBar - breakers[i].BrBar > FlippedKeep) { KillZone(breakers[i].Tag); breakers.RemoveAt(i); continue; }
				SdZone bk = breakers[i];
				Brush bz = bk.Dir == 1 ? CBearZone : CBull;
				DrawTxt(bk.Tag + "t", "Breaker", (SafeBar(bk.ObBar) + CurrentBar + 3) / 2, (bk.Top + bk.Bot) / 2, Fade(bz, 20), fontSmall, TextAlignment.Center);
				DrawRectDash(bk.Tag, bk.ObBar, bk.Top, CurrentBar + 3, bk.Bot, Fade(bz, 55), bz, 0, DashStyleHelper.DashDot);
			}
			if (ctxOn) StepSdCtx();

			// Expiry runs after the forward hunt, so a gap printed exactly FvgWindow bars after
			// the ChoCH still arms a setup.
			if (huntState == 1 && CurrentBar - huntBar > FvgWindow) { huntState = 0; huntDir = 0; }   // hunt expiry

			// Walked backward by index, because EndSetup receives i.
			for (int i = setups.Count - 1; i >= 0; i--)
			{
				Setup s = setups[i];
				// The entry mode decides readiness. With FirstTouch a setup is ready on any touch
				// of the mid after the ChoCH; otherwise it must be tagged, on this bar or earlier,
				// and close back past the mid.
				bool firstTouch = s.Touch;
				bool kill = false;
				string killWhy = "";
				Sig snap = null;
				// Records the first contact after the gap bar; it is written only once.
				if (CurrentBar > s.GapBar && s.FirstTestBar < 0 && ZoneContact(s.Dir, s.Top, s.Bot, Low[0], High[0])) s.FirstTestBar = CurrentBar;
				// Penetration is a percentage of zone thickness: in a bullish zone 100 to 104, a
				// low of 101 gives 75.
				if (ctxOn && CurrentBar > s.ArmBar && ZoneContact(s.Dir, s.Top, s.Bot, Low[0], High[0])) { s.Contacts++; double zThk = s.Top - s.Bot; if (zThk > 0) s.MaxPen = Math.Max(s.MaxPen, (s.Dir == 1 ? s.Top - Low[0] : High[0] - s.Bot) / zThk * 100.0); }
				if (TestBlocksEntry(ExcludeTestedZones, s.FirstTestBar, CurrentBar, s.ArmBar)) { kill = true; killWhy = "TestedZone"; }
				// Once the mid is reached after the ChoCH bar, this latch stays set.
				if (!s.Tag && CurrentBar > s.ChochBar && (s.Dir == 1 ? Low[0] <= s.Mid : High[0] >= s.Mid)) s.Tag = true;   // retest gate
				// A close beyond the far edge kills the setup even if it has already been killed
				// for another reason, and starts a follow-up on the failed gap.
				if (s.Dir == 1 ? Close[0] < s.Bot : Close[0] > s.Top) { kill = true; if (killWhy == "") killWhy = "KilledThroughEdge"; StartFollow(s.Id, s.Dir, s.Top, s.Bot, "GapFailed"); }
				// push: how far price has run since this gap was armed
				s.Push = s.Dir == 1 ? Math.Max(s.Push, High[0]) : Math.Min(s.Push, Low[0]);
				if (!kill && CurrentBar - s.ArmBar > SetupExpiry) { kill = true; killWhy = "Expired"; }
				bool ready = firstTouch
					? CurrentBar > s.ChochBar && (s.Dir == 1 ? Low[0] <= s.Mid : High[0] >= s.Mid)
					: s.Tag && (s.Dir == 1 ? Close[0] > s.Mid : Close[0] < s.Mid);
				// Alerts once per setup, only before the mid is tagged, when the close is within
				// ApproachAtr ATR of it; e.g. 0.5 with ATR 4 means within 2.
				if (!kill && ApproachAtr > 0 && !s.Approached && !ready && !s.Tag && Math.Abs(Close[0] - s.Mid) <= ApproachAtr * atrNow)
				{
					s.Approached = true;
					Event("Approach", "", s, null, atrNow);
					Notify("GALDALIN_APP_" + s.Id, "GALDALIN FVG " + (s.Dir == 1 ? "BUY" : "SELL") + " NEAR ENTRY " + Instrument.MasterInstrument.Name + " " + BarsPeriod.Value + "m  entry " + Px(s.Mid) + "  now " + Px(Close[0]) + " (" + (Math.Abs(Close[0] - s.Mid) / atrNow).ToString("0.0#") + " ATR)");
				}
				if (!kill && ready)          // held setup waits through session, data and EOD gates
				{
					// An event and a tally happen only when the hold reason changes. The gap-bar
					// hold has an empty reason and stays silent.
					if (!inSess || flatWindow || !CommonDataReady || (ExcludeTestedZones && CurrentBar <= s.GapBar))
					{
						string heldWhy = !CommonDataReady ? "DataNotReady" : flatWindow ? "FlatWindow" : !inSess ? "OutOfSession" : "";
						if (heldWhy != "" && heldWhy != s.HeldBy) { s.HeldBy = heldWhy; Tally(heldWhy); Event("Held", heldWhy, s, null, atrNow); }
					}
				}
				// This gate runs after every kill check above, so a killed setup can never trigger
				// on the same bar.
				if (!kill && inSess && !flatWindow && ready && CommonDataReady)          // trigger gate - AFTER the level kills
				{
					if (!ExcludeTestedZones || CurrentBar > s.GapBar)              // a setup is never triggered on its own gap bar
					{
						bool gateConfirm = completed.ContainsKey(S_GATE) && completed[S_GATE].Ready;
						double zEdge = s.Dir == 1 ? s.Bot : s.Top;    // stop anchor (invalidation edge)
						double rAct = s.Dir == 1 ? Close[0] - zEdge : zEdge - Close[0];     // realized stop distance
						double rPlan = Math.Abs(s.Mid - zEdge);                              // planned stop distance
						// Grade: one point when the gate bias agrees with the direction, one when
						// the ChoCH came within 5 bars of the gap. 2 gives A, 1 gives B, 0 gives
						// C.
						bool gateOk = bGate != 0 && bGate == s.Dir, timingOk = s.ChochBar - s.GapBar <= 5;
						int gScore = (gateOk ? 1 : 0) + (timingOk ? 1 : 0);
						// The snapshot is built only when context is on. It is copied onto a new
						// signal, or handed to EndSetup when the setup ends without a trigger.
						if (ctxOn)
						{
							string dWhy;
							string dh = DataHealth(out dWhy);
							snap = new Sig { Dir = s.Dir, Bar = CurrentBar, Entry = Close[0], Sl = zEdge, Time = Time[0], SetupId = s.Id,
								Tp = rAct > 0 ? Instrument.MasterInstrument.RoundToTickSize(s.Dir == 1 ? Close[0] + TpRunR * rAct : Close[0] - TpRunR * rAct) : double.NaN,
								GateBias = bGate, GateReady = gateConfirm, GapTimingBars = s.ChochBar - s.GapBar,
								ZoneTested = s.FirstTestBar >= 0 && s.FirstTestBar < CurrentBar,
								Grade = gScore >= 2 ? "A" : gScore >= 1 ? "B" : "C",
								GradeWhy = "bias=" + (gateConfirm ? (gateOk ? "1" : "0") : "na") + ";legacy_timing=" + (timingOk ? "1" : "0"),
								ExtR = rPlan > 0 ? (s.Dir == 1 ? Close[0] - s.Mid : s.Mid - Close[0]) / rPlan : double.NaN,
								RPlanTicks = rPlan / TickSize, RActTicks = rAct / TickSize, DataState = dh };
							string sSeq; int sBtc, sCnt;
							SweepContext(s.Dir, s.ChochBar, s.GapBar, out sSeq, out sBtc, out sCnt);
							snap.SweepSeq = sSeq; snap.SweepBarsToChoch = sBtc; snap.SweepCnt = sCnt;
							double erv, vrv;
							snap.Regime = Regime(out erv, out vrv); snap.Er = erv; snap.VolRatio = vrv;
							snap.Contacts = s.Contacts; snap.MaxPenPct = s.MaxPen;
							// Signed three-bar close drift per bar in ATR units. A long whose
							// close rose 6 over 3 bars with ATR 4 gets 0.5, which counts as Sharp.
							snap.Speed = CurrentBar >= 3 && atrNow > 0 ? s.Dir * (Close[0] - Close[3]) / 3.0 / atrNow : double.NaN;
							snap.RetestKind = double.IsNaN(snap.Speed) ? "NA" : (Math.Abs(snap.Speed) >= 0.5 ? "Sharp" : "Gradual") + (s.Contacts > 1 ? "+Repeat" : "");
							snap.VwapDist = SideDist(s.Dir, Close[0], SessVwap(), atrNow);
							snap.ChochVwapDist = SideDist(s.Dir, Close[0], AnchoredVwap(s.ChochBar), atrNow);
							snap.SessPhase = SessPhase(sessMin);
							snap.OnPos = WinPos(sOn, Close[0]); snap.OrPos = WinPos(sOr, Close[0]); snap.IbPos = WinPos(sIb, Close[0]);
							if (rAct > 0)
							{
								string rk; int nob;
								snap.RoomR = RoomScan(s.Dir, Close[0], rAct, snap.Tp, dayHi, dayLo, weekHi, weekLo, out rk, out nob);
								snap.RoomKind = rk; snap.Obstacles = nob;
							}
							Checklist(snap, s, atrNow);
						}
						// The bias veto applies only when the gate bias is nonzero and opposite to
						// the setup. The rejected trade is recorded as a shadow.
						if (UseBiasGate && bGate != 0 && bGate != s.Dir)
						{
							kill = true; killWhy = "BiasGate";
							AddShadow(s, Close[0], zEdge, rAct, killWhy);
						}
						else
						{
							double ePx = Close[0];                                   // natural now-market entry
							double sl = s.Dir == 1 ? s.Bot : s.Top;
							double rr = s.Dir == 1 ? ePx - sl : sl - ePx;
							string why = rr > 0 ? "" : "WrongSide";       // a stop on the wrong side is an invalid state
							// && binds tighter than ||, so each cap applies only when its own
							// setting is positive. Setting rr to 0 marks the rejection for the
							// branch below.
							if (MaxRiskTicks > 0 && rr > MaxRiskTicks * TickSize || MaxRiskAtr > 0 && rr > MaxRiskAtr * atrNow) { rr = 0; why = "MaxRisk"; }
							if (rr > 0 && MinRTicks > 0 && rr < MinRTicks * TickSize)
							{
								skipMinR++;
								if (Rt) Print("GALDALIN: signal skipped - stop distance " + Px(rr) + " is under the " + MinRTicks + "-tick minimum (" + Px(MinRTicks * TickSize) + ")");
								rr = 0; why = "MinR";
							}
							if (rr > 0 && UseStructFilter)
							{
								// a daily/weekly level sits before the target on the trade side
								double tCol = Instrument.MasterInstrument.RoundToTickSize(s.Dir == 1 ? ePx + TpRunR * rr : ePx - TpRunR * rr);
								double lCol = LevelBetween(s.Dir, ePx, tCol, dayHi, dayLo, weekHi, weekLo);
								if (!double.IsNaN(lCol))
								{
									skipStruct++;
									if (Rt) Print("GALDALIN: signal skipped - a level at " + Px(lCol) + " sits before the " + TpRunR.ToString("0.00") + "R target at " + Px(tCol));
									rr = 0; why = "LevelBlock";
								}
							}
							// The grade is recomputed here so it exists even when no snapshot was
							// built.
							bool entryGateOk = bGate != 0 && bGate == s.Dir, entryTimingOk = s.ChochBar - s.GapBar <= 5;
							int entryS = (entryGateOk ? 1 : 0) + (entryTimingOk ? 1 : 0);
							string entryG = entryS >= 2 ? "A" : entryS >= 1 ? "B" : "C";
							if (rr > 0)
							{
								// A long entered at 105 with a stop at 100 and TpRunR 2 gets a
								// target of 115. rr uses the stop before rounding.
								double tPx = Instrument.MasterInstrument.RoundToTickSize(s.Dir == 1 ? ePx + TpRunR * rr : ePx - TpRunR * rr);
								sl = Instrument.MasterInstrument.RoundToTickSize(sl);
								PromoteTraded(s, ePx);
								if (!HostQuiet) MarkSignal(s.Dir == 1, entryG, "SLM");
								liveDir = s.Dir; liveEntry = ePx; liveStop = sl; liveTarget = tPx; liveBar = CurrentBar; liveStage = 0; liveBos = s.Push;
								Sig ns = new Sig { OriginRealtime = Rt, Dir = s.Dir, Bar = CurrentBar, Bos = s.Push, ChochBar = s.ChochBar, Entry = ePx, Sl = sl, Tp = tPx, Seq = ++sigSeq, Tag = "GALDALIN_L" + sigSeq, Time = Time[0], SpreadAtSignal = SpreadNow(), GapAtr = atrNow > 0 ? (s.Top - s.Bot) / atrNow : double.NaN };
								sigs.Add(ns);
								// Diagnostics are copied only when a snapshot exists. The inspect
								// log keeps the newest InspectKeep entries.
								if (snap != null)
								{
									ns.SetupId = s.Id; ns.GateBias = snap.GateBias; ns.GateReady = snap.GateReady; ns.GapTimingBars = snap.GapTimingBars; ns.ZoneTested = snap.ZoneTested;
									ns.Grade = entryG; ns.GradeWhy = snap.GradeWhy; ns.ExtR = snap.ExtR; ns.RPlanTicks = snap.RPlanTicks; ns.RActTicks = snap.RActTicks; ns.DataState = snap.DataState; ns.RoomR = snap.RoomR; ns.RoomKind = snap.RoomKind; ns.Obstacles = snap.Obstacles;
									ns.GapTop = s.Top; ns.GapBot = s.Bot;
									ns.SweepSeq = snap.SweepSeq; ns.SweepBarsToChoch = snap.SweepBarsToChoch; ns.SweepCnt = snap.SweepCnt;
									ns.SessPhase = snap.SessPhase; ns.OnPos = snap.OnPos; ns.OrPos = snap.OrPos; ns.IbPos = snap.IbPos;
									ns.Regime = snap.Regime; ns.Er = snap.Er; ns.VolRatio = snap.VolRatio;
									ns.Contacts = snap.Contacts; ns.MaxPenPct = snap.MaxPenPct; ns.Speed = snap.Speed; ns.RetestKind = snap.RetestKind;
									ns.VwapDist = snap.VwapDist; ns.ChochVwapDist = snap.ChochVwapDist;
									ns.Checklist = snap.Checklist; ns.CheckWhy = snap.CheckWhy;
									inspectLog.Add(ns);
									while (inspectLog.Count > InspectKeep) inspectLog.RemoveAt(0);
								}
								Event("Triggered", "Triggered", s, ns, atrNow);
								PublishSig(s.Dir, ePx, sl, tPx, s.Push, ns.Seq);
								if (ShowLevels) DrawSigLevels(ns, CurrentBar + LvlBars, LaneFor(ns, atrNow));
								string note = "GALDALIN FVG-" + entryG + " " + (s.Dir == 1 ? "BUY" : "SELL") + " " + Instrument.MasterInstrument.Name + " " + BarsPeriod.Value + "m  entry " + Px(ePx) + "  SL " + Px(sl) + "  TP " + Px(tPx);
								Notify("GALDALIN_SIG_" + ns.Seq, note);
								if (!HostQuiet) Print(Time[0].ToString("yyyy-MM-dd HH:mm") + "  " + note);
								killWhy = "Triggered";
							}
							else
							{
								// An empty reason here can only mean a non-positive stop distance.
								killWhy = why == "" ? "WrongSide" : why;
								AddShadow(s, ePx, zEdge, rAct, killWhy);
							}
							// Once a setup reaches this point it ends, whether it traded or was
							// rejected.
							kill = true;
						}
					}
				}
				// With ExcludeTestedZones, a setup whose zone has been touched ends on that bar.
				if (ExcludeTestedZones && s.FirstTestBar >= 0) { kill = true; if (killWhy == "") killWhy = "TestedZone"; }
				if (kill) EndSetup(i, killWhy == "" ? "Other" : killWhy, killWhy == "Triggered" ? null : snap);
			}

			// equal highs / equal lows held until price closes through
			for (int i = eZones.Count - 1; i >= 0; i--)
			{
				EZone z = eZones[i];
				if (CurrentBar > z.Left + 1 && ZoneContact(z.Dir, z.Top, z.Bot, Low[0], High[0])) z.Tested = true;
				// Live zones are redrawn to the current bar. Only a close through the far side
				// removes a zone.
				if (!(z.Dir == 1 ? Close[0] < z.Bot : Close[0] > z.Top)) { DrawEZone(z, CurrentBar + 3, 16); continue; }   // redraw at live edge
				eZones.RemoveAt(i);
				if (ShowZones)
				{
					KillZone(z.Tag);
					// The renamed tag keeps the spent drawing apart from the live one. The spent
					// list is capped at SpentKeep, oldest first.
					z.Tag += "s";            // spent-zone tag
					if (z.Right < 0) z.Right = CurrentBar;
					z.ContextOnly = true;
					z.Inverted = true;
					if (z.EndReason == "") z.EndTime = Time[0];
					if (z.EndReason == "") z.EndReason = z.Tested ? "tested / spent" : "invalidated";
					spent.Add(z);
					while (spent.Count > SpentKeep) { KillZone(spent[0].Tag); spent.RemoveAt(0); }
				}
				else KillZone(z.Tag);
			}
			// Spent zones are drawn to their fixed right edge.
			if (ShowZones) foreach (EZone g in spent) DrawEZone(g, g.Right, 16);
			DrawBreakMarker();

			while (traded.Count > TradedKeep) { KillZone(traded[0].Tag); Kill(traded[0].Tag + "c"); traded.RemoveAt(0); }
			Declutter();
			// The flat alert fires only on the boundary bar, not on every bar in the window.
			if (UseFlat && eodFire)
				Notify("GALDALIN_FLAT", "GALDALIN EOD FLAT " + Instrument.MasterInstrument.Name + " " + BarsPeriod.Value + "m  close everything, no new trades until tomorrow");
			liveFlatS[0] = flatWindow ? 1 : 0;

			// outcome machine over all live signals
			foreach (Sig g in sigs)
			{
				if (g.Done) continue;
				// After LvlStale bars the level drawings are removed, but the outcome is still tracked
				// until StepSig resolves it.
				if (!g.Retired && CurrentBar - g.Bar > LvlStale)                         // go gray after LvlStale bars
				{
					g.Retired = true;
					foreach (string sfx in new[] { "E", "Et", "S", "St", "T", "Tt" })
						Kill(g.Tag + sfx);
				}
				// A true result means the signal resolved on this bar: it is queued to the ledger
				// and logged, and a stop-out starts a follow-up on its gap.
				if (StepSig(g, CurrentBar, Open[0], High[0], Low[0], Close[0], flatWindow))
				{
					QueueLedger(g);
					Event("Resolved", g.Outcome, null, g, atrNow);
					if (g.Outcome == "SL" && !double.IsNaN(g.GapTop)) StartFollow(g.SetupId, g.Dir, g.GapTop, g.GapBot, "Stopped");
					if (KeepLevels) DrawSigDone(g, g.Outcome, g.R);     // chart keeps a record of each trade's result
					else KillSig(g);
					if (!HostQuiet) Print("GALDALIN SLM: " + (g.Dir > 0 ? "LONG " : "SHORT ") + g.Outcome + " " + Signed(g.R) + " after " + (CurrentBar - g.Bar) + " bars  (entry " + Px(g.Entry) + ", MFE " + g.MfeR.ToString("0.0#") + "R" + (g.Approx != "" ? ", " + g.Approx : "") + ")");
				}
				else if (ShowLevels && !g.Retired) DrawSigLevels(g, Math.Max(CurrentBar, g.Bar + LvlBars), LaneFor(g, atrNow));
			}
			// counterfactuals ride the same clock silently
			int keepQ = dM1Uncertain;
			for (int i = shadows.Count - 1; i >= 0; i--)
				if (StepSig(shadows[i], CurrentBar, Open[0], High[0], Low[0], Close[0], flatWindow)) { Event("Counterfactual", shadows[i].ShadowReason, null, shadows[i], atrNow); shadows.RemoveAt(i); }
			dM1Uncertain = keepQ;
			FlushLedger();
			PruneSigs();

			// BE trigger scan: advisory stop-to-entry alert
			foreach (Sig g in sigs)
				if (ArmBe(g, CurrentBar, Close[0]))
					Notify("GALDALIN_BE_" + g.Seq, "GALDALIN SL>BE FVG " + Instrument.MasterInstrument.Name + " " + BarsPeriod.Value + "m  stop -> " + Px(g.Entry));
			foreach (Sig h in shadows) ArmBe(h, CurrentBar, Close[0]);

			liveStage = 0;
			// The live stage comes from the unfinished signal opened on liveBar. When no such
			// signal remains, all live fields are cleared.
			foreach (Sig g in sigs)
				if (!g.Done && g.Bar == liveBar)
					liveStage = g.Stage;
			if (liveDir != 0 && !sigs.Any(x => !x.Done && x.Bar == liveBar)) { liveDir = 0; liveBos = liveTarget = liveStop = liveEntry = double.NaN; liveBar = -1; liveStage = 0; }
			liveStageS[0] = liveStage;

			if (ShowStruct && bosBull && lastSHbar >= 0) DrawStruct(lastSHbar, lastSH, "BOS");
			if (ShowStruct && bosBear && lastSLbar >= 0) DrawStruct(lastSLbar, lastSL, "BOS");
			if (ShowStruct) PruneStruct();
			if (ShowKeyLvls) DrawKeyLevels(dayHi, dayLo, weekHi, weekLo);   // PDH/PDL + prev week H/L
			if (ShowShelves) DrawShelves();
			if (ShowSessMap) DrawSessMap();
			if (ShowVwap)
			{
				double vw = SessVwap();
				if (double.IsNaN(vw)) { Kill("GALDALIN_VWAP"); Kill("GALDALIN_VWAPt"); }
				else { DrawLn("GALDALIN_VWAP", CurrentBar - 20, vw, CurrentBar + 3, vw, Fade(CTitle, 45), DashStyleHelper.DashDotDot, 1); DrawTxt("GALDALIN_VWAPt", "VWAP " + Px(vw), CurrentBar + 3, vw, Fade(CTitle, 25), fontSmall, TextAlignment.Left); }
			}
			if (ShowPanel) DrawPanel(b1, b2, b3, atrNow);
			if (!HostQuiet) PublishDisplay();

			// Follow-ups are stepped after everything else. Events are flushed last, so this bar's
			// events leave together.
			StepFollows();

			FlushEvents();
			# endregion
		}
	}
}
