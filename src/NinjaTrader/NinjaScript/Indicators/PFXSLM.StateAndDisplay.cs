/*
 * Builds the chart display for the indicator from its setups, zones and signals, and shows it in a
 * WPF overlay on the chart. PublishDisplay turns the newest setup, nearby zones, completed signals
 * and panel rows into text, hover hints, result records and a summary card, all held in fields.
 * DrawAlignedDisplay reads those fields and converts bar and price positions into
 * device-independent coordinates. It then hands a frame to an overlay view on the chart's
 * dispatcher, creating the view and a 500 ms refresh timer the first time. ReleaseDisplay stops
 * further drawing and tears the view, timer and callbacks down on that dispatcher. The fields
 * below hold the indicator's running state, and several are volatile because the drawing side
 * reads them.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.Core.FloatingPoint;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class PFXSLM : Indicator
    {
        /// <summary>
        /// The file reads and appends go through assignable static delegates, so a reassignment
        /// changes file access for every instance at once.
        /// </summary>
        internal static Action<string,string> EventsAppend = File.AppendAllText;
        internal static Func<string,string> EventsRead = File.ReadAllText;
        /// <summary>
        /// Built once when the type initialises and shared by all instances.
        /// </summary>
        private static readonly uint[] crcTable = MakeCrcTable();
        /// <summary>
        /// A single client is shared by all instances for the life of the process.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();
        internal static Action<string,string> LedgerAppend = File.AppendAllText;
        /// <summary>
        /// Static, so every instance drawing on the same chart control shares one entry with
        /// Original, Applied and Users counts.
        /// </summary>
        private static readonly Dictionary<ChartControl,MarginState> marginStates = new Dictionary<ChartControl,MarginState>();
        class Pool { public double Px; public int Bar, Cnt; }
        class PrevStrong { public double Px; public int Bar; public bool Plus, Drawn; public string Tag; }
        class SdZone { public double Top,Bot; public int Dir,ObBar; public bool Breaker,Tested; public int Born,BrBar; public string Tag; }
        /// <summary>
        /// Right starts at -1. PublishDisplay shows EndReason and EndTime for zones with no live
        /// setup, and it places the zone's hover hint at Trigger.
        /// </summary>
        class EZone { public double Top,Bot; public int Dir,Left,Right=-1; public bool Tested,ContextOnly,Inverted; public string Tag; public int SetupId; public double Trigger; public string EndReason=""; public DateTime EndTime; }
        class TZone { public double Top,Bot; public int Dir,Left,Right; public string Tag; public bool HasConn; }
        /// <summary>
        /// ZoneTag links a setup to its EZone's Tag. Mid is shown as the trigger, Bot (long) or Top
        /// (short) as the invalidation, and ArmBar is the base for its age.
        /// </summary>
        class Setup { public int Dir; public double Top,Bot,Mid,Anchor,Push; public int GapBar,ArmBar,ChochBar,Left; public bool Tag; public string ZoneTag; public bool Touch; public int Id,FirstTestBar=-1; public bool Approached; public string HeldBy=""; public int Contacts; public double MaxPen; }
        class Sig { public bool OriginRealtime;
            /// <summary>
            /// NaN, -1, int.MinValue and empty-string defaults mark values not yet measured. Done
            /// and DoneBar mark a finished signal, and DoneBar is used as an absolute bar index.
            /// </summary>
            public bool Written; public int Dir,Bar,Seq,Stage=0,SetupId,GateBias,GapTimingBars; public DateTime Time; public double Entry,Sl,Tp,Bos=double.NaN,R,SpreadAtSignal,MfeR,MaeR,GapAtr,ExitPx=double.NaN,ExtR=double.NaN,RPlanTicks=double.NaN,RActTicks=double.NaN,RoomR=double.NaN,GapTop=double.NaN,GapBot=double.NaN; public bool Done,Ledgered,Queued,Retired; public int ChochBar=-1,DoneBar=-1,PendExit, Obstacles=-1; public string Tag,Outcome="",Approx="",Grade="",GradeWhy="",DataState="",ShadowReason="",RoomKind="",SweepSeq=""; public string SessPhase="",OnPos="",OrPos="",IbPos=""; public string Regime=""; public int SweepBarsToChoch=int.MinValue, SweepCnt=-1; public double Er=double.NaN, VolRatio=double.NaN; public double MaxPenPct=double.NaN, Speed=double.NaN, VwapDist=double.NaN, ChochVwapDist=double.NaN; public int Contacts=-1; public int LedgerTries, LedgerNextBar; public bool ZoneTested;
            public bool GateReady;
public string RetestKind="", Checklist="", CheckWhy="";
        }
        class KeyLvl { public double Px; public string Txt; public System.Windows.Media.Brush C; public int FromBar; }
        class CompletedBar { public double High,Low; public int Bias; public bool Ready; }
        class StructMark { public string Tag; public int Bar; public bool Choch; }
        class SweepRec { public int Bar,Side,Cnt; public double Px; }
        /// <summary>
        /// Start and End are minutes after midnight, so 18*60 is 1080. For ON the start is after
        /// the end, which means the window spans midnight.
        /// </summary>
        class SessWin { public string Name; public int Start,End; public double H,L,FH=double.NaN,FL=double.NaN; public int From=-1,FFrom=-1,Bars,LastMin; public bool Building,Ok,Anchored,Gapped; public DateTime TradeDate,FTradeDate,LastT; }
        class Follow { public int SetupId,Dir,From; public double Top,Bot; public string Source; public bool Origin; }
        /// <summary>
        /// K selects the row kind and T its tone. P holds the pairs whose keys make up a Chips row,
        /// and L and V are the label and value.
        /// </summary>
        class PRow { public int K,T,Pri; public List<KeyValuePair<string,int>> P; public string L="",V=""; }
        /// <summary>
        /// A Priority below 1 is kept when labels are built. The default of 1 lets the tag prefix
        /// decide the rank instead.
        /// </summary>
        class DrawingRecord { public string Tag,Text; public int Kind,Bar; public double Price,Other; public System.Windows.Media.Brush Color; public Action Paint; public int Priority=1; public bool Shown=true; }
        class MarginState { public int Original,Applied,Users; }
    /// <summary>
    /// Recomputes every display field from current state, so it must run after the state for the
    /// bar has been updated.
    /// </summary>
    private void PublishDisplay()
    {
        LoadStandaloneLinks();
        RefreshDrawingView();
        // The newest armed setup is the one displayed; null when there are none.
        Setup display=setups.Count==0?null:setups[setups.Count-1];
        // With no setup, huntState 1 means a ChoCH has been seen and a gap is awaited.
        setupDisplay=display==null?(huntState==1?"ChoCH · waiting for gap":RequireChoch?"Waiting for ChoCH":"Waiting for gap"):SetupIdentity(display)+(display.Dir>0?" Long · ":" Short · ")+SetupWait(display);
        // The age is counted in closed bars since arming. With CurrentBar 120, ArmBar 112 and
        // SetupExpiry 20 this reads "8/20 closed bars".
        triggerDisplay=display==null?(lastSetupEnd==""?"No setup armed":"Last: "+lastSetupEnd):Px(display.Mid)+" · "+(CurrentBar-display.ArmBar)+"/"+SetupExpiry+" closed bars";
        // The stop is the far edge of the zone for the setup's direction. Both values are NaN with
        // no setup.
        displayTrigger=display==null?double.NaN:display.Mid; displayStop=display==null?double.NaN:display.Dir>0?display.Bot:display.Top;
        Kill("GALDALIN_SETUP_BREAK");
        List<ZoneHint> zh=new List<ZoneHint>();
        if (ShowZones) foreach (EZone z in eZones)
        {
            Setup current=setups.FirstOrDefault(a=>a.ZoneTag==z.Tag);
            // The distance is 0 inside the zone, otherwise the gap to the nearer edge. With Top
            // 100, Bot 99, Close 101.5, Tick 0.25 and a radius of 4 ticks, 1.5 exceeds 1.0, so the
            // zone is skipped. Zones owned by a setup are never filtered, and a radius of 0 turns
            // the filter off.
            if (current==null && ContextRadiusTicks>0 && Math.Max(0,Math.Max(z.Bot-Close[0],Close[0]-z.Top))>ContextRadiusTicks*Tick) continue;
            // Hints sit three bars to the right of the current bar at the trigger price.
            zh.Add(new ZoneHint{Bar=CurrentBar+3,Price=z.Trigger,Text="#"+z.SetupId+" "+BarsPeriod.Value+" "+BarsPeriod.BarsPeriodType+"\n"+(current==null?"Context · "+z.EndReason+" · "+z.EndTime.ToString("g"):SetupWait(current)+"\nAge "+(CurrentBar-current.ArmBar)+" / "+SetupExpiry+" closed bars")+"\nTrigger level: "+Px(z.Trigger)+" (not a promised fill)"});
        }
        // The ChoCH marker is placed 3 ticks beyond the zone edge: above Top for longs, below Bot
        // for shorts.
        if (ShowZones && RequireChoch && display!=null) zh.Add(new ZoneHint{Bar=display.ChochBar,Price=display.Dir>0?display.Top+Tick*3:display.Bot-Tick*3,Text=SetupIdentity(display)+" · structure-break candle; marker height is not the broken swing price."});
        // Published as a fresh array, so readers on the drawing side never see a half-built list.
        zoneHints=zh.ToArray();
        // The exit time converts DoneBar into a bars-ago offset, clamped at 0. A DoneBar of -1
        // falls back to the current bar's time. Only the first 200 completed signals in list order
        // are kept.
        if (!ExecutionDisplay && ResultPills) modelResults=sigs.Where(g=>g.Done).Select(g=>new TeldeRa.SlmDisplay.Result{Id=auditRunId+":"+g.Seq,Origin=g.OriginRealtime?"MODEL realtime signal":"MODEL historical signal",EntryTime=g.Time,ExitTime=g.DoneBar>=0?Time[Math.Max(0,CurrentBar-g.DoneBar)]:Time[0],Entry=g.Entry,Exit=g.ExitPx,EntryBar=g.Bar,ExitBar=g.DoneBar,R=g.R,Direction=g.Dir,Outcome=g.Outcome+(g.Approx==""?"":" · "+g.Approx)}).Take(200).ToArray();
        List<PRow> rows=panelRows;
        if (!ExecutionDisplay)
        {
            // Right alignment covers both right-hand positions, and Bottom covers both lower
            // positions.
            TeldeRa.SlmDisplay.Card card=new TeldeRa.SlmDisplay.Card{Title="GALDALIN SLM",Subtitle=Version+" · "+Instrument.FullName+" · "+BarsPeriod.Value+"m · MODEL",HeroLabel="MODEL RESULTS",Hero="No completed signals",CompactModel=true,FontSize=PanelTextSize,Visible=ShowPanel,RightAligned=PanelPos==GaldalinPanelPos.TopRight || PanelPos==GaldalinPanelPos.BottomRight,Bottom=PanelPos==GaldalinPanelPos.BottomRight || PanelPos==GaldalinPanelPos.BottomLeft};
            // A Hero row is the model summary; the last one shown becomes the card hero.
            PRow recent=rows==null?null:rows.LastOrDefault(r=>r.K==PRowKind.Hero);
            // The hero row's label, value and tone override the card's default hero.
            if (recent!=null){card.Hero=recent.L;card.HeroDetail=recent.V;card.Tone=recent.T;}
            List<TeldeRa.SlmDisplay.Row> modelRows=new List<TeldeRa.SlmDisplay.Row>(); string section="";
            // A Title row is skipped and a Divider starts a section. The Now and Trigger rows are
            // inserted under SETUP, and inside SETUP only the Room and Held rows pass through.
            // Chips join their pair keys and a Note shows its label as the value.
            if (rows!=null) foreach (PRow row in rows) { if (row.K==PRowKind.Title) continue; if (row.K==PRowKind.Divider) { section=row.L; modelRows.Add(new TeldeRa.SlmDisplay.Row{Label=row.L,Section=true}); if (section=="SETUP") { modelRows.Add(new TeldeRa.SlmDisplay.Row("Now",setupDisplay,PTone.Accent,"")); modelRows.Add(new TeldeRa.SlmDisplay.Row("Trigger / age",triggerDisplay,PTone.Muted,"Trigger level is not a promised execution price.")); } continue; } if (section=="SETUP" && row.L!="Room" && row.L!="Held") continue; if (row.K==PRowKind.Hero) { modelRows.Add(new TeldeRa.SlmDisplay.Row{Value=row.L,Tone=row.T,Emphasis=true,Detail="MODEL outcomes; not account P&L"}); if (row.V!="") modelRows.Add(new TeldeRa.SlmDisplay.Row("Recent",row.V,PTone.Muted,"")); continue; } modelRows.Add(new TeldeRa.SlmDisplay.Row(row.K==PRowKind.Note?"":row.L,row.K==PRowKind.Chips?string.Join("  ",row.P.Select(p=>p.Key)):(row.K==PRowKind.Note?row.L:row.V),row.T,"")); }
            // Walks backwards so removals don't shift unvisited entries, dropping headers that are
            // last or followed by another header. For [A, B, row], B is kept and A is removed.
            for (int i=modelRows.Count-1;i>=0;i--) if (modelRows[i].Section && (i==modelRows.Count-1 || modelRows[i+1].Section)) modelRows.RemoveAt(i);
            // Without details or inspection, the card is rebuilt as a current-state view. An open
            // signal outranks an armed setup. Only the Bias (renamed HTF bias) and Structure rows
            // survive, followed by setup or signal levels.
            if (!PanelDetails && InspectSignal<=0) { card.CompactModel=false; card.HeroLabel="CURRENT STATE · MODEL"; Sig open=sigs.LastOrDefault(g=>!g.Done); card.Hero=open!=null?"Open model signal":display!=null?(display.Dir>0?"Long setup":"Short setup"):(huntState==1?"Waiting for gap":RequireChoch?"Waiting for ChoCH":"Waiting for gap"); card.HeroDetail=open!=null?(open.Dir>0?"Long":"Short")+" #"+open.Seq:display!=null?SetupIdentity(display)+" · "+SetupWait(display):"No setup armed"; card.Tone=open!=null || display!=null?PTone.Accent:PTone.Muted; List<TeldeRa.SlmDisplay.Row> setupRows=new List<TeldeRa.SlmDisplay.Row>(); foreach (TeldeRa.SlmDisplay.Row r in modelRows.Where(r=>r.Label=="Bias" || r.Label=="Structure")) setupRows.Add(new TeldeRa.SlmDisplay.Row(r.Label=="Bias"?"HTF bias":r.Label,r.Value,r.Tone,"")); if(display!=null){setupRows.Add(new TeldeRa.SlmDisplay.Row("Trigger",Px(display.Mid),PTone.Accent,""));setupRows.Add(new TeldeRa.SlmDisplay.Row("Invalidation",Px(display.Dir>0?display.Bot:display.Top),PTone.Bad,""));setupRows.Add(new TeldeRa.SlmDisplay.Row("Age",(CurrentBar-display.ArmBar)+" / "+SetupExpiry+" bars",0,""));} if(open!=null){setupRows.Add(new TeldeRa.SlmDisplay.Row("Model entry",Px(open.Entry),0,""));setupRows.Add(new TeldeRa.SlmDisplay.Row("Model stop",Px(open.Sl),PTone.Bad,""));setupRows.Add(new TeldeRa.SlmDisplay.Row("Model target",Px(open.Tp),PTone.Good,""));} modelRows=setupRows; }
            card.Rows=modelRows.ToArray(); modelCard=card;
        }
    }
    private void DrawAlignedDisplay(NinjaTrader.Gui.Chart.ChartControl control, NinjaTrader.Gui.Chart.ChartScale scale)
    {
        // Nothing is drawn after release or during hit testing.
        if (displayTerminated || control==null || ChartBars==null || ChartPanel==null || IsInHitTest) return;
        // A missing card becomes an invisible one, so the view still gets a frame.
        TeldeRa.SlmDisplay.Card card=ExecutionDisplay?CompactExecution(executionCard):modelCard; TeldeRa.SlmDisplay.Result[] items=ExecutionDisplay?executionResults:modelResults; if (card==null) card=new TeldeRa.SlmDisplay.Card{Visible=false};
        // Chart coordinates are device pixels, and dividing by the DPI scale gives WPF units. At
        // 150% scaling, x 300 becomes 200.
        var ps=System.Windows.PresentationSource.FromVisual(control); double dx=1,dy=1; if (ps!=null && ps.CompositionTarget!=null) { dx=ps.CompositionTarget.TransformToDevice.M11; dy=ps.CompositionTarget.TransformToDevice.M22; }
        List<TeldeRa.SlmDisplay.Projection> projections=new List<TeldeRa.SlmDisplay.Projection>();
        if (ResultPills)
        {
            // Trade projections are only built in review or inspect mode.
            if (ReviewChart || InspectSignal>0) foreach(TeldeRa.SlmDisplay.Result item in items)
            {
                // Execution results carry times and are mapped to bars; model results already
                // carry bar indices. Results whose bar can't be found (negative) are skipped.
                int entry=ExecutionDisplay?BarsArray[0].GetBar(item.EntryTime):item.EntryBar; int exit=ExecutionDisplay?BarsArray[0].GetBar(item.ExitTime):item.ExitBar; if(entry<0 || exit<0) continue;
                // A copy with the resolved bar indices, so the shared result arrays are left
                // unchanged.
                TeldeRa.SlmDisplay.Result placed=new TeldeRa.SlmDisplay.Result{Id=item.Id,Origin=item.Origin,Outcome=item.Outcome,Currency=item.Currency,CostBasis=item.CostBasis,EntryTime=item.EntryTime,ExitTime=item.ExitTime,Entry=item.Entry,Exit=item.Exit,Net=item.Net,R=item.R,Quantity=item.Quantity,Direction=item.Direction,Money=item.Money,EntryBar=entry,ExitBar=exit};
                projections.Add(new TeldeRa.SlmDisplay.Projection{Trade=placed,X1=control.GetXByBarIndex(ChartBars,entry)/dx,X2=control.GetXByBarIndex(ChartBars,exit)/dx,Y1=scale.GetYByValue(item.Entry)/dy,Y2=scale.GetYByValue(item.Exit)/dy});
            }
        }
        // Toggling links persists through the host callback when one is set, else to standalone
        // storage, then forces a repaint.
        TeldeRa.SlmDisplay.Frame frame=new TeldeRa.SlmDisplay.Frame { Card=card, Bounds=new System.Windows.Rect(ChartPanel.X/dx,ChartPanel.Y/dy,ChartPanel.W/dx,ChartPanel.H/dy), Trades=projections.ToArray(), Links=TradeLinks, ToggleLinks=()=>{ TradeLinks=!TradeLinks; if (PersistTradeLinks!=null) PersistTradeLinks(TradeLinks); else SaveStandaloneLinks(); ForceRefresh(); }, Review=ReviewChart, Details=PanelDetails, ToggleReview=()=>ChangeView(true), ToggleDetails=()=>ChangeView(false), LabelSize=ChartLabelSize };
        // ToIndex is clamped at 0 so an empty chart still gives a valid index.
        frame.LastBarX=control.GetXByBarIndex(ChartBars,Math.Max(0,ChartBars.ToIndex))/dx;
        var labels=new List<TeldeRa.SlmDisplay.RailLabel>();
        // The key is the tick-rounded price in invariant round-trip format, so labels at the same
        // price share a key. Tags with the Z prefix rank 0, the SD prefix 2, and all others 1.
        foreach(DrawingRecord d in labelSnapshot) labels.Add(new TeldeRa.SlmDisplay.RailLabel{Key=Instrument.MasterInstrument.RoundToTickSize(d.Price).ToString("R",System.Globalization.CultureInfo.InvariantCulture),Text=d.Text,PriceText=Px(d.Price),Y=scale.GetYByValue(d.Price)/dy,X=control.GetXByBarIndex(ChartBars,d.Bar)/dx,Color=d.Color,Priority=d.Priority<1?d.Priority:(d.Tag.StartsWith("GALDALIN_Z")?0:(d.Tag.StartsWith("GALDALIN_SD")?2:1))});
        frame.Labels=labels.ToArray();
        // Each zone hint becomes a 16-wide hover box centred on its bar and price.
        List<TeldeRa.SlmDisplay.Hint> frameHints=new List<TeldeRa.SlmDisplay.Hint>(); foreach(ZoneHint z in zoneHints) frameHints.Add(new TeldeRa.SlmDisplay.Hint{Bounds=new System.Windows.Rect(control.GetXByBarIndex(ChartBars,z.Bar)/dx-8,scale.GetYByValue(z.Price)/dy-8,16,16),Text=z.Text}); frame.Hints=frameHints.ToArray();
        // At most one dispatcher call is pending at a time. Frames built while one is pending are
        // discarded, and the pending call presents the frame it captured.
        if (displayQueued) return; displayQueued=true;
        control.Dispatcher.BeginInvoke(new Action(() => {
            // The flag is cleared first so the next draw can queue again. The terminated check
            // covers a release that happens between queuing and running.
            displayQueued=false; if (displayTerminated) return;
            // The view and a 500 ms timer are created once, on the UI thread.
            if (displayView==null) { displayView=new TeldeRa.SlmDisplay.View{HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top}; UserControlCollection.Add(displayView); displayTimer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(500)}; displayTimer.Tick+=DisplayTick; displayTimer.Start(); }
            // The view is sized to the whole control each time, because the control may have been
            // resized.
            ReserveMargin(control,dx); displayView.Width=control.ActualWidth; displayView.Height=control.ActualHeight; displayView.Present(frame);
        }));
    }
    /// <summary>
    /// Each tick asks the host to refresh execution data, if it has a callback, and then requests a
    /// chart repaint.
    /// </summary>
    private void DisplayTick(object sender,EventArgs e) { if (RefreshExecutionDisplay!=null) RefreshExecutionDisplay(); ForceRefresh(); }
    private void ReleaseDisplay()
    {
        // The flag is set at once so later draws and queued frames stop. The view is copied to a
        // local because the field is cleared inside the dispatched action.
        displayTerminated=true; TeldeRa.SlmDisplay.View view=displayView; if (view==null) return;
        // Teardown order: stop and unhook the timer, release the margin, release the view, then
        // remove it from the chart.
        view.Dispatcher.BeginInvoke(new Action(() => { if (displayTimer!=null) { displayTimer.Stop(); displayTimer.Tick-=DisplayTick; displayTimer=null; } ReleaseMargin(); view.Release(); UserControlCollection.Remove(view); displayView=null; }));
        // Execution results are reset to an empty array rather than null, so later enumeration
        // still works.
        RefreshExecutionDisplay=null; PersistTradeLinks=null; PersistViewModes=null; executionCard=null; executionResults=new TeldeRa.SlmDisplay.Result[0];
    }
        /// <summary>
        /// -1 means the series index has not been assigned.
        /// </summary>
        int S_DAY=-1, S_WEEK=-1, S_B1=-1, S_B2=-1, S_B3=-1, S_GATE=-1, S_M1=-1;
        Dictionary<int,CompletedBar> completed=new Dictionary<int,CompletedBar>();
        DateTime previousFlatTime=DateTime.MinValue;
        /// <summary>
        /// Unique per instance, written as 32 hex digits with no hyphens. Result Ids join it with
        /// the signal's Seq, as in "&lt;id&gt;:7".
        /// </summary>
        readonly string auditRunId=Guid.NewGuid().ToString("N");
        /// <summary>
        /// NaN means no swing of that kind has been found yet.
        /// </summary>
        double lastSH=double.NaN, lastSL=double.NaN, prevSH=double.NaN, prevSL=double.NaN;
        int lastSHbar=-1, lastSLbar=-1;
        double strongHi=double.NaN, strongLo=double.NaN;
        int strongHiBar=-1, strongLoBar=-1, mintedHiBar=-1, mintedLoBar=-1;
        List<PrevStrong> arLo=new List<PrevStrong>(), arHi=new List<PrevStrong>();
        int weakDrawn=-1; double weakPx=double.NaN;
        List<Pool> lowPool=new List<Pool>(), hiPool=new List<Pool>();
        List<SdZone> sd=new List<SdZone>(), breakers=new List<SdZone>();
        int lastSdUpBar=-1, lastSdDnBar=-1;
        int huntBar=-1;
        List<Setup> setups=new List<Setup>();
        List<EZone> eZones=new List<EZone>(), spent=new List<EZone>();
        List<TZone> traded=new List<TZone>();
        List<Sig> sigs=new List<Sig>();
        List<StructMark> structMarks=new List<StructMark>();
        int liveBar=-1;
        Dictionary<string,int> ends=new Dictionary<string,int>();
        string lastRefusal=""; int lastRefusalBar=-1;
        List<Sig> shadows=new List<Sig>(), ledgerQ=new List<Sig>(); List<string> eventQ=new List<string>();
        DateTime nowT; int nowBar=-1; string cfgHash="";
        // --- SESSIONS ---
        List<SweepRec> sweeps=new List<SweepRec>();
        /// <summary>
        /// ON runs from 1080 to 570, across midnight. OR is the 15 minutes 570–585, and IB the 60
        /// minutes 570–630.
        /// </summary>
        SessWin sOn=new SessWin{Name="ON",Start=18*60,End=9*60+30},
                sOr=new SessWin{Name="OR",Start=9*60+30,End=9*60+45},
                sIb=new SessWin{Name="IB",Start=9*60+30,End=10*60+30};
        DateTime curTradeDate=DateTime.MinValue, lastM1Ny=DateTime.MinValue;
        int m1Done=-1;
        DateTime vwapDate=DateTime.MinValue;
        List<Sig> inspectLog=new List<Sig>();
        List<Follow> follows=new List<Follow>();
        Dictionary<string,DrawingRecord> displayDrawings=new Dictionary<string,DrawingRecord>();
        /// <summary>
        /// Replaced as whole arrays rather than changed in place, and read by DrawAlignedDisplay on
        /// the chart's thread.
        /// </summary>
        volatile DrawingRecord[] labelSnapshot=new DrawingRecord[0];
        /// <summary>
        /// These placeholder texts show until the first PublishDisplay.
        /// </summary>
        volatile string setupDisplay="Waiting for data", triggerDisplay="n/a";
        double displayStop=double.NaN, displayTrigger=double.NaN;
        volatile TeldeRa.SlmDisplay.Result[] executionResults=new TeldeRa.SlmDisplay.Result[0];
        volatile TeldeRa.SlmDisplay.Result[] modelResults=new TeldeRa.SlmDisplay.Result[0];
        double liveEntry=double.NaN, liveStop=double.NaN, liveTarget=double.NaN;
        double liveBos=double.NaN;
        double midOpen=double.NaN, nyAmOpen=double.NaN;
        int dayStartBar=-1, wkStartBar=-1;
        int nyDatePrev=-1, nyWeekPrev=-1;
        List<string> klTags=new List<string>(), shelfTags=new List<string>();
        List<SdZone> cSd=new List<SdZone>(), cBrk=new List<SdZone>();
        int cSdUpBar=-1, cSdDnBar=-1;
        string breakTag="";
        string lastSetupEnd="";
        class ZoneHint { public int Bar; public double Price; public string Text; }
        volatile ZoneHint[] zoneHints=new ZoneHint[0];
    }
}
