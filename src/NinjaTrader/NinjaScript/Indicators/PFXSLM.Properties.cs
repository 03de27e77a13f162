/*
 * Declares the user-set inputs of the PFXSLM indicator, arranged into numbered groups (entry,
 * risk, session, context, display, panel, alerts, colours, forward test) in NinjaTrader's property
 * grid, plus its chart name and two drawing helpers. Each colour Brush is paired with a hidden
 * string property, because the Brush itself is excluded from XML and the string form is what gets
 * saved and restored. RememberDrawing stores a description of a chart object under its tag in
 * displayDrawings and then draws it, or deletes the chart object when no paint action is given.
 * TagFamily decides whether a tag is a base tag or one of its three suffixed variants, so callers
 * can treat the group together.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net.Http;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class PFXSLM : Indicator
    {
        #region Properties

        /// <summary>
        /// Properties marked NinjaScriptProperty become part of the indicator's parameter list.
        /// Display's GroupName and Order place each row in the grid, and rows are sorted by Order
        /// within a group, not by where they are declared in this source.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Require a ChoCH before arming a gap", Order = 3, GroupName = "2 · Entry")]
        public bool RequireChoch { get; set; }

        [NinjaScriptProperty]
        [Range(3, 100)]
        [Display(Name = "Look back for the gap (candles)", Order = 4, GroupName = "2 · Entry")]
        public int FvgBack { get; set; }

        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "Look forward for the gap (candles)", Order = 5, GroupName = "2 · Entry")]
        public int FvgWindow { get; set; }

        /// <summary>
        /// FvgMinAtr and FvgMaxAtr are multiples of ATR, not price distances, so the same setting
        /// covers a different number of points as volatility changes; a minimum of 0 lets any gap
        /// size pass the lower limit.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 10)]
        [Display(Name = "Minimum gap size (x ATR)", Order = 6, GroupName = "2 · Entry")]
        public double FvgMinAtr { get; set; }

        [NinjaScriptProperty]
        [Range(0, 50)]
        [Display(Name = "Maximum gap size (x ATR, 0 = no limit)", Order = 7, GroupName = "2 · Entry")]
        public double FvgMaxAtr { get; set; }

        [NinjaScriptProperty]
        [Range(1, 200)]
        [Display(Name = "ATR length", Order = 8, GroupName = "2 · Entry")]
        public int AtrLen { get; set; }

        [NinjaScriptProperty]
        [Range(1, 500)]
        [Display(Name = "Give up after (candles)", Order = 9, GroupName = "2 · Entry")]
        public int SetupExpiry { get; set; }

        /// <summary>
        /// The 1 to 99 range leaves out 0 and 100, so the entry level can never be set exactly on
        /// either edge of the gap.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 99)]
        [Display(Name = "Entry level (% of gap height from its far edge)", Order = 10, GroupName = "2 · Entry")]
        public double RetracePct { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Entry trigger", Description = "Confirmation close: history matches live. First touch: history is bar-close only unless Tick Replay is enabled.", Order = 11, GroupName = "2 · Entry")]
        public GaldalinEntryMode EntryMode { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Only trade WITH the higher-timeframe bias", Order = 12, GroupName = "2 · Entry")]
        public bool UseBiasGate { get; set; }

        /// <summary>
        /// Labels that start with spaces mark child rows of the toggle above them; BiasGateTf and
        /// BiasGateEma keep their values even while UseBiasGate is off.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 1440)]
        [Display(Name = "  bias timeframe (minutes)", Order = 13, GroupName = "2 · Entry")]
        public int BiasGateTf { get; set; }

        [NinjaScriptProperty]
        [Range(5, 200)]
        [Display(Name = "  bias EMA length", Order = 14, GroupName = "2 · Entry")]
        public int BiasGateEma { get; set; }

        /// <summary>
        /// The target is a multiple of the risk distance, from half the risk (0.5) up to ten times
        /// it.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0.5, 10)]
        [Display(Name = "Target (risk : reward)", Order = 1, GroupName = "3 · Risk")]
        public double TpRunR { get; set; }

        /// <summary>
        /// A value of 0 is allowed by the range and switches the minimum stop distance off, as the
        /// label states; any positive value is a count of instrument ticks.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 10000)]
        [Display(Name = "Minimum stop distance (ticks, 0 = off)", Order = 2, GroupName = "3 · Risk")]
        public int MinRTicks { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Skip a signal if a level sits before its target", Order = 3, GroupName = "3 · Risk")]
        public bool UseStructFilter { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Breakeven on structure close", Order = 4, GroupName = "3 · Risk")]
        public bool RunBE { get; set; }

        [NinjaScriptProperty]
        [Range(0, 5)]
        [Display(Name = "Risk % of account (panel sizing only)", Order = 5, GroupName = "3 · Risk")]
        public double RiskPct { get; set; }

        /// <summary>
        /// The range uses double literals so its bounds have the same type as the double property;
        /// 0 is the label's "off" value.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0d, 1000000000d)]
        [Display(Name = "  account size, for that row (0 = off)", Order = 6, GroupName = "3 · Risk")]
        public double AccountSize { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Go flat by a set time", Order = 1, GroupName = "4 · Session")]
        public bool UseFlat { get; set; }

        /// <summary>
        /// With hours 0 to 23 and minutes 0 to 59, FlatHourNy and FlatMinuteNy can express any
        /// clock time in a day; for example, 15 and 55 give 15:55 New York time.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 23)]
        [Display(Name = "  flat at hour (New York)", Order = 2, GroupName = "4 · Session")]
        public int FlatHourNy { get; set; }

        [NinjaScriptProperty]
        [Range(0, 59)]
        [Display(Name = "  minute", Order = 3, GroupName = "4 · Session")]
        public int FlatMinuteNy { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show resting liquidity shelves (equal H/L)", Order = 1, GroupName = "5 · Context")]
        public bool ShowShelves { get; set; }

        [NinjaScriptProperty]
        [Range(2, 5)]
        [Display(Name = "  minimum equal touches to draw", Order = 2, GroupName = "5 · Context")]
        public int ShelfMinCnt { get; set; }

        /// <summary>
        /// A tolerance of 0 is allowed, which gives equal highs and lows no ATR-based margin; 2 is
        /// the widest setting.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2)]
        [Display(Name = "Equal high/low tolerance (x ATR)", Order = 3, GroupName = "5 · Context")]
        public double SweepEqTol { get; set; }

        [NinjaScriptProperty]
        [Range(10, 1000)]
        [Display(Name = "Levels stay live for (candles)", Order = 4, GroupName = "5 · Context")]
        public int SweepMaxAge { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show strong supply / demand zones", Order = 5, GroupName = "5 · Context")]
        public bool ShowSd { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "  only displacement-backed (strong) zones", Order = 6, GroupName = "5 · Context")]
        public bool SdStrong { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "  when a zone breaks", Order = 7, GroupName = "5 · Context")]
        public GaldalinSdBroken SdBroken { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show key levels", Order = 8, GroupName = "5 · Context")]
        public bool ShowKeyLvls { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "  previous day high / low (PDH / PDL)", Order = 9, GroupName = "5 · Context")]
        public bool ShowPD { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "  previous week high / low (PWH / PWL)", Order = 10, GroupName = "5 · Context")]
        public bool ShowPW { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "  midnight open (00:00 New York)", Order = 11, GroupName = "5 · Context")]
        public bool ShowMid { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "  New York AM open (08:30 New York)", Order = 12, GroupName = "5 · Context")]
        public bool ShowNyO { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show equilibrium (50% of the dealing range)", Order = 13, GroupName = "5 · Context")]
        public bool ShowEq { get; set; }

        /// <summary>
        /// ShowSessMap and ShowVwap have no NinjaScriptProperty, so they are still public settings
        /// in the grid but are left out of the indicator's parameter list. The same holds for
        /// StructKeep, SignalKeep, ShadeRisk, ShowOutcome, NumberArrows, InspectSignal, ApproachAtr
        /// and the last four display settings.
        /// </summary>
        [Display(Name = "Show the session map (overnight, opening range, IB - New York)", Order = 14, GroupName = "5 · Context")]
        public bool ShowSessMap { get; set; }

        [Display(Name = "Show the session VWAP (resets 18:00 New York)", Order = 15, GroupName = "5 · Context")]
        public bool ShowVwap { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show gap zones", Order = 1, GroupName = "6 · Display")]
        public bool ShowZones { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show ChoCH / BOS labels", Order = 2, GroupName = "6 · Display")]
        public bool ShowStruct { get; set; }

        /// <summary>
        /// 0 is a valid setting here; the label gives it the meaning of keeping only the labels
        /// currently in use.
        /// </summary>
        [Range(0, 50)]
        [Display(Name = "  past ChoCH / BOS labels kept (0 = only those in use)", Order = 3, GroupName = "6 · Display")]
        public int StructKeep { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show strong high / low levels", Order = 4, GroupName = "6 · Display")]
        public bool ShowStrong { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Reveal previous strong levels on approach", Order = 5, GroupName = "6 · Display")]
        public bool ShowPrevStrong { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show the weak level (the target)", Order = 6, GroupName = "6 · Display")]
        public bool ShowWeak { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Draw entry / stop / target lines", Order = 7, GroupName = "6 · Display")]
        public bool ShowLevels { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Keep past-trade levels on chart (review)", Order = 8, GroupName = "6 · Display")]
        public bool KeepLevels { get; set; }

        [Range(0, 50)]
        [Display(Name = "  past signals kept on the chart", Order = 9, GroupName = "6 · Display")]
        public int SignalKeep { get; set; }

        [Display(Name = "  shade the risk and reward", Order = 10, GroupName = "6 · Display")]
        public bool ShadeRisk { get; set; }

        [Display(Name = "  tag the result when a signal finishes", Order = 11, GroupName = "6 · Display")]
        public bool ShowOutcome { get; set; }

        /// <summary>
        /// LvlBars is a minimum length counted in candles, with a floor of 5.
        /// </summary>
        [NinjaScriptProperty]
        [Range(5, 200)]
        [Display(Name = "Minimum length of the level lines (candles)", Order = 12, GroupName = "6 · Display")]
        public int LvlBars { get; set; }

        [NinjaScriptProperty]
        [Range(0, 30)]
        [Display(Name = "  stagger between tags (candles)", Order = 13, GroupName = "6 · Display")]
        public int LvlStagger { get; set; }

        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "De-clutter zones overlapping by this % (0 = off)", Order = 14, GroupName = "6 · Display")]
        public int DeclutterPct { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Hide the lesser zone when zones overlap", Order = 15, GroupName = "6 · Display")]
        public bool HideOverlap { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Tag which engine fired each signal", Order = 16, GroupName = "6 · Display")]
        public bool SigEngineTag { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Text size (all labels)", Order = 17, GroupName = "6 · Display")]
        public GaldalinTextSize TxtSize { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Stop price tags overlapping", Order = 18, GroupName = "6 · Display")]
        public GaldalinTagFix TagFix { get; set; }

        /// <summary>
        /// The lower bound of 0.1 keeps the spacing between held-apart tags above zero ATR.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0.1, 2)]
        [Display(Name = "  how far apart to hold them (x ATR)", Order = 19, GroupName = "6 · Display")]
        public double TagGap { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show the status panel", Order = 1, GroupName = "7 · Panel")]
        public bool ShowPanel { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "  include the bias rows", Order = 2, GroupName = "7 · Panel")]
        public bool ShowBias { get; set; }

        /// <summary>
        /// The three panel timeframes are independent minute counts from 1 to 1440, where 1440
        /// minutes is one day.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 1440)]
        [Display(Name = "  timeframe 1 (minutes)", Order = 3, GroupName = "7 · Panel")]
        public int BiasTf1 { get; set; }

        [NinjaScriptProperty]
        [Range(1, 1440)]
        [Display(Name = "  timeframe 2 (minutes)", Order = 4, GroupName = "7 · Panel")]
        public int BiasTf2 { get; set; }

        [NinjaScriptProperty]
        [Range(1, 1440)]
        [Display(Name = "  timeframe 3 (minutes)", Order = 5, GroupName = "7 · Panel")]
        public int BiasTf3 { get; set; }

        [NinjaScriptProperty]
        [Range(5, 200)]
        [Display(Name = "  panel bias EMA length", Order = 6, GroupName = "7 · Panel")]
        public int BiasEma { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Panel position", Order = 7, GroupName = "7 · Panel")]
        public GaldalinPanelPos PanelPos { get; set; }

        [Display(Name = "Number the signal arrows", Order = 8, GroupName = "7 · Panel")]
        public bool NumberArrows { get; set; }

        /// <summary>
        /// 0 means off; any other value picks a signal number, up to 1,000,000.
        /// </summary>
        [Range(0, 1000000)]
        [Display(Name = "Inspect signal # (0 = off)", Order = 9, GroupName = "7 · Panel")]
        public int InspectSignal { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Fire an alert on every signal", Order = 1, GroupName = "8 · Alerts")]
        public bool AlertOn { get; set; }

        /// <summary>
        /// AlertSound is a plain file name string, and per its label it refers to the NinjaTrader
        /// sounds folder.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "  sound file (in NinjaTrader\\sounds)", Order = 2, GroupName = "8 · Alerts")]
        public string AlertSound { get; set; }

        [NinjaScriptProperty]
        [Range(0, 3600)]
        [Display(Name = "  re-arm after (seconds)", Order = 3, GroupName = "8 · Alerts")]
        public int AlertRearmSec { get; set; }

        /// <summary>
        /// Its Order of 7 places this row after the Telegram rows (Orders 4 to 6) in the Alerts
        /// group, even though it is declared before them.
        /// </summary>
        [Range(0, 5)]
        [Display(Name = "Alert when price nears an armed entry (x ATR, 0 = off)", Order = 7, GroupName = "8 · Alerts")]
        public double ApproachAtr { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Also send to Telegram", Order = 4, GroupName = "8 · Alerts")]
        public bool TelegramOn { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "  bot token", Order = 5, GroupName = "8 · Alerts")]
        public string TelegramBotToken { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "  chat id", Order = 6, GroupName = "8 · Alerts")]
        public string TelegramChatId { get; set; }

        /// <summary>
        /// A WPF Brush is not written to XML directly, so XmlIgnore excludes it; the grid edits it
        /// through Display while the string property below carries its saved value.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Up (pastel blue)", Order = 1, GroupName = "9 · Colours")]
        public Brush CBull { get; set; }
        /// <summary>
        /// Browsable(false) hides this mirror from the grid. The getter turns CBull into text with
        /// Serialize.BrushToString, and the setter rebuilds CBull from saved text, so restoring a
        /// saved indicator also restores the colour. The other colour pairs follow the same
        /// pattern.
        /// </summary>
        [Browsable(false)]
        public string CBullSerializable { get { return Serialize.BrushToString(CBull); } set { CBull = Serialize.StringToBrush(value); } }

        [XmlIgnore]
        [Display(Name = "Down (off-white)", Order = 2, GroupName = "9 · Colours")]
        public Brush CBear { get; set; }
        [Browsable(false)]
        public string CBearSerializable { get { return Serialize.BrushToString(CBear); } set { CBear = Serialize.StringToBrush(value); } }

        [XmlIgnore]
        [Display(Name = "Bearish zones (slate)", Order = 3, GroupName = "9 · Colours")]
        public Brush CBearZone { get; set; }
        [Browsable(false)]
        public string CBearZoneSerializable { get { return Serialize.BrushToString(CBearZone); } set { CBearZone = Serialize.StringToBrush(value); } }

        [XmlIgnore]
        [Display(Name = "Target / reward", Order = 4, GroupName = "9 · Colours")]
        public Brush CTarget { get; set; }
        [Browsable(false)]
        public string CTargetSerializable { get { return Serialize.BrushToString(CTarget); } set { CTarget = Serialize.StringToBrush(value); } }

        /// <summary>
        /// CStruct has the same Order (4) as CTarget, so Order alone does not decide which of the
        /// two comes first in the Colours group.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Structure & levels (neutral)", Order = 4, GroupName = "9 · Colours")]
        public Brush CStruct { get; set; }
        [Browsable(false)]
        public string CStructSerializable { get { return Serialize.BrushToString(CStruct); } set { CStruct = Serialize.StringToBrush(value); } }

        [XmlIgnore]
        [Display(Name = "Stop level", Order = 5, GroupName = "9 · Colours")]
        public Brush CStopLvl { get; set; }
        [Browsable(false)]
        public string CStopLvlSerializable { get { return Serialize.BrushToString(CStopLvl); } set { CStopLvl = Serialize.StringToBrush(value); } }

        [XmlIgnore]
        [Display(Name = "Panel title", Order = 6, GroupName = "9 · Colours")]
        public Brush CTitle { get; set; }
        [Browsable(false)]
        public string CTitleSerializable { get { return Serialize.BrushToString(CTitle); } set { CTitle = Serialize.StringToBrush(value); } }

        [NinjaScriptProperty]
        [Display(Name = "Write the forward-test ledger", Order = 1, GroupName = "10 · Forward test")]
        public bool LedgerOn { get; set; }

        /// <summary>
        /// LedgerStart is a full DateTime input; per its label, signals are counted for the ledger
        /// from this date.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "  count signals from (date)", Order = 2, GroupName = "10 · Forward test")]
        public DateTime LedgerStart { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "  ledger name", Order = 3, GroupName = "10 · Forward test")]
        public string LedgerName { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "  also write on historical bars (backtests)", Order = 4, GroupName = "10 · Forward test")]
        public bool LedgerHistorical { get; set; }

        /// <summary>
        /// SameBar is declared with the forward-test inputs, but its GroupName and Order (7) put it
        /// in the Risk group, right after the account size row.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "One bar hits stop AND target", Order = 7, GroupName = "3 · Risk")]
        public GaldalinSlmSameBar SameBar { get; set; }

        /// <summary>
        /// Orders 4 to 7 place the session window rows after the three flat-by-time rows in the
        /// Session group.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Only signal inside a session window", Order = 4, GroupName = "4 · Session")]
        public bool UseSession { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "  hours are in this timezone", Order = 5, GroupName = "4 · Session")]
        public GaldalinSlmSessTz SessionTz { get; set; }

        /// <summary>
        /// The start and end hours are separate inputs that each accept 0 to 23; the grid does not
        /// require the end hour to be later than the start hour.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 23)]
        [Display(Name = "  session start hour (0-23)", Order = 6, GroupName = "4 · Session")]
        public int SessionStart { get; set; }

        [NinjaScriptProperty]
        [Range(0, 23)]
        [Display(Name = "  session end hour (0-23)", Order = 7, GroupName = "4 · Session")]
        public int SessionEnd { get; set; }

        /// <summary>
        /// Orders 8 and 9 put the time-exit rows last in the Risk group, after SameBar.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Simulate the strategy's time exit", Order = 8, GroupName = "3 · Risk")]
        public bool TimeExit { get; set; }

        /// <summary>
        /// TimeExitBars counts bars from the fill, with a floor of 5.
        /// </summary>
        [NinjaScriptProperty]
        [Range(5, 1000)]
        [Display(Name = "  after (bars from the fill)", Order = 9, GroupName = "3 · Risk")]
        public int TimeExitBars { get; set; }

        /// <summary>
        /// Orders in the 90s put this row and the three below it at the end of their groups, after
        /// every lower-numbered row.
        /// </summary>
        [Display(Name = "Review chart history", GroupName = "6 · Display", Order = 93)]
        public bool ReviewChart { get; set; }

        [Display(Name = "Expanded panel details", GroupName = "7 · Panel", Order = 91)]
        public bool PanelDetails { get; set; }

        /// <summary>
        /// PanelTextSize accepts 11 to 16 and ChartLabelSize accepts 10 to 16, so the two size
        /// ranges differ at their lower end.
        /// </summary>
        [Range(11, 16)]
        [Display(Name = "Panel text size", GroupName = "7 · Panel", Order = 92)]
        public int PanelTextSize { get; set; }

        [Range(10, 16)]
        [Display(Name = "Chart label size", GroupName = "6 · Display", Order = 94)]
        public int ChartLabelSize { get; set; }
        #endregion

        /// <summary>
        /// The name shown for the indicator on charts and in lists is the fixed prefix followed by
        /// Version, not the class name PFXSLM.
        /// </summary>
        public override string DisplayName
        {
            get { return "GALDALIN SLM " + Version; }
        }

        /// <summary>
        /// The record keeps every argument, including the paint delegate, so displayDrawings holds
        /// the full description of each chart object by its tag. Here kind and other are passed
        /// through unchanged; only paint affects what happens now. Text and color default to null
        /// when they are left out.
        /// </summary>
        private void RememberDrawing(string tag, int kind, int bar, double price, double other, Action paint, string text = null, Brush color = null)
        {
            // Assigning through the indexer by tag makes the new record the entry for that tag, so
            // later calls with the same tag describe the same chart object.
            displayDrawings[tag] = new DrawingRecord
            {
                Tag = tag,
                Kind = kind,
                Bar = bar,
                Price = price,
                Other = other,
                Paint = paint,
                Text = text,
                Color = color
            };
            // When paint is given, it runs right away to draw the object. When paint is null, the
            // record is still stored, but RemoveDrawObject deletes any chart object that has this
            // tag. For example, RememberDrawing("z1", 0, 10, 5.0, 4.0, null) stores a record for
            // "z1" and clears its drawing.
            if (paint != null) paint();
            else RemoveDrawObject(tag);
        }

        /// <summary>
        /// TagFamily is static and reads no instance state; it only compares strings, with no
        /// prefix or pattern matching.
        /// </summary>
        private static bool TagFamily(string tag, string family)
        {
            // The check is true only for an exact match or the family plus exactly one of "t", "m"
            // or "c". For family "s5", it accepts "s5", "s5t", "s5m" and "s5c", and rejects "s50"
            // and "s5x".
            return tag == family || tag == family + "t" || tag == family + "m" || tag == family + "c";
        }
    }
}
