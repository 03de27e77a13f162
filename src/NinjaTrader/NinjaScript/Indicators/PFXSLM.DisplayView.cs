/*
 * Decides which recorded chart drawings are visible for the current view mode and builds the array
 * of price labels drawn beside them. RefreshDrawingView is the core: it gathers active, nearby and
 * recent items into tag sets, then shows, hides or collects each entry in displayDrawings.
 * ChangeView flips the review-chart or panel-details mode inside a custom event, saves the choice
 * and redraws. Right chart margin is shared between instances through reference-counted entries in
 * marginStates. Standalone view preferences are kept in a per-instrument XML file, and an
 * execution display can take over through SetExecutionDisplay.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Gui.Chart;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class PFXSLM : Indicator
    {
        /// <summary>
        /// Zero makes RefreshDrawingView use an ATR-based band instead; for example 8 ticks at a
        /// 0.25 tick size gives a 2.0 price band.
        /// </summary>
        [Range(0, int.MaxValue), Display(Name = "Context radius (ticks, 0 = off)", GroupName = "6 · Display", Order = 90)]
        public int ContextRadiusTicks { get; set; }

        /// <summary>
        /// In the review chart, true hides each finished signal's drawing whose tag ends in "O";
        /// outside review those drawings show regardless.
        /// </summary>
        [Display(Name = "Show result pills", GroupName = "6 · Display", Order = 91)]
        public bool ResultPills { get; set; }

        [Display(Name = "Show trade links", GroupName = "6 · Display", Order = 92)]
        public bool TradeLinks { get; set; }

        /// <summary>
        /// Set by SetExecutionDisplay; while true, LoadStandaloneLinks and SaveStandaloneLinks
        /// return without touching the preference file.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public bool ExecutionDisplay { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Action RefreshExecutionDisplay { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Action<bool> PersistTradeLinks { get; set; }

        /// <summary>
        /// Receives the new review-chart and panel-details flags after a toggle; when null,
        /// ChangeView writes them to the standalone file.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public Action<bool, bool> PersistViewModes { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public string SetupDisplay
        {
            get { return setupDisplay; }
        }

        [Browsable(false)]
        [XmlIgnore]
        public string TriggerDisplay
        {
            get { return triggerDisplay; }
        }

        [Browsable(false)]
        [XmlIgnore]
        public double PlannedDisplayStop
        {
            get { return displayStop; }
        }

        /// <summary>
        /// CompactExecution treats NaN here as no trigger and drops the setup and trigger rows.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public double PlannedDisplayTrigger
        {
            get { return displayTrigger; }
        }

        /// <summary>
        /// Works by diffing: each drawing's Shown flag records the last decision, so it only paints
        /// drawings that turn visible and removes drawings that turn hidden.
        /// </summary>
        private void RefreshDrawingView()
        {
            // No bar has formed yet, so Close[0] and atr[0] cannot be read.
            if (CurrentBar < 0)
                return;

            // Zones of live setups always stay visible, as does the last traded tag while any
            // signal is unfinished.
            HashSet<string> active = new HashSet<string>(setups.Where(s => s.ZoneTag != null).Select(s => s.ZoneTag));
            if (sigs.Any(g => !g.Done) && traded.Count > 0)
                active.Add(traded[traded.Count - 1].Tag);

            // With no radius set, band is the larger of 3 ATR and 20 ticks; ATR 1.5 and tick 0.25
            // give max(4.5, 5.0) = 5.0.
            double band = ContextRadiusTicks > 0 ? ContextRadiusTicks * Tick : Math.Max(atr[0] * 3, Tick * 20);
            HashSet<string> nearZones = new HashSet<string>();
            Setup newest = setups.LastOrDefault();

            // Without a setup, both sides are searched; otherwise only zones opposite the newest
            // setup's direction.
            int[] directions = newest == null ? new[] { -1, 1 } : new[] { -newest.Dir };
            foreach (int dir in directions)
            {
                // Breaker zones count with their direction flipped. Distance is zero when the
                // close lies inside the zone; a zone 100–102 with a close of 103.5 is 1.5 away.
                // Ties go to the newest zone, and anything farther than band yields null.
                SdZone nearest = sd.Concat(breakers)
                    .Where(z => (z.Breaker ? -z.Dir : z.Dir) == dir)
                    .OrderBy(z => Math.Max(0, Math.Max(z.Bot - Close[0], Close[0] - z.Top)))
                    .ThenByDescending(z => z.Born)
                    .FirstOrDefault(z => Math.Max(0, Math.Max(z.Bot - Close[0], Close[0] - z.Top)) <= band);
                if (nearest != null)
                    nearZones.Add(nearest.Tag);
            }

            // Keeps the newest 6 structure marks in review, 2 otherwise, plus any mark on a
            // setup's ChochBar.
            HashSet<string> shownMarks = new HashSet<string>(structMarks
                .OrderByDescending(m => m.Bar)
                .Take(ReviewChart ? 6 : 2)
                .Select(m => m.Tag));
            foreach (StructMark mark in structMarks)
            {
                if (setups.Any(s => s.ChochBar == mark.Bar))
                    shownMarks.Add(mark.Tag);
            }

            // Context zones not tied to a live setup, newest end time first, so newer zones win
            // caption space below.
            List<EZone> contextZones = eZones.Concat(spent)
                .Where(z => z.ContextOnly && !active.Contains(z.Tag))
                .OrderByDescending(z => z.EndTime)
                .ToList();

            // Minimum price gap between captions: the larger of 4 ticks and 0.3 ATR.
            double capGap = Math.Max(Tick * 4, atr[0] * 0.3);
            List<KeyValuePair<int, double>> placed = new List<KeyValuePair<int, double>>();
            // Mark labels go in first so zone captions avoid overlapping them.
            foreach (string tag in shownMarks)
            {
                DrawingRecord markLabel;
                if (displayDrawings.TryGetValue(tag + "t", out markLabel))
                    placed.Add(new KeyValuePair<int, double>(markLabel.Bar, markLabel.Price));
            }

            HashSet<string> captioned = new HashSet<string>();
            foreach (EZone zone in contextZones)
            {
                // Outside review, at most four context zones get captions.
                if (!ReviewChart && captioned.Count >= 4)
                    break;
                // An open zone (Right below zero) runs to the current bar; Left 100 with
                // CurrentBar 140 centres at bar 120.
                int centerBar = (SafeBar(zone.Left) + (zone.Right >= 0 ? zone.Right : CurrentBar)) / 2;
                double centerPrice = (zone.Top + zone.Bot) / 2;
                // A caption is skipped when something already placed is within capGap in price and
                // 20 bars in time; accepted captions block later ones.
                if (!placed.Any(q => Math.Abs(q.Value - centerPrice) < capGap && Math.Abs(q.Key - centerBar) < 20))
                {
                    captioned.Add(zone.Tag);
                    placed.Add(new KeyValuePair<int, double>(centerBar, centerPrice));
                }
            }

            HashSet<string> contextTags = new HashSet<string>(contextZones.Select(z => z.Tag));
            List<Sig> doneSigs = sigs.Where(g => g.Done).ToList();
            HashSet<string> doneTags = new HashSet<string>(doneSigs.Select(g => g.Tag));
            HashSet<string> recentTags = new HashSet<string>(doneSigs.Skip(Math.Max(0, doneSigs.Count - 2)).Select(g => g.Tag));
            List<DrawingRecord> labels = new List<DrawingRecord>();

            foreach (DrawingRecord d in displayDrawings.Values)
            {
                bool show = true;
                // Zone drawings not tied to an active or context zone keep show as true.
                if (d.Tag.StartsWith("GALDALIN_Z"))
                {
                    string family = contextTags.FirstOrDefault(t => TagFamily(d.Tag, t));
                    if (active.Any(t => TagFamily(d.Tag, t)))
                        show = true;
                    else if (family != null)
                        show = captioned.Contains(family);
                }
                else if (d.Tag.StartsWith("GALDALIN_ST"))
                {
                    show = shownMarks.Any(t => TagFamily(d.Tag, t));
                }
                else if (d.Tag.StartsWith("GALDALIN_L"))
                {
                    // Matches a signal's drawings by exact tag or by the tag followed by one of
                    // the listed letters.
                    string sigTag = doneTags.FirstOrDefault(t => d.Tag == t
                        || d.Tag.StartsWith(t + "E")
                        || d.Tag.StartsWith(t + "S")
                        || d.Tag.StartsWith(t + "T")
                        || d.Tag.StartsWith(t + "R")
                        || d.Tag == t + "O");
                    if (sigTag != null)
                        show = d.Tag == sigTag + "O" ? !ReviewChart || !ResultPills : ReviewChart || recentTags.Contains(sigTag);
                }
                else if (!ReviewChart)
                {
                    if (d.Tag.StartsWith("GALDALIN_SD"))
                        show = nearZones.Any(t => TagFamily(d.Tag, t));
                    else if (d.Tag.StartsWith("GALDALIN_PS"))
                        show = false;
                    else if (d.Tag.StartsWith("GALDALIN_SH") && d.Tag.Length > 11 && char.IsDigit(d.Tag[11]))
                        show = false;
                    else if (d.Tag.StartsWith("GALDALIN_K") || d.Tag.StartsWith("GALDALIN_SS"))
                        show = Math.Abs(d.Price - Close[0]) <= band;
                }

                // Labels are not drawn here but collected into the snapshot; the newest setup's
                // own zone label is skipped because trigger and invalidation labels are added for
                // it below.
                if (d.Kind == 2)
                {
                    if (show && (newest == null || d.Tag != newest.ZoneTag + "t"))
                        labels.Add(d);
                }
                else if (show && !d.Shown && d.Paint != null)
                {
                    d.Paint();
                }
                else if (!show && d.Shown)
                {
                    RemoveDrawObject(d.Tag);
                }
                // Recorded even for labels so the next refresh compares against this decision.
                d.Shown = show;
            }

            if (ShowZones && newest != null)
            {
                labels.Add(new DrawingRecord
                {
                    Tag = "ACTIVE_TRIGGER",
                    Kind = 2,
                    Bar = newest.GapBar,
                    Price = newest.Mid,
                    Text = "#" + newest.Id + " " + (newest.Dir > 0 ? "LONG" : "SHORT") + " trigger",
                    Color = Brushes.LightSkyBlue,
                    Priority = -2
                });
                labels.Add(new DrawingRecord
                {
                    Tag = "ACTIVE_STOP",
                    Kind = 2,
                    Bar = newest.GapBar,
                    Price = newest.Dir > 0 ? newest.Bot : newest.Top,
                    Text = "Invalidation",
                    Color = Brushes.LightCoral,
                    Priority = -1
                });

                // The qualifying break label reuses the price of that mark's drawing; without a
                // recorded drawing it is omitted.
                StructMark breakMark = structMarks.LastOrDefault(m => m.Bar == newest.ChochBar);
                DrawingRecord breakDrawing;
                if (breakMark != null && displayDrawings.TryGetValue(breakMark.Tag, out breakDrawing))
                {
                    labels.Add(new DrawingRecord
                    {
                        Tag = "ACTIVE_BREAK",
                        Kind = 2,
                        Bar = breakMark.Bar,
                        Price = breakDrawing.Price,
                        Text = "#" + newest.Id + " qualifying " + (breakMark.Choch ? "ChoCH" : "BOS"),
                        Color = Brushes.LightSkyBlue,
                        Priority = 0
                    });
                }
            }

            // Replaced as a whole array rather than edited in place.
            labelSnapshot = labels.ToArray();
        }

        /// <summary>
        /// chart true toggles ReviewChart, false toggles PanelDetails; the work runs through
        /// TriggerCustomEvent.
        /// </summary>
        private void ChangeView(bool chart)
        {
            TriggerCustomEvent(o =>
            {
                // Ignored once the display is torn down or before any bar exists.
                if (displayTerminated || CurrentBar < 0)
                    return;

                if (chart)
                    ReviewChart = !ReviewChart;
                else
                    PanelDetails = !PanelDetails;

                if (PersistViewModes != null)
                    PersistViewModes(ReviewChart, PanelDetails);
                else
                    SaveStandaloneLinks();

                // Everything is repainted and marked shown first, so RefreshDrawingView starts
                // from a fully visible set and removes only what the new mode hides.
                foreach (DrawingRecord record in displayDrawings.Values)
                {
                    if (record.Paint != null)
                    {
                        record.Paint();
                        record.Shown = true;
                    }
                }

                RefreshDrawingView();
                PublishDisplay();
                if (RefreshExecutionDisplay != null)
                    RefreshExecutionDisplay();
                ForceRefresh();
            }, null);
        }

        /// <summary>
        /// Copies the card field by field with the panel text size; without panel details only the
        /// listed rows survive. A null source returns null.
        /// </summary>
        private TeldeRa.SlmDisplay.Card CompactExecution(TeldeRa.SlmDisplay.Card source)
        {
            if (source == null)
                return null;

            return new TeldeRa.SlmDisplay.Card
            {
                Title = source.Title,
                Subtitle = source.Subtitle,
                Status = source.Status,
                Hero = source.Hero,
                HeroLabel = source.HeroLabel,
                HeroDetail = source.HeroDetail,
                Tone = source.Tone,
                Left = source.Left,
                Right = source.Right,
                LeftEnabled = source.LeftEnabled,
                RightEnabled = source.RightEnabled,
                ControlReason = source.ControlReason,
                Command = source.Command,
                Visible = source.Visible,
                RightAligned = source.RightAligned,
                Bottom = source.Bottom,
                FontSize = PanelTextSize,
                Rows = PanelDetails ? source.Rows : source.Rows.Where(r =>
                    r.Label == "Now"
                    || (r.Label == "Setup" && !double.IsNaN(displayTrigger))
                    || (r.Label == "Trigger / age" && !double.IsNaN(displayTrigger))
                    || r.Label == "Today"
                    || r.Label == "Stop risk"
                    || r.Label == "At stop"
                    || r.Label == "Locks").ToArray()
            };
        }

        /// <summary>
        /// The first reservation for a chart records its original margin and widens it to at least
        /// 250 units scaled by dpi; at dpi 1.5 and an original of 50 that is 375. Later instances
        /// on the same chart only raise Users.
        /// </summary>
        private void ReserveMargin(ChartControl chart, double dpi)
        {
            lock (marginStates)
            {
                // This instance already holds a reservation; only the width is recomputed for the
                // new dpi.
                if (marginChart != null)
                {
                    MarginState existing;
                    // Adjusts only while the margin still equals the applied value, so a margin
                    // changed elsewhere is left alone.
                    if (marginStates.TryGetValue(chart, out existing) && chart.Properties.BarMarginRight == existing.Applied)
                    {
                        int wanted = Math.Max(existing.Original, (int)Math.Ceiling(250 * dpi));
                        if (wanted != existing.Applied)
                        {
                            chart.Properties.BarMarginRight = wanted;
                            existing.Applied = wanted;
                        }
                    }
                    return;
                }

                MarginState state;
                if (!marginStates.TryGetValue(chart, out state))
                {
                    state = new MarginState { Original = chart.Properties.BarMarginRight };
                    state.Applied = Math.Max(state.Original, (int)Math.Ceiling(250 * dpi));
                    chart.Properties.BarMarginRight = state.Applied;
                    marginStates[chart] = state;
                }
                state.Users++;
                marginChart = chart;
            }
        }

        /// <summary>
        /// The last user on a chart restores the original margin, but only if the margin still
        /// holds the applied value; the entry is removed either way.
        /// </summary>
        private void ReleaseMargin()
        {
            lock (marginStates)
            {
                if (marginChart == null)
                    return;

                MarginState state;
                if (marginStates.TryGetValue(marginChart, out state))
                {
                    state.Users--;
                    if (state.Users == 0)
                    {
                        if (marginChart.Properties.BarMarginRight == state.Applied)
                            marginChart.Properties.BarMarginRight = state.Original;
                        marginStates.Remove(marginChart);
                    }
                }
                marginChart = null;
            }
        }

        /// <summary>
        /// Runs once per instance; linksLoaded is set before the read, so a failed load is not
        /// retried.
        /// </summary>
        private void LoadStandaloneLinks()
        {
            if (linksLoaded || ExecutionDisplay)
                return;
            linksLoaded = true;

            // The file name uses the upper-case hex SHA-256 of instrument, period type and period
            // value, so each instrument and timeframe has its own file.
            string key = Instrument.FullName + "|" + BarsPeriod.BarsPeriodType + "|" + BarsPeriod.Value;
            using (SHA256 sha = SHA256.Create())
            {
                string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "");
                linksPath = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "GALDALIN", "SLM-model-display-" + hash + ".xml");
            }

            try
            {
                if (File.Exists(linksPath))
                {
                    TeldeRa.SlmDisplay.Store store = TeldeRa.SlmDisplay.Store.Load(linksPath);
                    TradeLinks = store.Links;
                    // When the store carries no view preferences, ReviewChart and PanelDetails
                    // keep their current values.
                    if (store.HasViewPreferences)
                    {
                        ReviewChart = store.Review;
                        PanelDetails = store.Details;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed read only prints; properties keep their defaults.
                Print("GALDALIN SLM display preference unavailable: " + ex.Message);
            }
        }

        private void SaveStandaloneLinks()
        {
            // linksPath is null until LoadStandaloneLinks has run, so nothing is written before
            // that.
            if (ExecutionDisplay || linksPath == null)
                return;

            try
            {
                // Always marks view preferences as present so the next load restores both modes.
                new TeldeRa.SlmDisplay.Store
                {
                    Links = TradeLinks,
                    HasViewPreferences = true,
                    Review = ReviewChart,
                    Details = PanelDetails
                }.Save(linksPath);
            }
            catch (Exception ex)
            {
                Print("GALDALIN SLM display preference not saved: " + ex.Message);
            }
        }

        /// <summary>
        /// After this call the preference file is no longer read or written by this instance.
        /// </summary>
        public void SetExecutionDisplay(TeldeRa.SlmDisplay.Card card, TeldeRa.SlmDisplay.Result[] results)
        {
            ExecutionDisplay = true;
            executionCard = card;
            executionResults = results;
        }

        private string SetupIdentity(Setup s)
        {
            return "#" + s.Id + " " + TfTag();
        }

        /// <summary>
        /// Touch takes precedence over Tag; a long with Tag set reads "close above" followed by the
        /// formatted mid price.
        /// </summary>
        private string SetupWait(Setup s)
        {
            if (s.Touch)
                return "await touch";
            if (s.Tag)
                return "close " + (s.Dir > 0 ? "above " : "below ") + Px(s.Mid);
            return "await retrace";
        }

        /// <summary>
        /// Turns the setup's zone into a context zone ended on the current bar, so
        /// RefreshDrawingView can caption it once its tag is no longer active.
        /// </summary>
        private void RetireDisplay(Setup s, string reason)
        {
            lastSetupEnd = "#" + s.Id + " " + EndCaption(reason);
            foreach (EZone zone in eZones)
            {
                if (zone.Tag == s.ZoneTag)
                {
                    zone.EndReason = reason;
                    zone.EndTime = Time[0];
                    zone.ContextOnly = true;
                }
            }
        }
    }
}
