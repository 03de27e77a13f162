/*
 * Part of a NinjaTrader indicator that judges price gaps and zones against higher-timeframe
 * context and writes each step of a setup's life to an append-only CSV event log. CacheCompleted
 * keeps one snapshot per added series, and DataHealth and CommonDataReady read those snapshots to
 * say whether gate, day and week data are usable. Event and NamedRow turn a setup and signal into
 * a fixed-column row, Enqueue seals it with a CRC-32 checksum into a bounded queue, and
 * FlushEvents later appends the queue to disk. After a failed write, FlushEvents first removes
 * queued rows whose EventId this run already wrote. RoomScan measures how far, in R, a planned
 * entry has before the nearest opposing level, and NoteSweep keeps a short history of
 * liquidity-pool sweeps for that context.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// GALDALIN SLM v2.31.
    /// </summary>
    public partial class PFXSLM : Indicator
    {
        public const string Version = "2.31";
        public const string PineRef = "3.69";
        public const string RiskRef = "MT5 5.10";
        public const int EngineId = 0;

        /// <summary>
        /// Fixed limits on how many setups, zones and levels are kept; of these, only the ones
        /// referenced below are enforced by the code shown here.
        /// </summary>
        private const int MaxSetups = 1;
        private const int ZonesKeep = 8;
        private int dstSkipped;
        private const int TradedKeep = 20;
        private const int SpentKeep = 20;
        private const int SdMax = 20;
        private const int FlippedKeep = 60;
        private const int LvlStale = 60;
        private const int PrevStrongMax = 12;
        private const int ShelfMax = 30;

        private const int SafeBack = 3000;

        private ATR atr;

        private EMA emaB1;
        private EMA emaB2;
        private EMA emaB3;
        private EMA emaGate;
        private int trendDir;
        private bool shBroken, slBroken;

        private bool eqDrawn;

        private int huntState;
        private int huntDir;
        private int skipMinR;
        private int skipStruct;
        private int setupSeq;

        private int zoneSeq;
        private int sigSeq;
        private int structSeq;
        private int sdSeq;
        private int shelfSeq;
        private int liveDir, liveStage;
        private bool ctxOn;
        private const int ShadowMax = 200;

        /// <summary>
        /// Column list of the events CSV: 65 names in total. Event fills the first 64 by position
        /// and Sealed appends the checksum as RowCheck, so any change here must be matched in
        /// Event's cell indices and in NamedRow's offset of 11.
        /// </summary>
        private const string EventsHeader = "SchemaVer,RunId,Model,EventTime,Bar,Realtime,SetupId,SignalId,Event,Reason,Dir," +
                "GapTop,GapBot,Mid,GapAtr,GapBar,ChochBar,GateBias,GateReady,GapTimingBars,ZoneTested,Grade,GradeWhy," +
                "Entry,Stop,Target,ExtR,RPlanTicks,RActTicks,DataState,CfOutcome,CfR,CfMfeR,CfMaeR,CfExitPx,CfApprox," +
                "RoomR,RoomKind,ObstaclesBeforeTarget,TargetR,FollowSource,FollowBars,SweepSeq,SweepBarsToChoch,SweepPoolCnt," +
                "SessPhase,ONPos,ORPos,IBPos,RegimeER,VolRatio,Regime,ContactBars,MaxPenPct,ApproachAtrPerBar,RetestKind," +
                "VwapDistAtr,ChochVwapDistAtr,Checklist,ChecklistWhy,EventId,ExitTime,OriginRealtime,ConfigHash,RowCheck";
        /// <summary>
        /// Upper bound on rows waiting in eventQ; Enqueue drops and counts rows past it, and
        /// FlushEvents reports the count once there is room again.
        /// </summary>
        private const int EventsQMax = 5000;
        private string eventsPath;
        private bool eventsReady;
        private bool finishing;
        /// <summary>
        /// Shared running number for the EventId column. Both Event and NamedRow increment it, so
        /// ids are unique within a run, and FlushEvents uses them to avoid writing a row twice
        /// after a failed write.
        /// </summary>
        private int evSeq;
        /// <summary>
        /// evDropped counts rows refused by a full queue; evDropReported is how many of those have
        /// already been written out as a Dropped row.
        /// </summary>
        private int evDropped;
        private int evDropReported;
        private int evFailedWrites;
        private int evEvicted;
        private int evCensored;
        /// <summary>
        /// Set when an append throws; the next FlushEvents then rereads the file and removes queued
        /// rows it already holds before writing again.
        /// </summary>
        private bool evRetry;
        /// <summary>
        /// False until the first row is queued in this run, so that a RunStart row always comes
        /// first in the queue.
        /// </summary>
        private bool runStarted;
        private const int SweepLook = 30;
        private const int SweepMemory = 20;
        private bool m1Seen;
        private bool sessBad;
        private const int ErLen = 20;
        private const int TrFast = 14;
        private const int TrSlow = 100;
        private const int ChochVwapCap = 1000;
        private double vPV;
        private double vV;
        private bool vwapOk;
        private const double CheckDispAtr = 1d;
        private const double CheckRoomR = 1d;
        private const int CheckTimingBars = 5;
        private const int InspectKeep = 200;
        private const int FollowBars = 10;
        private int weakDir;

        /// <summary>
        /// Per-bar output series for a first and a second signal slot (direction, entry, stop,
        /// target, ids and more), kept in step with the indicator's bars.
        /// </summary>
        private NinjaTrader.NinjaScript.Series<double> sigDirS;
        private NinjaTrader.NinjaScript.Series<double> sigEntryS;
        private NinjaTrader.NinjaScript.Series<double> sigStopS;
        private NinjaTrader.NinjaScript.Series<double> sigTargetS;
        private NinjaTrader.NinjaScript.Series<double> liveStageS;
        private NinjaTrader.NinjaScript.Series<double> liveFlatS;
        private NinjaTrader.NinjaScript.Series<double> sig2DirS;
        private NinjaTrader.NinjaScript.Series<double> sig2EntryS;
        private NinjaTrader.NinjaScript.Series<double> sig2StopS;
        private NinjaTrader.NinjaScript.Series<double> sig2TargetS;
        private NinjaTrader.NinjaScript.Series<double> sigCountS;
        private NinjaTrader.NinjaScript.Series<double> sigBosS;
        private NinjaTrader.NinjaScript.Series<double> sig2BosS;
        private NinjaTrader.NinjaScript.Series<double> sigIdS;
        private NinjaTrader.NinjaScript.Series<double> sig2IdS;
        private NinjaTrader.NinjaScript.Series<double> sigEngS;
        private NinjaTrader.NinjaScript.Series<double> sig2EngS;

        private bool got830;
        private TimeZoneInfo nyTz, ukTz;

        private string ledgerPath;
        private bool ledgerReady;
        private const string LedgerHeader = "SignalTime,Direction,EntryPrice,StopPrice,TargetPrice,R," +
                "Outcome,BarsInTrade,MFE_R,MAE_R,FvgSizeAtr,StopMode,Engine,SignalId,RunId,Model,ExitPrice,Approx";

        private SimpleFont fontMain;
        private SimpleFont fontSmall;
        private int dM1Uncertain;
        private const bool CtxStrong = true;

        /// <summary>
        /// Volatile because the panel and display cards are swapped as whole references and may be
        /// read from the chart's UI thread.
        /// </summary>
        private volatile List<PRow> panelRows;
        private const int LiveShown = 3;
        private const int LedgerMaxTries = 10;
        private int dLedgerGaveUp;
        private Brush CShort;
        private Brush CDead;
        private ChartControl marginChart;
        private volatile TeldeRa.SlmDisplay.Card executionCard;
        private volatile TeldeRa.SlmDisplay.Card modelCard;
        private TeldeRa.SlmDisplay.View displayView;
        private DispatcherTimer displayTimer;
        private volatile bool displayTerminated;
        private bool displayQueued;
        private bool linksLoaded;
        private string linksPath;

        /// <summary>
        /// Day and week data are needed only when the structure filter or key levels are on; the
        /// other Need flags gate optional data in the same way.
        /// </summary>
        private bool NeedDayWeek { get { return UseStructFilter || ShowKeyLvls; } }
        private bool NeedBias { get { return ShowPanel && ShowBias; } }
        private bool NeedGate { get { return UseBiasGate; } }
        private bool NeedM1 { get { return SameBar == GaldalinSlmSameBar.M1; } }

        /// <summary>
        /// Hidden from the property grid and from XML saving; these are runtime values or tuning
        /// knobs set outside the dialog.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public int LastCalculatedBar { get; private set; }

        [Browsable(false)]
        [XmlIgnore]
        public DateTime LastCalculatedTime { get; private set; }

        [Display(Name = "Exclude tested primary gap entries", GroupName = "1 · Signal", Order = 99)]
        public bool ExcludeTestedZones { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public bool RequireFreshGap { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public int MaxRiskTicks { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public double MaxRiskAtr { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public bool CommonDataReady
        {
            get
            {
                // Gate data must be present and past warm-up; day and week only need at least one
                // cached bar.
                return completed.ContainsKey(S_GATE) && completed[S_GATE].Ready
                    && completed.ContainsKey(S_DAY) && completed.ContainsKey(S_WEEK);
            }
        }

        /// <summary>
        /// Takes a snapshot of the newest bar of a secondary series into completed[series]: high,
        /// low, a close-versus-EMA bias, and a warm-up flag. It does nothing until that series has
        /// a first bar. Bias is +1 when the close is above its EMA and -1 when at or below, but
        /// stays 0 for series with no EMA or fewer than period bars. Ready needs max(200, period)
        /// bars, so with period 50 it turns true when CurrentBars reaches 199, which is the 200th
        /// bar.
        /// </summary>
        private void CacheCompleted(int series)
        {
            if (CurrentBars[series] < 0)
                return;
            EMA ema = series == S_GATE ? emaGate
                    : series == S_B1 ? emaB1
                    : series == S_B2 ? emaB2
                    : series == S_B3 ? emaB3
                    : null;
            // The gate series has its own EMA length; the three bias series share BiasEma.
            int period = series == S_GATE ? BiasGateEma : BiasEma;
            int bias = 0;
            if (ema != null && CurrentBars[series] >= period - 1)
                bias = Closes[series][0] > ema[0] ? 1 : -1;
            completed[series] = new CompletedBar
            {
                High = Highs[series][0],
                Low = Lows[series][0],
                Bias = bias,
                Ready = CurrentBars[series] >= Math.Max(200, period) - 1
            };
        }

        /// <summary>
        /// A bullish zone (direction 1) sits below price and is touched when the bar's low reaches
        /// its top; any other direction is treated as bearish and touched when the high reaches its
        /// bottom. For example, with a bullish zone top of 100.00, a bar with a low of 99.75
        /// touches it and a bar with a low of 100.25 does not.
        /// </summary>
        private static bool ZoneContact(int direction, double top, double bot, double low, double high)
        {
            if (direction != 1)
                return high >= bot;
            return low <= top;
        }

        /// <summary>
        /// A supply or demand zone counts as tested only if price first left it completely and
        /// later touched it again. The loop walks forward in time, from the bar after origin up to
        /// the current bar.
        /// </summary>
        private bool SdWasTested(int origin, int direction, double top, double bot)
        {
            bool departed = false;
            for (int barsAgo = CurrentBar - origin - 1; barsAgo >= 0; barsAgo--)
            {
                // Contact is checked before departure on each bar, so the bar that first leaves
                // the zone can never also count as its retest.
                if (departed && ZoneContact(direction, top, bot, Low[barsAgo], High[barsAgo]))
                    return true;
                if (direction == 1 ? Low[barsAgo] > top : High[barsAgo] < bot)
                    departed = true;
            }
            return false;
        }

        /// <summary>
        /// Returns the absolute bar index of the first bar after gapBar that touches the gap, or -1
        /// if none has yet. It scans forward, so the earliest touch wins.
        /// </summary>
        private int FirstGapTest(int gapBar, int direction, double top, double bot)
        {
            for (int barsAgo = CurrentBar - gapBar - 1; barsAgo >= 0; barsAgo--)
            {
                if (ZoneContact(direction, top, bot, Low[barsAgo], High[barsAgo]))
                    return CurrentBar - barsAgo;
            }
            return -1;
        }

        /// <summary>
        /// Blocks only when exclusion is on and a touch exists that came before the current bar or
        /// no later than the armed bar. Example: armed 100 and current 105 with a first touch at
        /// 103 blocks; a first touch at 105 does not, because it is neither before 105 nor at or
        /// before 100.
        /// </summary>
        private static bool TestBlocksEntry(bool exclude, int firstTest, int current, int armed)
        {
            return exclude && firstTest >= 0 && (firstTest < current || firstTest <= armed);
        }

        /// <summary>
        /// A gap is fresh while no close after it (bars barsAgo-1 down to 0) has settled beyond its
        /// far edge: below it for longs, above it for shorts. A single such close makes it stale.
        /// </summary>
        private bool FreshGap(int barsAgo, int direction, double farEdge)
        {
            for (int i = barsAgo - 1; i >= 0; i--)
            {
                if (direction == 1 ? Close[i] < farEdge : Close[i] > farEdge)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The five end reasons that mark a refused setup rather than one that ran; any other
        /// string returns false.
        /// </summary>
        private static bool IsRefusal(string why)
        {
            return why == "BiasGate" || why == "MinR" || why == "MaxRisk" || why == "LevelBlock" || why == "WrongSide";
        }

        /// <summary>
        /// Counts how many setups ended for each reason. TryGetValue leaves count at 0 for a new
        /// key, so the first tally stores 1.
        /// </summary>
        private void Tally(string why)
        {
            int count;
            ends.TryGetValue(why, out count);
            ends[why] = count + 1;
        }

        private int Ended(string why)
        {
            int count;
            if (!ends.TryGetValue(why, out count))
                return 0;
            return count;
        }

        /// <summary>
        /// Builds a status word and a note list for the panel. MISSING (no gate or no day/week
        /// snapshot) overrides WARMING, and PARTIAL for absent one-minute data is set only while
        /// the state is still OK. Tick Replay and session-clock notes add detail but never change
        /// the state.
        /// </summary>
        private string DataHealth(out string detail)
        {
            string state = "OK";
            List<string> notes = new List<string>();
            if (!completed.ContainsKey(S_GATE))
            {
                state = "MISSING";
                // The label shows the larger of the gate timeframe and the primary period, since
                // the gate cannot be finer than the chart.
                notes.Add("gate " + Math.Max(BiasGateTf, BarsPeriod.Value).ToString() + "m none");
            }
            else if (!completed[S_GATE].Ready)
            {
                state = "WARMING";
                int need = Math.Max(200, BiasGateEma);
                // Progress as bars seen out of bars needed; for example 45/200 with a gate EMA of
                // 50, since the need is max(200, 50).
                notes.Add("gate " + Math.Max(BiasGateTf, BarsPeriod.Value).ToString() + "m "
                    + Math.Max(0, CurrentBars[S_GATE] + 1).ToString() + "/" + need.ToString());
            }
            if (!completed.ContainsKey(S_DAY) || !completed.ContainsKey(S_WEEK))
            {
                state = "MISSING";
                notes.Add("day/week none");
            }
            if (NeedM1 && (S_M1 < 0 || CurrentBars[S_M1] < 0))
            {
                if (state == "OK")
                    state = "PARTIAL";
                notes.Add("M1 none");
            }
            if (EntryMode == GaldalinEntryMode.FirstTouch)
            {
                bool tickReplay = false;
                // Reading IsTickReplay is wrapped so that a throw leaves the flag false and only
                // adds the bar-close note.
                try { tickReplay = Bars.IsTickReplay; } catch { }
                if (!tickReplay)
                    notes.Add("history = bar close (no Tick Replay)");
            }
            if (sessBad)
                notes.Add("session clock ambiguous (set the platform to UTC)");
            detail = string.Join(" · ", notes);
            return state;
        }

        /// <summary>
        /// Rows are logged only when the ledger is on, the bar time has reached LedgerStart, and
        /// the bar is realtime or historical logging is allowed.
        /// </summary>
        private bool EventsEligible()
        {
            return LedgerOn && nowT >= LedgerStart && (Rt || LedgerHistorical);
        }

        /// <summary>
        /// Formats with the invariant culture so decimals always use a dot and never break the
        /// comma-separated row; NaN becomes an empty cell.
        /// </summary>
        private static string F(double v, string fmt)
        {
            if (!double.IsNaN(v))
                return v.ToString(fmt, CultureInfo.InvariantCulture);
            return "";
        }

        /// <summary>
        /// Prices are rounded to the instrument's tick size before writing, with NaN written as an
        /// empty cell.
        /// </summary>
        private string P(double v)
        {
            if (!double.IsNaN(v))
                return Instrument.MasterInstrument.RoundToTickSize(v).ToString(CultureInfo.InvariantCulture);
            return "";
        }

        /// <summary>
        /// Builds one events row from a setup s and/or signal g and queues it; A is an ATR used
        /// only for the GapAtr column. While finishing, rows bypass the eligibility check.
        /// Counterfactual and Censored rows fill only the outcome columns 30 to 35 and leave signal
        /// context blank; other rows with a signal fill context from g. The return value is false
        /// when the row was skipped or the queue was full.
        /// </summary>
        private bool Event(string ev, string reason, Setup s, Sig g, double A = double.NaN)
        {
            if (!finishing && !EventsEligible())
                return false;
            CultureInfo inv = CultureInfo.InvariantCulture;
            bool cf = ev == "Counterfactual" || ev == "Censored";
            bool ctx = g != null && !cf;
            string[] cells = new string[64];
            // Schema version written in every row; EvHead writes the same value for named rows.
            cells[0] = "7";
            cells[1] = auditRunId;
            cells[2] = ModelTag();
            cells[3] = nowT.ToString("yyyy.MM.dd HH:mm", inv);
            cells[4] = nowBar.ToString(inv);
            cells[5] = Rt ? "1" : "0";
            // The setup id comes from the setup if given, else from the signal, else 0.
            int setupId = s != null ? s.Id : g != null ? g.SetupId : 0;
            cells[6] = setupId.ToString(inv);
            cells[7] = g != null && g.Seq > 0 ? g.Seq.ToString(inv) : "";
            cells[8] = ev;
            cells[9] = reason;
            cells[10] = s != null ? (s.Dir == 1 ? "BUY" : "SELL") : g != null ? (g.Dir == 1 ? "BUY" : "SELL") : "";
            cells[11] = s != null ? P(s.Top) : "";
            cells[12] = s != null ? P(s.Bot) : "";
            cells[13] = s != null ? P(s.Mid) : "";
            // Gap height in ATR units, left blank unless a positive ATR is passed.
            cells[14] = s != null && A > 0d ? F((s.Top - s.Bot) / A, "0.0000") : "";
            cells[15] = s != null ? s.GapBar.ToString(inv) : "";
            cells[16] = s != null ? s.ChochBar.ToString(inv) : "";
            cells[17] = ctx ? g.GateBias.ToString(inv) : "";
            cells[18] = ctx ? (g.GateReady ? "1" : "0") : "";
            cells[19] = ctx ? g.GapTimingBars.ToString(inv) : "";
            cells[20] = ctx ? (g.ZoneTested ? "1" : "0") : "";
            cells[21] = ctx ? g.Grade : "";
            cells[22] = ctx ? g.GradeWhy : "";
            cells[23] = g != null ? P(g.Entry) : "";
            cells[24] = g != null ? P(g.Sl) : "";
            cells[25] = g != null ? P(g.Tp) : "";
            cells[26] = ctx ? F(g.ExtR, "0.0000") : "";
            cells[27] = ctx ? F(g.RPlanTicks, "0.##") : "";
            cells[28] = ctx ? F(g.RActTicks, "0.##") : "";
            cells[29] = ctx ? g.DataState : "";
            // A Censored row records OPEN and no R, because the trade had not resolved.
            cells[30] = cf ? (ev == "Censored" ? "OPEN" : g.Outcome) : "";
            cells[31] = cf && ev != "Censored" ? F(g.R, "0.0000") : "";
            cells[32] = cf ? F(g.MfeR, "0.0000") : "";
            cells[33] = cf ? F(g.MaeR, "0.0000") : "";
            cells[34] = cf ? F(g.ExitPx, "0.########") : "";
            cells[35] = cf ? g.Approx : "";
            cells[36] = ctx ? F(g.RoomR, "0.00") : "";
            cells[37] = ctx ? g.RoomKind : "";
            cells[38] = ctx && g.Obstacles >= 0 ? g.Obstacles.ToString(inv) : "";
            cells[39] = ctx ? F(TpRunR, "0.00") : "";
            // FollowSource and FollowBars are left empty in these rows; NamedRow can fill them by
            // name.
            cells[40] = "";
            cells[41] = "";
            cells[42] = ctx ? g.SweepSeq : "";
            cells[43] = ctx && g.SweepBarsToChoch != int.MinValue ? g.SweepBarsToChoch.ToString(inv) : "";
            cells[44] = ctx && g.SweepCnt >= 0 ? g.SweepCnt.ToString(inv) : "";
            cells[45] = ctx ? g.SessPhase : "";
            cells[46] = ctx ? g.OnPos : "";
            cells[47] = ctx ? g.OrPos : "";
            cells[48] = ctx ? g.IbPos : "";
            cells[49] = ctx ? F(g.Er, "0.000") : "";
            cells[50] = ctx ? F(g.VolRatio, "0.000") : "";
            cells[51] = ctx ? g.Regime : "";
            cells[52] = ctx && g.Contacts >= 0 ? g.Contacts.ToString(inv) : "";
            cells[53] = ctx ? F(g.MaxPenPct, "0.0") : "";
            cells[54] = ctx ? F(g.Speed, "0.000") : "";
            cells[55] = ctx ? g.RetestKind : "";
            cells[56] = ctx ? F(g.VwapDist, "0.000") : "";
            cells[57] = ctx ? F(g.ChochVwapDist, "0.000") : "";
            cells[58] = ctx ? g.Checklist : "";
            cells[59] = ctx ? g.CheckWhy : "";
            // Incrementing here gives each row the next EventId at the moment it is built.
            cells[60] = (++evSeq).ToString(inv);
            // Exit time is the current bar time and is written only for the two events that close
            // a trade.
            cells[61] = ev == "Resolved" || ev == "Counterfactual" ? nowT.ToString("yyyy.MM.dd HH:mm", inv) : "";
            cells[62] = g != null ? (g.OriginRealtime ? "1" : "0") : (Rt ? "1" : "0");
            cells[63] = cfgHash;
            return Enqueue(string.Join(",", cells));
        }

        /// <summary>
        /// Builds the 256-entry lookup table for the reflected, table-driven CRC-32 used by Crc32.
        /// </summary>
        private static uint[] MakeCrcTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0u; i < 256u; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1u) != 0u ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        /// <summary>
        /// CRC-32 of the UTF-8 bytes of text, as eight lowercase hex digits. It is used to seal
        /// rows and to check them when read back.
        /// </summary>
        internal static string Crc32(string text)
        {
            uint crc = uint.MaxValue;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
                crc = crcTable[(crc ^ b) & 0xFFu] ^ (crc >> 8);
            return (crc ^ uint.MaxValue).ToString("x8");
        }

        /// <summary>
        /// Appends the row's checksum as its final column, which is RowCheck in the header.
        /// </summary>
        private static string Sealed(string row)
        {
            return row + "," + Crc32(row);
        }

        /// <summary>
        /// A line is intact only if it has exactly the expected column count and its last column
        /// equals the CRC of everything before the last comma. Lines cut short by a torn write fail
        /// the first check.
        /// </summary>
        internal static bool RowIntact(string line, int columns)
        {
            if (line.Split(',').Length != columns)
                return false;
            int cut = line.LastIndexOf(',');
            return Crc32(line.Substring(0, cut)) == line.Substring(cut + 1);
        }

        /// <summary>
        /// Adds a sealed row to the queue or drops it when the queue is full. The first call of a
        /// run also queues a RunStart row that records the config hash, context mode,
        /// historical-ledger flag and platform time zone.
        /// </summary>
        private bool Enqueue(string row)
        {
            if (!runStarted)
            {
                runStarted = true;
                string info = "cfg=" + cfgHash
                    + ";context=" + (ctxOn ? "on" : "off")
                    + ";ledgerHistorical=" + (LedgerHistorical ? "1" : "0")
                    + ";platformTz=" + NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo.Id.Replace(",", " ");
                // Added ahead of the capacity check, so RunStart is queued even if the row that
                // triggered it is then dropped.
                eventQ.Add(Sealed(NamedRow("RunStart", info, 0, "", 0, new Dictionary<string, string>())));
            }
            if (eventQ.Count >= EventsQMax)
            {
                // Only the first drop is printed; the rest are counted and later reported as one
                // Dropped row by FlushEvents.
                if (evDropped++ == 0)
                    Print("GALDALIN SLM events: queue full (" + EventsQMax.ToString() + ") - new rows are being DROPPED and counted");
                return false;
            }
            eventQ.Add(Sealed(row));
            return true;
        }

        /// <summary>
        /// Builds a row for events that carry no setup or signal object. The 11 head columns come
        /// from EvHead, and every later column is blank unless named holds its header name.
        /// EventId, ConfigHash and a default OriginRealtime are always set. The tail has
        /// columns.Length - 12 cells, so it stops before RowCheck, which Sealed appends.
        /// </summary>
        private string NamedRow(string ev, string reason, int setupId, string sigId, int dir, Dictionary<string, string> named)
        {
            string[] columns = EventsHeader.Split(',');
            string[] tail = new string[columns.Length - 12];
            for (int i = 0; i < tail.Length; i++)
                tail[i] = "";
            named["EventId"] = (++evSeq).ToString(CultureInfo.InvariantCulture);
            named["ConfigHash"] = cfgHash;
            if (!named.ContainsKey("OriginRealtime"))
                named["OriginRealtime"] = Rt ? "1" : "0";
            foreach (KeyValuePair<string, string> pair in named)
            {
                int index = Array.IndexOf(columns, pair.Key);
                // Header names that are unknown or fall inside the head columns are ignored.
                if (index >= 11 && index - 11 < tail.Length)
                    tail[index - 11] = pair.Value;
            }
            return EvHead(ev, reason, setupId, sigId, dir) + "," + string.Join(",", tail);
        }

        /// <summary>
        /// Position of EventId in the header, 60 with the current column list; FlushEvents uses it
        /// to match queued rows against rows already on disk.
        /// </summary>
        private static int EventIdIndex()
        {
            return Array.IndexOf(EventsHeader.Split(','), "EventId");
        }

        private string EvHead(string ev, string reason, int setupId, string sigId, int dir)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            return string.Join(",", new string[]
            {
                "7", auditRunId, ModelTag(), nowT.ToString("yyyy.MM.dd HH:mm", inv), nowBar.ToString(inv),
                Rt ? "1" : "0", setupId.ToString(inv), sigId, ev, reason, dir == 1 ? "BUY" : dir == -1 ? "SELL" : ""
            });
        }

        /// <summary>
        /// Writes the queued rows to the events file in one append and clears the queue. It runs in
        /// four steps: report drops, open the file once per run (archive a file with a different
        /// header, then create the header and the run sidecar), remove rows already on disk after a
        /// failed write, then append. On any exception the queue is kept and evRetry is set, so the
        /// next call deduplicates first.
        /// </summary>
        private void FlushEvents()
        {
            // The drop count goes in the FollowSource column of a Dropped row. It is written only
            // if the queue has room, and otherwise waits for a later flush.
            if (evDropped > evDropReported && eventQ.Count < EventsQMax)
            {
                eventQ.Add(Sealed(NamedRow("Dropped", "queue-full", 0, "", 0, new Dictionary<string, string>
                {
                    { "FollowSource", (evDropped - evDropReported).ToString(CultureInfo.InvariantCulture) }
                })));
                evDropReported = evDropped;
            }
            // With nothing queued or no path set, the file is not touched.
            if (eventQ.Count == 0 || eventsPath == null)
                return;
            try
            {
                if (!eventsReady)
                {
                    // An existing file whose first line is not exactly this header is renamed with
                    // a millisecond timestamp suffix rather than appended to. This keeps the file
                    // to one column layout.
                    if (File.Exists(eventsPath) && EventsRead(eventsPath).Split('\n')[0].TrimEnd('\r') != EventsHeader)
                    {
                        string moved = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(eventsPath),
                            System.IO.Path.GetFileNameWithoutExtension(eventsPath) + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".csv");
                        File.Move(eventsPath, moved);
                        Print("GALDALIN SLM events: " + System.IO.Path.GetFileName(eventsPath) + " had another or a torn header - moved to " + System.IO.Path.GetFileName(moved));
                    }
                    if (!File.Exists(eventsPath))
                        EventsAppend(eventsPath, EventsHeader + "\r\n");
                    eventsReady = true;
                    evRetry = false;
                    WriteProvenance();
                }
                if (evRetry)
                {
                    string text = EventsRead(eventsPath);
                    string[] lines = text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                    // A file not ending in a newline had its last row cut short; a line break is
                    // appended so new rows start on a fresh line, and the partial line is skipped
                    // below.
                    bool torn = text.Length > 0 && !text.EndsWith("\n");
                    if (torn)
                        EventsAppend(eventsPath, "\r\n");
                    int idColumn = EventIdIndex();
                    int columnCount = EventsHeader.Split(',').Length;
                    HashSet<string> written = new HashSet<string>();
                    for (int i = 1; i < lines.Length - (torn ? 1 : 0); i++)
                    {
                        if (!RowIntact(lines[i], columnCount))
                            continue;
                        string[] cells = lines[i].Split(',');
                        if (cells[1] == auditRunId)
                            written.Add(cells[idColumn]);
                    }
                    // Queued rows whose EventId is already in the file are removed, so a partly
                    // completed earlier append is not written twice.
                    eventQ.RemoveAll(r =>
                    {
                        string[] parts = r.Split(',');
                        return parts.Length > idColumn && written.Contains(parts[idColumn]);
                    });
                    // If every queued row was already on disk, nothing needs appending.
                    if (eventQ.Count == 0)
                    {
                        evRetry = false;
                        return;
                    }
                }
                EventsAppend(eventsPath, string.Join("\r\n", eventQ) + "\r\n");
                eventQ.Clear();
                evRetry = false;
            }
            catch (Exception ex)
            {
                evRetry = true;
                evFailedWrites++;
                Print("GALDALIN SLM events: " + ex.Message + " - will retry next bar (" + eventQ.Count.ToString() + " rows pending)");
            }
        }

        /// <summary>
        /// Lists the indicator's settings as sorted name=value lines: every public instance
        /// property marked as a NinjaScript parameter, plus the four hidden tuning properties.
        /// Properties whose names start with Telegram are left out, and a getter that throws is
        /// written as an empty value.
        /// </summary>
        private string ConfigText()
        {
            List<string> items = new List<string>();
            foreach (PropertyInfo prop in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                bool isParameter = prop.GetCustomAttributes(typeof(NinjaScriptPropertyAttribute), true).Length != 0;
                bool isHidden = prop.Name == "ExcludeTestedZones" || prop.Name == "RequireFreshGap"
                    || prop.Name == "MaxRiskTicks" || prop.Name == "MaxRiskAtr";
                if (!isParameter && !isHidden)
                    continue;
                if (prop.Name.StartsWith("Telegram"))
                    continue;
                object value = null;
                try { value = prop.GetValue(this, null); } catch { }
                items.Add(prop.Name + "=" + Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            // Ordinal sorting gives the same text for the same settings regardless of culture or
            // reflection order.
            items.Sort(StringComparer.Ordinal);
            return string.Join("\n", items);
        }

        /// <summary>
        /// Writes a plain-text sidecar next to the events file describing the run: run id, model,
        /// instrument, primary period, time zones, config hash, first event bar time, and the full
        /// settings list. It is called once when the file is first opened for the run and
        /// overwrites any older sidecar at that path. Failures are only printed and do not stop
        /// event logging.
        /// </summary>
        private void WriteProvenance()
        {
            try
            {
                string config = ConfigText();
                string text = "run=" + auditRunId
                    + "\nindicator=GALDALIN SLM " + Version + " (" + ModelTag() + ")"
                    + "\ninstrument=" + Instrument.MasterInstrument.Name
                    + "\nprimary=" + BarsPeriod.Value.ToString() + "m"
                    + "\nplatformTz=" + NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo.Id
                    + "\nsessionTz=America/New_York (Eastern Standard Time)"
                    + "\ncontext=" + (ctxOn ? "on" : "off")
                    + "\nconfigHash=" + cfgHash
                    + "\nfirstEventBar=" + nowT.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    + "\nwritten=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + "\n\n" + config + "\n";
                // The sidecar name is the events file name with _events_ replaced by _run_ and a
                // .txt extension.
                string runPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(eventsPath),
                    System.IO.Path.GetFileNameWithoutExtension(eventsPath).Replace("_events_", "_run_") + ".txt");
                File.WriteAllText(runPath, text);
            }
            catch (Exception ex)
            {
                Print("GALDALIN SLM provenance: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the room, in R multiples, from entry to the nearest opposing level that lies
        /// strictly between entry and target, and reports that level's label and how many such
        /// levels exist. Example: a long at 100 with target 110 and r = 2, with a weak level at 104
        /// and PDH at 106, gives count 2, kind Weak and 4 / 2 = 2.0 R. It returns NaN with kind NA
        /// when context is off, r is not positive, or entry or target is NaN.
        /// </summary>
        private double RoomScan(int dir, double entry, double r, double target, double pdh, double pdl, double pwh, double pwl, out string kind, out int count)
        {
            kind = "NA";
            count = -1;
            if (!ctxOn || !(r > 0d) || double.IsNaN(target) || double.IsNaN(entry))
                return double.NaN;
            // Half a tick is the tolerance both for between-ness and for treating two levels as
            // the same price.
            double eps = TickSize * 0.5;
            List<KeyValuePair<double, string>> levels = new List<KeyValuePair<double, string>>();
            string inside = "";
            Action<double, string> add = (level, label) =>
            {
                if (double.IsNaN(level))
                    return;
                bool between = dir == 1
                    ? level > entry + eps && level < target - eps
                    : level < entry - eps && level > target + eps;
                if (!between)
                    return;
                // A level within half a tick of one already listed is skipped, so the label added
                // first wins. That is why the adds below run in a fixed order.
                foreach (KeyValuePair<double, string> known in levels)
                {
                    if (Math.Abs(known.Key - level) < eps)
                        return;
                }
                levels.Add(new KeyValuePair<double, string>(level, label));
            };
            // An opposing zone that contains the entry is recorded as the entry sitting inside it,
            // keeping the first such label; otherwise its near edge is offered as a level, which
            // is the bottom for longs and the top for shorts.
            Action<double, double, string> addZone = (top, bot, label) =>
            {
                if (entry >= bot - eps && entry <= top + eps)
                {
                    if (inside == "")
                        inside = label;
                    return;
                }
                add(dir == 1 ? bot : top, label);
            };

            add(weakPx, "Weak");
            if (dir == 1)
                add(strongHi, "StrongHigh");
            else
                add(strongLo, "StrongLow");
            foreach (PrevStrong prev in dir == 1 ? arHi : arLo)
                add(prev.Px, "PrevStrong");
            if (dir == 1)
            {
                add(pdh, "PDH");
                add(pwh, "PWH");
            }
            else
            {
                add(pdl, "PDL");
                add(pwl, "PWL");
            }
            // Longs are blocked by supply zones (direction -1) and shorts by demand; breakers
            // count when they face the same direction as the trade.
            foreach (SdZone zone in cSd)
            {
                if (zone.Dir == -dir)
                    addZone(zone.Top, zone.Bot, dir == 1 ? "Supply" : "Demand");
            }
            foreach (SdZone zone in cBrk)
            {
                if (zone.Dir == dir)
                    addZone(zone.Top, zone.Bot, "Breaker");
            }
            // Only pools touched at least ShelfMinCnt times count as shelves.
            foreach (Pool pool in dir == 1 ? hiPool : lowPool)
            {
                if (pool.Cnt >= ShelfMinCnt)
                    add(pool.Px, "Shelf");
            }

            // Entry inside an opposing zone means no room: 0 R, with the zone itself counted as
            // one more obstacle.
            if (inside != "")
            {
                kind = "Inside" + inside;
                count = levels.Count + 1;
                return 0d;
            }
            count = levels.Count;
            // With nothing in the way the room is NaN. The kind is ClearPartial when the prior-day
            // or prior-week level on that side was missing, because the scan could not check it.
            if (count == 0)
            {
                bool partial = dir == 1
                    ? double.IsNaN(pdh) || double.IsNaN(pwh)
                    : double.IsNaN(pdl) || double.IsNaN(pwl);
                kind = partial ? "ClearPartial" : "Clear";
                return double.NaN;
            }
            double nearest = double.NaN;
            string nearestKind = "";
            foreach (KeyValuePair<double, string> level in levels)
            {
                if (double.IsNaN(nearest) || Math.Abs(level.Key - entry) < Math.Abs(nearest - entry))
                {
                    nearest = level.Key;
                    nearestKind = level.Value;
                }
            }
            kind = nearestKind;
            return Math.Abs(nearest - entry) / r;
        }

        /// <summary>
        /// Records a pool sweep at the current bar while context is on. The oldest entries are
        /// removed first so that at most SweepMemory (20) sweeps are kept.
        /// </summary>
        private void NoteSweep(int side, Pool p)
        {
            if (!ctxOn)
                return;
            sweeps.Add(new SweepRec { Bar = CurrentBar, Side = side, Cnt = p.Cnt, Px = p.Px });
            while (sweeps.Count > SweepMemory)
                sweeps.RemoveAt(0);
        }
    }
}
