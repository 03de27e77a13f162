/*
 * Draws an overlay for a chart from a Frame snapshot: grouped trade results along the bottom, a
 * column of price labels on the right and an information card with optional action buttons. Each
 * render pass rebuilds the list of hit rectangles, and hit testing, tooltips and clicks all read
 * that list, so input always follows the last drawn frame. Present swaps in a new frame and asks
 * for a redraw, while Release resets to an empty frame. The card can be dragged by its header into
 * panelPosition, and a double-click on the header returns it to its default corner.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; namespace TeldeRa.SlmDisplay {
/// <summary>
/// Tone clamps its index to 0..7, so out-of-range tones fall back to the first or last palette
/// brush. Write skips boxes under one pixel and trims text with an ellipsis to fit. Caps
/// upper-cases text and puts a thin space between characters.
/// </summary>
public sealed class View:FrameworkElement{private static readonly Brush Bg=Brush("#121418"),Edge=Brush("#262A32"),Muted=Brush("#8B909C"),Text=Brush("#E9EBEF"),Faint=Brush("#5E6370"),Rule=Brush("#1F232A"); private static readonly Brush[] Colors={Text,Muted,Brush("#83D4E6"),Brush("#FF4D6A"),Brush("#00E59B"),Brush("#FF4D6A"),Brush("#FFB84D"),Brush("#83D4E6")}; private static Brush Brush(string hex){var b=(SolidColorBrush)new BrushConverter().ConvertFromString(hex);b.Freeze();return b;} private sealed class Hit{public Rect Rect;public string Tip;public Action Click;} private readonly List<Hit> hits=new List<Hit>(); private Frame frame=new Frame(); private Rect panelHeader; private Point? panelPosition; private Point dragAnchor,dragOrigin; private bool dragging; public void Present(Frame next){frame=next;InvalidateVisual();} private static Brush Tone(int tone)=>Colors[Math.Max(0,Math.Min(7,tone))]; private void Write(DrawingContext dc,string text,Rect box,double size,Brush color,bool bold=false,bool right=false){if(box.Width<1||box.Height<1)return;var ft=new FormattedText(text??"",CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,bold?FontWeights.SemiBold:FontWeights.Normal,FontStretches.Normal),size,color,VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=box.Width,MaxTextHeight=box.Height,Trimming=TextTrimming.CharacterEllipsis};if(right)ft.TextAlignment=TextAlignment.Right;dc.DrawText(ft,box.TopLeft);} private static string Caps(string s)=>string.Join("\u2009",(s??"").ToUpperInvariant().ToCharArray());
 /// <summary>
 /// Entries are appended in draw order; lookups use LastOrDefault, so whatever was drawn later wins
 /// where boxes overlap. A null tip still claims the area but shows no tooltip.
 /// </summary>
 private void HitBox(Rect r,string tip,Action click=null){hits.Add(new Hit{Rect=r,Tip=tip,Click=click});}
 /// <summary>
 /// Reports a hit only inside a recorded box, so mouse input elsewhere passes through to whatever
 /// lies beneath this element.
 /// </summary>
 protected override HitTestResult HitTestCore(PointHitTestParameters p){return hits.Any(h=>h.Rect.Contains(p.HitPoint))?new PointHitTestResult(this,p.HitPoint):null;}
 /// <summary>
 /// While dragging, the panel moves by the mouse delta: anchor (100,50), origin (400,20) and mouse
 /// (130,60) give (430,30). A tooltip is rebuilt only when the tip text differs from the one stored
 /// in its Tag. The hand cursor marks only boxes that have a click action.
 /// </summary>
 protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);var p=e.GetPosition(this);if(dragging){panelPosition=new Point(dragOrigin.X+p.X-dragAnchor.X,dragOrigin.Y+p.Y-dragAnchor.Y);ToolTip=null;InvalidateVisual();e.Handled=true;return;}var h=hits.LastOrDefault(x=>x.Rect.Contains(p));string tip=h==null?null:h.Tip;var tt=ToolTip as ToolTip;if(string.IsNullOrEmpty(tip))ToolTip=null;else if(tt==null||(string)tt.Tag!=tip)ToolTip=new ToolTip{Tag=tip,Placement=System.Windows.Controls.Primitives.PlacementMode.Right,PlacementTarget=this,PlacementRectangle=h.Rect,Background=Bg,Foreground=Text,BorderBrush=Edge,Padding=new Thickness(10),Content=new TextBlock{Text=tip,MaxWidth=340,TextWrapping=TextWrapping.Wrap}};Cursor=h!=null&&h.Click!=null?Cursors.Hand:Cursors.Arrow;}
 /// <summary>
 /// The header is checked before the hit boxes. A double-click clears the dragged position, and a
 /// single press captures the mouse so moves outside the element keep updating the drag.
 /// </summary>
 protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e){var p=e.GetPosition(this);if(panelHeader.Contains(p)){if(e.ClickCount==2){panelPosition=null;InvalidateVisual();}else{dragging=true;dragAnchor=p;dragOrigin=panelHeader.TopLeft;CaptureMouse();}e.Handled=true;return;}var h=hits.LastOrDefault(x=>x.Rect.Contains(p));if(h!=null){e.Handled=true;h.Click?.Invoke();}}
 protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e){if(dragging){dragging=false;ReleaseMouseCapture();e.Handled=true;}base.OnMouseLeftButtonUp(e);}
 /// <summary>
 /// Clears the drag flag whenever capture is lost, not only on button release, so a drag cannot
 /// stay stuck on.
 /// </summary>
 protected override void OnLostMouseCapture(MouseEventArgs e){dragging=false;base.OnLostMouseCapture(e);}
 public void Release(){frame=new Frame();hits.Clear();ToolTip=null;InvalidateVisual();}
 /// <summary>
 /// Hit boxes and the header are reset on every pass; bounds under 100x90 draw nothing and leave no
 /// boxes, so the element ignores input. Hints are added first and the card last, which gives the
 /// card priority over everything beneath it.
 /// </summary>
 protected override void OnRender(DrawingContext dc){base.OnRender(dc);hits.Clear();panelHeader=Rect.Empty;if(frame.Bounds.Width<100||frame.Bounds.Height<90)return;dc.PushClip(new RectangleGeometry(frame.Bounds));foreach(var hint in frame.Hints)HitBox(hint.Bounds,hint.Text);DrawTrades(dc);DrawLabels(dc);if(frame.Card!=null&&frame.Card.Visible)DrawCard(dc,frame.Card);dc.Pop();}
 /// <summary>
 /// The column is normally 228 wide; if the latest bar reaches within 8 px of it, the column
 /// narrows to 30% of the plot width, clamped to 100..190 (a 500-wide plot gives 150).
 /// </summary>
 private void DrawLabels(DrawingContext dc){if(frame.Labels.Length==0)return;var plot=frame.Bounds;double fs=Math.Max(10,Math.Min(16,frame.LabelSize));double w=228,x=plot.Right-w-6;bool latest=frame.LastBarX>x-8;if(latest){w=Math.Min(190,Math.Max(100,plot.Width*.30));x=plot.Right-w-6;}
  // Slots lie between top+32 and bottom-85 with a pitch of at least 24. Each connector runs level
  // at the true price Y, then slants to the box centre, so a shifted label still points at its
  // level. Negative priority gives a thicker pen and coloured text; -1 is dashed.
  var slots=LabelLayout.Arrange(LabelLayout.Candidates(frame.Labels,latest),plot.Top+32,plot.Bottom-85,Math.Max(24,fs*2));foreach(var s in slots){var l=s.Label;var box=new Rect(x,s.Y,w,Math.Max(24,fs*2)-2);var p=new Pen(l.Color??Muted,l.Priority<0?1.4:.75);if(l.Priority==-1)p.DashStyle=DashStyles.Dash;dc.DrawLine(p,new Point(Math.Min(x-14,l.X),l.Y),new Point(x-6,l.Y));dc.DrawLine(p,new Point(x-6,l.Y),new Point(x,box.Y+box.Height/2));dc.DrawRoundedRectangle(Bg,null,box,4,4);string txt=l.Text??"";if(!string.IsNullOrEmpty(l.PriceText)&&!txt.Contains(l.PriceText))txt+=" · "+l.PriceText;Write(dc,txt,new Rect(x+7,box.Y+2,w-14,box.Height),fs,l.Priority<0?l.Color:Text,l.Priority<=0);HitBox(box,txt+"\nTrue price: "+l.PriceText+". Connector marks the original price; label spacing does not move the level.");}
  // Counts distinct keys inside the same vertical band. When some are hidden, the note's tooltip
  // lists every label, not only the hidden ones.
  int total=frame.Labels.Where(l=>l.Y>=plot.Top+32&&l.Y<=plot.Bottom-85).Select(l=>l.Key).Distinct().Count();if(total>slots.Length){var more=new Rect(x,plot.Top+5,w,22);Write(dc,"+"+(total-slots.Length)+" levels · zoom / hover",more,10,Muted);HitBox(more,string.Join("\n",frame.Labels.Select(l=>l.Text+" "+l.PriceText)));} }
 /// <summary>
 /// At fs 14: emphasis 43.4, section 30.8, plain 24.5.
 /// </summary>
 private static double RowHeight(Row r,double fs)=>r.Emphasis?fs*3.1:r.Section?fs*2.2:fs*1.75;
 /// <summary>
 /// Reserves 246 px for the label column on wide plots. Rows are taken greedily while they fit the
 /// space left after header and actions, keeping 18 px for a "more" line unless the row is the last
 /// one. A dragged position is clamped horizontally against the full bounds.
 /// </summary>
 private void DrawCard(DrawingContext dc,Card c){var b=frame.Bounds;if(frame.Labels.Length>0&&b.Width>650)b.Width-=246;double fs=Math.Max(11,Math.Min(16,c.FontSize)),pad=fs*1.3,w=Math.Min(fs*24,b.Width-24),head=c.CompactModel?fs*4.6:fs*9.4,act=(c.Left.Length>0||c.Right.Length>0)?fs*3.9:fs*.9,chromeH=Math.Max(100,b.Height-65),avail=Math.Max(0,chromeH-head-act),rowsH=0;int n=0;while(n<c.Rows.Length&&rowsH+RowHeight(c.Rows[n],fs)+(n<c.Rows.Length-1?18:0)<=avail)rowsH+=RowHeight(c.Rows[n++],fs);double h=head+rowsH+act+(n<c.Rows.Length?18:0);double left=c.RightAligned?b.Right-w-12:b.Left+12,top=c.Bottom?b.Bottom-h-42:b.Top+12;top=Math.Max(b.Top+8,Math.Min(top,b.Bottom-h-34));if(panelPosition.HasValue){left=Math.Max(frame.Bounds.Left+8,Math.Min(panelPosition.Value.X,frame.Bounds.Right-w-8));top=Math.Max(b.Top+8,Math.Min(panelPosition.Value.Y,b.Bottom-h-8));}
  // The header rectangle recorded here is what a mouse press tests for dragging. The card's box
  // has no tip, so it blocks the labels beneath and clears their tooltips.
  var card=new Rect(left,top,w,h);panelHeader=new Rect(left,top,w,fs*4.2);dc.DrawRoundedRectangle(Brush("#55000000"),null,new Rect(left+1,top+4,w,h),10,10);dc.DrawRoundedRectangle(Bg,new Pen(Edge,1),card,10,10);HitBox(card,null);HitBox(panelHeader,"Drag to move the panel; double-click to put it back in its corner.");
  // Compact cards always use tone 7 for the accent. The title leaves fs*6 of width for the status
  // badge.
  var tone=Tone(c.CompactModel?7:c.Tone);var tc=((SolidColorBrush)tone).Color;dc.DrawRoundedRectangle(tone,null,new Rect(left+pad,top+fs*1.2,2.5,fs*1.15),1.25,1.25);Write(dc,c.Title,new Rect(left+pad+fs*.8,top+fs*.95,Math.Max(0,w-2*pad-fs*6),fs*1.7),fs*1.08,Text,true);
  // The badge width is estimated from the character count: at fs 12, a six-letter status gives
  // max(52.8, 6*6.24+22.8) = 60.24.
  string status=c.Status??"";double bw=Math.Max(fs*4.4,status.Length*fs*.52+fs*1.9);var badge=new Rect(left+w-pad-bw,top+fs,bw,fs*1.45);dc.DrawRoundedRectangle(new SolidColorBrush(tc){Opacity=.12},new Pen(new SolidColorBrush(tc){Opacity=.35},.75),badge,badge.Height/2,badge.Height/2);dc.DrawEllipse(tone,null,new Point(badge.X+fs*.75,badge.Y+badge.Height/2),2.2,2.2);Write(dc,Caps(status),new Rect(badge.X+fs*1.25,badge.Y+fs*.22,bw-fs*1.5,fs*1.2),fs*.62,tone,true);HitBox(badge,status+(string.IsNullOrEmpty(c.ControlReason)?"":"\n"+c.ControlReason));
  Write(dc,c.Subtitle,new Rect(left+pad,top+fs*2.65,w-2*pad,fs*1.4),fs*.74,Faint);
  double y=top+fs*4.2;dc.DrawLine(new Pen(Rule,1),new Point(left+1,y),new Point(left+w-1,y));
  // The hero block appears only for full cards, which is why their header is fs*9.4 instead of
  // fs*4.6.
  if(!c.CompactModel){
   Write(dc,Caps(c.HeroLabel),new Rect(left+pad,y+fs*.9,w-2*pad,fs*1.2),fs*.60,Faint,true);
   Write(dc,c.Hero,new Rect(left+pad,y+fs*1.95,w-2*pad,fs*2.4),fs*1.75,Tone(c.Tone),true);
   Write(dc,c.HeroDetail,new Rect(left+pad,y+fs*3.95,w-2*pad,fs*1.3),fs*.78,Muted);
  }
  // A section row sets the current section name; rows under "FILTERS" show muted, non-bold values.
  // A row gets a tooltip only when it has detail or its value is estimated wider than 60% of the
  // row (at fs 12 with width 250, more than 27 characters).
  double ry=top+head;string section="";for(int i=0;i<n;i++){var r=c.Rows[i];double rh=RowHeight(r,fs);var rr=new Rect(left+pad,ry,w-2*pad,rh);if(r.Section){section=r.Label;dc.DrawLine(new Pen(Rule,1),new Point(left+1,rr.Y+fs*.45),new Point(left+w-1,rr.Y+fs*.45));Write(dc,Caps(r.Label),new Rect(rr.X,rr.Y+fs*.95,rr.Width,fs*1.2),fs*.6,Faint,true);}else if(r.Emphasis){dc.DrawRoundedRectangle(Tone(r.Tone),null,new Rect(rr.X,rr.Y+fs*.55,2.5,rh-fs*1.1),1.25,1.25);Write(dc,r.Value,new Rect(rr.X+fs*.8,rr.Y+fs*.35,rr.Width-fs*.8,rh),fs*1.75,Tone(r.Tone),true);}else{bool fact=section=="FILTERS";double vw=rr.Width*.36;Write(dc,r.Label,new Rect(rr.X,rr.Y+fs*.28,vw,rh),Math.Max(10,fs*.82),Muted);Brush valueBrush=fact?Muted:r.Tone==0?Text:Tone(r.Tone);Write(dc,r.Value,new Rect(rr.X+vw+6,rr.Y+fs*.22,rr.Width-vw-6,rh),Math.Max(11,fs*.9),valueBrush,!fact,true);}HitBox(rr,r.Detail.Length>0||r.Value.Length*fs*.46>rr.Width*.6?(r.Label+": "+r.Value+(r.Detail.Length>0?"\n"+r.Detail:"")):null);ry+=rh;}
  // The tooltip lists each row that did not fit.
  if(n<c.Rows.Length){var more=new Rect(left+pad,ry,w-2*pad,18);Write(dc,"+"+(c.Rows.Length-n)+" more · hover",more,fs*.72,Faint,false,true);HitBox(more,string.Join("\n",c.Rows.Skip(n).Select(r=>r.Label+": "+r.Value+" "+r.Detail)));}
  // Buttons are placed from the card bottom; the left one uses tone 6 and sends command 1, the
  // right one tone 5 and command 2.
  if((c.Left.Length>0||c.Right.Length>0)){double rule=top+h-fs*3.1;dc.DrawLine(new Pen(Rule,1),new Point(left+1,rule-fs*.6),new Point(left+w-1,rule-fs*.6));double gap=8,bw2=(w-2*pad-gap)/2;Button(dc,new Rect(left+pad,rule,bw2,fs*2.1),c.Left,c.LeftEnabled,6,c.ControlReason,()=>c.Command?.Invoke(1));Button(dc,new Rect(left+pad+bw2+gap,rule,bw2,fs*2.1),c.Right,c.RightEnabled,5,c.ControlReason,()=>c.Command?.Invoke(2));}
 }
 /// <summary>
 /// A disabled button is dimmed, its tooltip shows the reason and it gets no click action.
 /// </summary>
 private void Button(DrawingContext dc,Rect r,string label,bool enabled,int tone,string reason,Action action){var c=((SolidColorBrush)Tone(tone)).Color;dc.DrawRoundedRectangle(new SolidColorBrush(c){Opacity=enabled?.10:.03},new Pen(new SolidColorBrush(c){Opacity=enabled?.45:.12},1),r,6,6);var ft=new FormattedText(label??"",CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,FontWeights.SemiBold,FontStretches.Normal),10.5,enabled?Tone(tone):Faint,VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=Math.Max(1,r.Width-8),TextAlignment=TextAlignment.Center,Trimming=TextTrimming.CharacterEllipsis};dc.DrawText(ft,new Point(r.X+4,r.Y+(r.Height-ft.Height)/2));HitBox(r,enabled?label:reason,enabled?action:null);}
 private void DrawTrades(DrawingContext dc){var plot=frame.Bounds;var groups=new List<List<Projection>>();
  // Trades are sorted by exit bar, and those whose exit X is not finite or lies outside the plot
  // are skipped. A new group starts when the exit is more than 4 bars after the group's first
  // exit: exits 10, 12, 14 share a group and 16 starts another.
  foreach(var p in frame.Trades.OrderBy(p=>p.Trade.ExitBar)){if(!Finite(p.X2)||p.X2<plot.Left||p.X2>plot.Right)continue;if(groups.Count==0||p.Trade.ExitBar-groups.Last()[0].Trade.ExitBar>4)groups.Add(new List<Projection>());groups.Last().Add(p);}
  double right=double.NegativeInfinity;int depth=0;var omitted=new List<Projection>();
  // A single trade shows its own text; otherwise the group shows the sum of Net or R plus a count,
  // such as "+1.50R · 3". A box starting within 4 px of the previous box's right edge moves up one
  // 25 px row; past two rows up, the group is counted as omitted. Positive totals use tone 4,
  // negative tone 5 and zero tone 1.
  foreach(var g in groups){var last=g.Last();double n=g.Sum(p=>p.Trade.Money?p.Trade.Net:p.Trade.R);string text=g.Count==1?last.Trade.Text:n.ToString("+0.00;-0.00;0.00")+(last.Trade.Money?" "+last.Trade.Currency:"R")+" · "+g.Count;double w=Math.Min(190,Math.Max(80,text.Length*6.5+18));double x=Math.Max(plot.Left+2,Math.Min(plot.Right-w-2,last.X2-w/2));depth=x<right+4?depth+1:0;if(depth>2){omitted.AddRange(g);continue;}var box=new Rect(x,plot.Bottom-29-depth*25,w,22);right=box.Right;var tone=Tone(n>0?4:n<0?5:1);
   // With links on, each trade with a finite entry gets a shaded entry-to-exit band, a dotted line
   // from the box to its exit, a solid entry-to-exit line and an entry dot.
   if(frame.Links){foreach(var p in g){if(Finite(p.X1)&&Finite(p.Y1)&&Finite(p.Y2)){var span=new SolidColorBrush(((SolidColorBrush)tone).Color){Opacity=.055};dc.DrawRectangle(span,null,new Rect(Math.Max(plot.Left,Math.Min(p.X1,p.X2)),plot.Top,Math.Max(1,Math.Min(plot.Right,Math.Max(p.X1,p.X2))-Math.Max(plot.Left,Math.Min(p.X1,p.X2))),plot.Height-34));var pen=new Pen(tone,1){DashStyle=DashStyles.Dot};dc.DrawLine(pen,new Point(box.X+box.Width/2,box.Y),new Point(p.X2,p.Y2));dc.DrawLine(new Pen(tone,1),new Point(p.X1,p.Y1),new Point(p.X2,p.Y2));dc.DrawEllipse(tone,null,new Point(p.X1,p.Y1),3,3);}}
   dc.DrawRoundedRectangle(Bg,new Pen(tone,1),box,7,7);Write(dc,text,new Rect(box.X+8,box.Y+4,box.Width-16,17),10,tone,true);HitBox(box,string.Join("\n\n",g.Select(p=>p.Trade.Detail))+"\nClick to toggle trade links",frame.ToggleLinks);}}
  // Omitted groups are summarised top right; the note also toggles links.
  if(omitted.Count>0){var more=new Rect(plot.Right-152,plot.Top+4,148,20);dc.DrawRoundedRectangle(Bg,new Pen(Edge,1),more,5,5);Write(dc,"+"+omitted.Count+" results · zoom / hover",new Rect(more.X+5,more.Y+3,138,17),10,Muted);HitBox(more,string.Join("\n\n",omitted.Select(p=>p.Trade.Detail)),frame.ToggleLinks);} }
 /// <summary>
 /// Rejects NaN and both infinities, so projected coordinates are used only when drawable.
 /// </summary>
 private static bool Finite(double v)=>!double.IsNaN(v)&&!double.IsInfinity(v);
}}
