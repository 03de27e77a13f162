/*
 * Draws a rounded information panel of typed rows in a corner of the chart, and keeps a CSV ledger
 * of finished signals with queued, retried writes. Rendering measures every row with the same
 * height function used to fit and to lay out the rows, so drawn positions match the computed panel
 * height. Signals enter the ledger through QueueLedger and leave through FlushLedger on later bars
 * or FlushLedgerFinal at the end of the run, and every write goes through TryWriteRow, which opens
 * or rotates the file first. FinishRun closes out open shadows, follows and live signals as
 * censored events before the final flushes. Small string helpers format room, checks, size and
 * hold reasons for the panel, and the public series expose signal values to other scripts.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using SharpDX.Direct2D1;
using DirectWrite = SharpDX.DirectWrite;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class PFXSLM : Indicator
    {
        private void RenderLegacyPanel(ChartControl chartControl, ChartScale chartScale)
        {
            // Reads the shared row list once into a local, so a reassignment of panelRows while
            // this frame is drawn cannot swap the list partway through.
            List<PRow> rows = panelRows;
            if (!ShowPanel || rows == null || rows.Count == 0 || IsInHitTest || RenderTarget == null) return;
            // Font size in pixels by text-size setting: Auto 10, Small 11, Normal 12, Large 13.5,
            // and any other value 15.
            float fs = TxtSize == GaldalinTextSize.Auto ? 10f
                     : TxtSize == GaldalinTextSize.Small  ? 11f : TxtSize == GaldalinTextSize.Normal ? 12f
                     : TxtSize == GaldalinTextSize.Large  ? 13.5f : 15f;
            float pad = 12f, ins = fs * 1.05f;
            // Width is clamped between 12 and 24 font sizes and otherwise follows the chart width.
            // For example, at fs 12 on a 1000 px wide panel it is min(288, max(144, 976)) = 288,
            // leaving an inner width of 288 - 2 × 12.6 = 262.8 and a label column of 78.84.
            float panelW = Math.Min(fs * 24f, Math.Max(fs * 12f, ChartPanel.W - 2f * pad));
            float inner = panelW - 2f * ins;
            float labW = inner * 0.30f;
            DirectWrite.Factory fac = Core.Globals.DirectWriteFactory;
            // The previous antialias mode is saved here and put back after drawing, so other
            // renderers on this target keep their own setting.
            var prev = RenderTarget.AntialiasMode;
            RenderTarget.AntialiasMode = AntialiasMode.PerPrimitive;
            using (DirectWrite.TextFormat fReg = new DirectWrite.TextFormat(fac, "Segoe UI", DirectWrite.FontWeight.Regular, DirectWrite.FontStyle.Normal, fs))
            using (DirectWrite.TextFormat fLab = new DirectWrite.TextFormat(fac, "Segoe UI", DirectWrite.FontWeight.Bold,    DirectWrite.FontStyle.Normal, fs * 0.74f))
            using (DirectWrite.TextFormat fChip= new DirectWrite.TextFormat(fac, "Segoe UI", DirectWrite.FontWeight.SemiBold,DirectWrite.FontStyle.Normal, fs * 0.86f))
            using (DirectWrite.TextFormat fTitle=new DirectWrite.TextFormat(fac, "Segoe UI", DirectWrite.FontWeight.SemiBold,DirectWrite.FontStyle.Normal, fs * 1.15f))
            using (DirectWrite.TextFormat fHero= new DirectWrite.TextFormat(fac, "Segoe UI", DirectWrite.FontWeight.SemiBold,DirectWrite.FontStyle.Normal, fs * 1.60f))
            using (DirectWrite.TextFormat fNote= new DirectWrite.TextFormat(fac, "Segoe UI", DirectWrite.FontWeight.Regular, DirectWrite.FontStyle.Normal, fs * 0.88f))
            {
                // Builds a text layout wrapped at width w with a fixed 2000 px height limit, and
                // treats null text as empty. Callers must dispose the result.
                Func<string, DirectWrite.TextFormat, float, DirectWrite.TextLayout> Lay =
                    (t, f, w) => new DirectWrite.TextLayout(fac, t ?? "", f, w, 2000f);
                // FitRows gets a private copy, so whatever it does to the list never touches
                // panelRows.
                rows = new List<PRow>(rows);
                float maxH = Math.Max(fs * 6f, ChartPanel.H - 2f * pad);
                // Row heights for the fixed kinds are multiples of fs. Note and key-value rows are
                // measured by wrapping their text in the value column, so a long value grows the
                // row.
                Func<PRow, float> rowH = r =>
                {
                    switch (r.K)
                    {
                        case PRowKind.Title:   return fs * 2.10f;
                        case PRowKind.Divider: return fs * 2.00f;
                        case PRowKind.Chips:   return fs * 1.90f;
                        case PRowKind.Hero:    return fs * 2.40f;
                        case PRowKind.Note:
                            // Note rows measure their label text (r.L), because Note draws L in
                            // the value column.
                            using (var l = Lay(r.L, fNote, inner - labW)) return l.Metrics.Height + fs * 0.25f;
                        default:
                            // Key-value rows measure the value (r.V) and never drop below 1.5 font
                            // sizes, so a short or empty value still gets a full line.
                            using (var l = Lay(r.V, fReg, inner - labW)) return Math.Max(fs * 1.5f, l.Metrics.Height + fs * 0.30f);
                    }
                };
                // FitRows receives the same height function used for drawing and the height
                // available inside the panel padding.
                rows = FitRows(rows, rowH, maxH, ins * 1.45f);
                float[] hs = new float[rows.Count];
                float panelH = ins * 0.85f;
                // Heights are computed once and kept in hs, so the draw loop below advances by
                // exactly the amounts that sized the panel.
                for (int i = 0; i < rows.Count; i++) { hs[i] = rowH(rows[i]); panelH += hs[i]; }
                panelH += ins * 0.60f;
                float panelX = (PanelPos == GaldalinPanelPos.TopLeft || PanelPos == GaldalinPanelPos.BottomLeft)
                    ? ChartPanel.X + pad : ChartPanel.X + ChartPanel.W - panelW - pad;
                float panelY = (PanelPos == GaldalinPanelPos.TopLeft || PanelPos == GaldalinPanelPos.TopRight)
                    ? ChartPanel.Y + pad : ChartPanel.Y + ChartPanel.H - panelH - pad;
                // Clamped after positioning, so a panel taller or wider than the chart starts at
                // the top-left padding instead of off-screen.
                panelY = Math.Max(panelY, ChartPanel.Y + pad);
                panelX = Math.Max(panelX, ChartPanel.X + pad);

                using (var bBg    = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(0.071f, 0.078f, 0.094f, 0.94f)))
                using (var bLine  = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(1f, 1f, 1f, 0.09f)))
                using (var bFaint = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(1f, 1f, 1f, 0.06f)))
                using (var bText  = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(0.925f, 0.930f, 0.945f, 1f)))
                using (var bMute  = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(0.56f, 0.59f, 0.64f, 1f)))
                using (var bUp    = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, Dx(CBull, 1f)))
                using (var bDn    = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, Dx(CBear, 1f)))
                using (var bGood  = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(0.44f, 0.80f, 0.56f, 1f)))
                using (var bBad   = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(0.90f, 0.47f, 0.47f, 1f)))
                using (var bWarn  = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(0.91f, 0.73f, 0.40f, 1f)))
                using (var bAcc   = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, Dx(CTitle, 1f)))
                using (var bChipBg= new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(1f, 1f, 1f, 0.06f)))
                {
                    // Maps a row tone to a brush. Any tone not listed falls back to the normal
                    // text brush.
                    Func<int, SharpDX.Direct2D1.SolidColorBrush> toneBr = t =>
                        t == PTone.Accent ? bAcc : t == PTone.Warn ? bWarn : t == PTone.Bad ? bBad : t == PTone.Good ? bGood :
                        t == PTone.Dn ? bDn : t == PTone.Up ? bUp : t == PTone.Muted ? bMute : bText;
                    // Draws text wrapped to width w at (ax, ay). With right set, the text is
                    // trailing-aligned inside that width, so a call at the left edge with the full
                    // inner width puts it flush right on the same line.
                    Action<string, DirectWrite.TextFormat, float, float, float, SharpDX.Direct2D1.Brush, bool> show =
                        (t, f, ax, ay, w, b, right) =>
                        {
                            using (var L = Lay(t, f, w))
                            {
                                L.TextAlignment = right ? DirectWrite.TextAlignment.Trailing : DirectWrite.TextAlignment.Leading;
                                RenderTarget.DrawTextLayout(new Vector2(ax, ay), L, b, DrawTextOptions.NoSnap);
                            }
                        };
                    var panel = new SharpDX.Direct2D1.RoundedRectangle
                    { Rect = new RectangleF(panelX, panelY, panelW, panelH), RadiusX = 10f, RadiusY = 10f };
                    RenderTarget.FillRoundedRectangle(panel, bBg);
                    RenderTarget.DrawRoundedRectangle(panel, bLine, 1f);

                    float cy = panelY + ins * 0.85f;
                    float left = panelX + ins;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        PRow r = rows[i]; float h = hs[i];
                        switch (r.K)
                        {
                            case PRowKind.Title:
                            {
                                float mid = cy + fs * 0.78f;
                                // The title dot is coloured by the row tone and centred vertically
                                // on the title line.
                                RenderTarget.FillEllipse(new Ellipse(new Vector2(left + fs * 0.32f, mid), fs * 0.30f, fs * 0.30f), toneBr(r.T));
                                show(r.L, fTitle, left + fs * 0.95f, cy, inner, bText, false);
                                // The title's value is drawn right-aligned on the same band as the
                                // title, in the muted note font.
                                show(r.V, fNote, left, cy + fs * 0.22f, inner, bMute, true);
                                break;
                            }
                            case PRowKind.Divider:
                                RenderTarget.DrawLine(new Vector2(left, cy + fs * 0.45f), new Vector2(left + inner, cy + fs * 0.45f), bFaint, 1f);
                                // Spreads the divider caption by putting a thin space (U+2009)
                                // between its characters.
                                show(string.Join("\u2009", r.L.ToCharArray()), fLab, left, cy + fs * 0.85f, inner, bMute, false);
                                break;
                            case PRowKind.Chips:
                            {
                                // The chips row shows its label in the label column, and the chips
                                // start at the value column.
                                show(r.L, fReg, left, cy + fs * 0.2f, labW, bMute, false);
                                float px = left + labW;
                                foreach (var ch in r.P)
                                {
                                    // Each chip is measured unwrapped up to 400 px, so chips are
                                    // never wrapped onto a new line. A long chip list can run past
                                    // the panel edge.
                                    using (var L = Lay(ch.Key, fChip, 400f))
                                    {
                                        // Chip width is the text width plus 1.1 font sizes of
                                        // padding. The corner radius is half the chip height,
                                        // which gives a pill shape.
                                        float cw = L.Metrics.Width, cht = fs * 1.35f, cws = cw + fs * 1.10f;
                                        var rr = new SharpDX.Direct2D1.RoundedRectangle
                                        { Rect = new RectangleF(px, cy + fs * 0.10f, cws, cht), RadiusX = cht / 2f, RadiusY = cht / 2f };
                                        RenderTarget.FillRoundedRectangle(rr, bChipBg);
                                        RenderTarget.DrawRoundedRectangle(rr, toneBr(ch.Value), 1f);
                                        // The text is centred vertically in the chip and drawn in
                                        // the chip's tone colour, the same as its outline.
                                        RenderTarget.DrawTextLayout(new Vector2(px + fs * 0.55f, cy + fs * 0.10f + (cht - L.Metrics.Height) / 2f), L, toneBr(ch.Value), DrawTextOptions.NoSnap);
                                        // Moves to the next chip after a gap of 0.4 font sizes.
                                        px += cws + fs * 0.4f;
                                    }
                                }
                                break;
                            }
                            case PRowKind.Note:
                                // Note rows draw in the value column only, tinted by their tone.
                                show(r.L, fNote, left + labW, cy, inner - labW, toneBr(r.T), false);
                                break;
                            case PRowKind.Hero:
                                show(r.L, fHero, left, cy, inner, toneBr(r.T), false);
                                // The hero value is drawn right-aligned, overlapping the large
                                // hero text's line from 0.75 font sizes down.
                                show(r.V, fNote, left, cy + fs * 0.75f, inner, bMute, true);
                                break;
                            default: // Kv
                                show(r.L, fReg, left, cy, labW, bMute, false);
                                show(r.V, fReg, left + labW, cy, inner - labW, toneBr(r.T), false);
                                break;
                        }
                        // Advances by the precomputed height, not by the drawn text's height.
                        cy += h;
                    }
                }
            }
            // Puts back the antialias mode saved before the fonts were created.
            RenderTarget.AntialiasMode = prev;
        }

        private string RoomWords(double room, string kind, int n)
        {
            // A negative count or the kind "NA" or an empty kind means no room figure is
            // available.
            if (n < 0 || kind == "NA" || kind == "") return "room  n/a";
            if (kind == "Clear") return "room  clear to target " + TpRunR.ToString("0.0#") + "R";
            if (kind == "ClearPartial") return "room  clear to target " + TpRunR.ToString("0.0#") + "R (day/week levels unavailable)";
            // Kinds starting with "Inside" mean the entry lies within a level. Substring(6) drops
            // the six-letter prefix, and room is reported as 0R.
            if (kind.StartsWith("Inside")) return "room  0R - entry inside " + kind.Substring(6) + (n > 1 ? " (+" + (n - 1) + " more)" : "") + " · target " + TpRunR.ToString("0.0#") + "R";
            // For example, room 1.25, kind "K", n 3 and TpRunR 2 give "room  1.25R → K (+2 more) ·
            // target 2.0R". The format "0.0#" keeps one to two decimals.
            return "room  " + room.ToString("0.0#") + "R → " + kind + (n > 1 ? " (+" + (n - 1) + " more)" : "") + " · target " + TpRunR.ToString("0.0#") + "R";
        }

        private static string CheckWords(string why)
        {
            var sb = new System.Text.StringBuilder();
            // Expects "name=value" pairs separated by ';'. For example, "a=1;b=0;c=x" becomes "a ✓
            // b ✗ c n/a". Parts without exactly one '=' are skipped. why must not be null.
            foreach (string part in why.Split(';'))
            {
                string[] kv = part.Split('=');
                if (kv.Length != 2) continue;
                sb.Append(kv[0]).Append(kv[1] == "1" ? " ✓ " : kv[1] == "0" ? " ✗ " : " n/a ");
            }
            // Each pair appends a trailing space, and this trim removes the last one.
            return sb.ToString().TrimEnd();
        }

        internal static int Contracts(double budget, double stopPts, double pointValue)
        {
            // The form !(x > 0) also rejects NaN, so any unusable input returns -1. For example,
            // budget 500 with a 10-point stop at point value 5 gives floor(500 / 50) = 10
            // contracts, and budget 499 gives 9.
            if (!(budget > 0) || !(stopPts > 0) || !(pointValue > 0) || double.IsInfinity(stopPts)) return -1;
            // The epsilon absorbs the floating-point error of composing stop × pointValue, so a
            // trade whose max loss equals the budget is taken, never held.
            return (int)Math.Floor(budget / (stopPts * pointValue) + 1e-9);
        }

        private string SizeWords(double budget, double stopPts, double pv)
        {
            int n = Contracts(budget, stopPts, pv);
            // -1 from Contracts means the size cannot be computed.
            if (n < 0) return "n/a";
            string each = (stopPts * pv).ToString("0.##");
            // For example, stop 2.5 points at point value 50 with budget 400 risks 125 per
            // contract, giving 3 contracts. With TickSize 0.25 this reads "3  (10t, 125 each)". A
            // zero result shows what one contract would risk.
            return n == 0 ? "0  (1 contract risks " + each + ")"
                          : n + "  (" + (int)Math.Round(stopPts / TickSize) + "t, " + each + " each)";
        }

        private static string HeldWord(string why)
        {
            // Turns a hold-reason code into a short panel word. Unknown codes are shown as they
            // are.
            switch (why)
            {
                case "BiasGate": return "bias gate";
                case "MinR": return "min-R";
                case "MaxRisk": return "max risk";
                case "LevelBlock": return "level";
                case "WrongSide": return "wrong side";
                case "TestedZone": return "tested";
                case "OutOfSession": return "out of session";
                case "FlatWindow": return "flat window";
                case "DataNotReady": return "data not ready";
                default: return why;
            }
        }

        /// <summary>Alert + optional Telegram push. The Telegram call is a detached task so the
        /// network I/O never runs on the bar thread; a failure inside it is swallowed.</summary>
        private void Notify(string id, string msg)
        {
            // Nothing is sent, not even the sound alert, unless alerts are switched on.
            if (!AlertOn) return;
            if (!Rt) return; // a replayed signal must never page - it repeats on every chart open
            // The sound file is looked up under the platform install folder's sounds directory.
            string snd = System.IO.Path.Combine(Core.Globals.InstallDir, "sounds", AlertSound);
            // AlertRearmSec is passed as the re-arm time, so a repeated id inside that window does
            // not raise the alert again.
            Alert(id, Priority.High, msg, snd, AlertRearmSec, Brushes.Black, Brushes.White);
            // Telegram is used only when it is enabled and both the bot token and the chat id are
            // non-empty.
            if (TelegramOn && TelegramBotToken.Length > 0 && TelegramChatId.Length > 0)
                try
                {
                    string url = "https://api.telegram.org/bot" + TelegramBotToken + "/sendMessage";
                    var form = new FormUrlEncodedContent(new Dictionary<string, string>
                    { { "chat_id", TelegramChatId }, { "text", msg } });
                    // The form is built on the calling thread and only the post runs on the pool.
                    // The task is not awaited, so a delivery result is never reported.
                    Task.Run(async () => { try { await http.PostAsync(url, form); } catch { } });
                }
                catch { }
        }

        private double SpreadNow()
        {
            // Returns 0 outside realtime and if reading the quotes throws. Crossed quotes, where
            // bid is above ask, are clamped to 0.
            try { return Rt ? Math.Max(0.0, GetCurrentAsk() - GetCurrentBid()) : 0.0; } catch { return 0.0; }
        }
    
        /// <summary>
        /// A signal qualifies once: not yet written or queued, at or after LedgerStart, and either
        /// live in origin or with historical logging allowed.
        /// </summary>
        private bool LedgerEligible(Sig g) => LedgerOn && !g.Written && !g.Queued && g.Time >= LedgerStart && (g.OriginRealtime || LedgerHistorical);

        private void QueueLedger(Sig g)
        {
            if (!LedgerEligible(g)) return;
            // Setting Queued before adding keeps a second call for the same signal from queueing
            // it twice.
            g.Queued = true;
            // Due on the current bar, so the next FlushLedger call tries it right away.
            g.LedgerNextBar = CurrentBar;
            ledgerQ.Add(g);
        }

        private void FinishRun()
        {
            try
            {
                // Collects signals still open that would be ledger-eligible, so they can be
                // recorded as censored rather than silently lost.
                var ledgerLive = new List<Sig>();
                foreach (Sig g in sigs)
                    if (!g.Done && LedgerOn && g.Time >= LedgerStart && (g.OriginRealtime || LedgerHistorical))
                        ledgerLive.Add(g);
                // The shutdown sequence runs only if the ledger is on and there is something to
                // close or report.
                if (LedgerOn && (evSeq > 0 || shadows.Count > 0 || follows.Count > 0 || ledgerLive.Count > 0))
                {
                    finishing = true;
                    // Open shadows, follows and live signals are each ended with the reason
                    // "RunEnded". evCensored counts only the events that Event accepted.
                    foreach (var sg in shadows) if (Event(EvType.Censored, "RunEnded", null, sg)) evCensored++;
                    shadows.Clear();
                    foreach (var f in follows) CensorFollow(f, "RunEnded");
                    follows.Clear();
                    foreach (var g in ledgerLive)
                        if (Event(EvType.Censored, "RunEnded", null, g)) evCensored++;
                    // The summary row carries the loss counters, including the ledger rows still
                    // pending before the final ledger flush.
                    Enqueue(NamedRow("RunEnd", "dropped=" + evDropped + ";failedWrites=" + evFailedWrites
                        + ";evicted=" + evEvicted + ";censored=" + evCensored + ";ledgerPending=" + ledgerQ.Count
                        + ";ledgerGaveUp=" + dLedgerGaveUp, 0, "", 0, new Dictionary<string, string>()));
                    FlushEvents();
                    // Flushes a second time when the first flush left the retry flag set.
                    if (evRetry) FlushEvents();
                }
                // The ledger is drained after the events, whether or not the ledger branch above
                // ran.
                FlushLedgerFinal();
                // Anything still queued at this point will not be written, so the count is printed
                // as a warning.
                if (eventQ.Count > 0 || ledgerQ.Count > 0 || evDropped > 0)
                    Print("GALDALIN SLM: ⚠ end of run - " + eventQ.Count + " event row(s) and " + ledgerQ.Count
                        + " ledger row(s) NOT written, " + evDropped + " event row(s) dropped earlier (queue full). "
                        + "They are lost - the files are incomplete.");
            }
            catch (Exception ex) { Print("GALDALIN SLM end of run: " + ex.Message + " - queued records may be incomplete"); }
        }

        private void FlushLedgerFinal()
        {
            // Ignores LedgerNextBar back-off because no further bars will come. Failures here do
            // not add to g.LedgerTries. With LedgerMaxTries 3, the sequence fail, fail, succeed,
            // fail, fail, fail stops with the last row still queued.
            for (int i = 0; i < LedgerMaxTries && ledgerQ.Count > 0; i++)
            {
                var g = ledgerQ[0];
                // Resetting i after a success means the loop stops only after LedgerMaxTries failures
                // in a row, not in total.
                if (TryWriteRow(g)) { ledgerQ.RemoveAt(0); i = -1; }
            }
        }

        /// <summary>Drains the ledger queue in signal order. A failed write is retried after a growing
        /// number of bars and given up after LedgerMaxTries tries.</summary>
        private void FlushLedger()
        {
            // Only the head of the queue is tried, so rows are written in queue order. A row
            // waiting on back-off holds back every row behind it.
            while (ledgerQ.Count > 0)
            {
                Sig g = ledgerQ[0];
                // The head row is not due yet, so nothing is tried until a later bar.
                if (g.LedgerNextBar > CurrentBar) break;
                if (TryWriteRow(g)) { ledgerQ.RemoveAt(0); continue; }
                g.LedgerTries++;
                // Once tries reach LedgerMaxTries, the row is dropped and counted in dLedgerGaveUp
                // so the run-end summary reports it.
                if (g.LedgerTries >= LedgerMaxTries) { dLedgerGaveUp++; ledgerQ.RemoveAt(0); Print("GALDALIN SLM ledger: gave up on signal " + g.Seq + " after " + LedgerMaxTries + " failed writes - it is NOT in " + Path.GetFileName(ledgerPath ?? "")); continue; }
                // Back-off doubles per failure and is capped at 64 bars. The first failure waits 2
                // bars, then 4, 8, 16, 32, and 64 from then on.
                g.LedgerNextBar = CurrentBar + Math.Min(64, 1 << g.LedgerTries);
                break;
            }
        }

        /// <summary>
        /// Matches the ",seq,runId," run inside a written row, where the sequence and run id sit
        /// next to each other. TryWriteRow uses it to spot a row already on disk.
        /// </summary>
        private string RowKey(Sig g) => "," + g.Seq.ToString(CultureInfo.InvariantCulture) + "," + auditRunId + ",";
        /// <summary>
        /// Records the settings that shape outcomes next to each row. For example, break-even on,
        /// time exit off and a flat time of 15:55 give
        /// "...|be=on|time=off|eod=15:55|exits=next-open".
        /// </summary>
        private string ModelTag() => "slm" + Version + "|samebar=" + SameBar.ToString() + "|be=" + (RunBE ? "on" : "off") + "|time=" + (TimeExit ? TimeExitBars.ToString(CultureInfo.InvariantCulture) : "off") + "|eod=" + (UseFlat ? FlatHourNy.ToString("00") + ":" + FlatMinuteNy.ToString("00") : "off") + "|exits=next-open";

        private bool TryWriteRow(Sig g)
        {
            LedgerOpen();
            // If the file could not be opened, this counts as a failed try for the caller.
            if (!ledgerReady) return false;
            try
            {
                // On a retry, the whole file is searched for this signal's key first. A row that
                // did land on an attempt reported as failed is then marked written instead of
                // appended again.
                if (g.LedgerTries > 0 && File.Exists(ledgerPath) && File.ReadAllText(ledgerPath).Contains(RowKey(g))) { g.Written = true; return true; }
                // Invariant culture keeps '.' as the decimal separator whatever the machine
                // locale, so the comma-separated columns stay aligned.
                var c = CultureInfo.InvariantCulture;
                // Direction is BUY only for Dir 1 and SELL otherwise. The held-bars column is
                // DoneBar minus Bar, and a NaN gap ATR or exit price is written as an empty field.
                LedgerAppend(ledgerPath,
                    g.Time.ToString("yyyy.MM.dd HH:mm", c) + "," + (g.Dir == 1 ? "BUY" : "SELL") + "," + g.Entry.ToString(c)
                    + "," + g.Sl.ToString(c) + "," + g.Tp.ToString(c) + "," + g.R.ToString("0.0000", c) + ","
                    + g.Outcome + "," + (g.DoneBar - g.Bar).ToString(c) + "," + g.MfeR.ToString("0.0000", c) + ","
                    + g.MaeR.ToString("0.0000", c) + "," + (double.IsNaN(g.GapAtr) ? "" : g.GapAtr.ToString("0.0000", c))
                    + ",GapEdge,FVG," + g.Seq.ToString(c) + "," + auditRunId + "," + ModelTag()
                    + "," + (double.IsNaN(g.ExitPx) ? "" : g.ExitPx.ToString(c)) + "," + g.Approx + "\r\n");
                // Written is what LedgerEligible checks, so the signal cannot be queued again.
                g.Written = true;
                return true;
            }
            catch (Exception ex) { Print("GALDALIN SLM ledger: " + ex.Message + " - will retry"); return false; }
        }

        private void LedgerOpen()
        {
            // Opening happens once per run. After success the header check is not repeated.
            if (ledgerReady) return;
            try
            {
                if (File.Exists(ledgerPath))
                {
                    string head = "";
                    // An empty file reads as "", which never equals the header, so it is rotated
                    // out like an old layout.
                    using (var rd = new StreamReader(ledgerPath)) head = rd.ReadLine() ?? "";
                    if (head.Trim() != LedgerHeader)
                    {
                        // The old file is renamed with a local timestamp in the same folder, not
                        // removed.
                        string backup = Path.Combine(Path.GetDirectoryName(ledgerPath),
                            Path.GetFileNameWithoutExtension(ledgerPath) + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv");
                        File.Move(ledgerPath, backup);
                        Print("GALDALIN SLM ledger: " + Path.GetFileName(ledgerPath) + " used an older column set - moved to "
                            + Path.GetFileName(backup) + " and started a new file. Nothing was deleted.");
                    }
                }
                // A fresh file gets the header line before any row.
                if (!File.Exists(ledgerPath)) File.AppendAllText(ledgerPath, LedgerHeader + "\r\n");
                // Any exception above skips this line, so ledgerReady stays false and the next
                // TryWriteRow tries to open again.
                ledgerReady = true;
            }
            catch (Exception ex) { Print("GALDALIN SLM ledger: " + ex.Message); }
        }

        #region Properties

        /// <summary>
        /// The series are exposed for other scripts to read. They are hidden from the property grid
        /// and kept out of XML serialization.
        /// </summary>
        [Browsable(false), XmlIgnore]
        public Series<double> SigDir => sigDirS;
        [Browsable(false), XmlIgnore]
        public Series<double> SigEntry => sigEntryS;
        [Browsable(false), XmlIgnore]
        public Series<double> SigStop => sigStopS;
        [Browsable(false), XmlIgnore]
        public Series<double> SigTarget => sigTargetS;
        [Browsable(false), XmlIgnore]
        public Series<double> Sig2Dir => sig2DirS;
        [Browsable(false), XmlIgnore]
        public Series<double> Sig2Entry => sig2EntryS;
        [Browsable(false), XmlIgnore]
        public Series<double> Sig2Stop => sig2StopS;
        [Browsable(false), XmlIgnore]
        public Series<double> Sig2Target => sig2TargetS;
        [Browsable(false), XmlIgnore]
        public Series<double> SigCount => sigCountS;
        [Browsable(false), XmlIgnore]
        public Series<double> SigBos => sigBosS;
        [Browsable(false), XmlIgnore]
        public Series<double> Sig2Bos => sig2BosS;
        [Browsable(false), XmlIgnore]
        public Series<double> SigId => sigIdS;
        [Browsable(false), XmlIgnore]
        public Series<double> Sig2Id => sig2IdS;
        [Browsable(false), XmlIgnore]
        public Series<double> SigEngine => sigEngS;
        [Browsable(false), XmlIgnore]
        public Series<double> Sig2Engine => sig2EngS;
        /// <summary>
        /// A plain flag that a host script can set. It is hidden and not saved with the workspace.
        /// </summary>
        [Browsable(false), XmlIgnore]
        public bool HostQuiet { get; set; }
        [Browsable(false), XmlIgnore]
        public Series<double> LiveStage => liveStageS;
        [Browsable(false), XmlIgnore]
        public Series<double> LiveFlat => liveFlatS;

        /// <summary>
        /// NinjaScriptProperty makes this a parameter of the indicator's generated call, alongside
        /// the settings below.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Trade Structure & Liquidity setups", Order = 1, GroupName = "1 · Strategy")]
        public bool SigStructLiq { get; set; }

        /// <summary>
        /// The Range attribute keeps the value between 2 and 50 when entered in the property grid.
        /// </summary>
        [NinjaScriptProperty]
        [Range(2, 50), Display(Name = "Swing sensitivity", Order = 1, GroupName = "2 · Entry")]
        public int SwingLen { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Break must CLOSE beyond the level", Order = 2, GroupName = "2 · Entry")]
        public bool UseClose { get; set; }

        #endregion
    }
}
