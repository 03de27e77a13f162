/*
 * Defines the display data: rows, trade results, card and frame contents, and rail labels, plus a
 * store that saves results to XML. LabelLayout filters rail labels and stacks them without overlap
 * inside a vertical band. Store.Load reads a saved store, Save writes it through a temporary file,
 * and Add keeps results unique by Id and capped at 500.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace TeldeRa.SlmDisplay
{
    public class Row
    {
        public int Tone;
        public bool Section;
        public bool Emphasis;
        public string Label = "";
        public string Value = "";
        public string Detail = "";

        public Row() { }
        /// <summary>
        /// Label, Value and Detail start as empty strings, so neither constructor leaves them null.
        /// </summary>
        public Row(string label, string value, int tone = 0, string detail = "")
        {
            Label = label;
            Value = value;
            Tone = tone;
            Detail = detail;
        }
    }

    public class Result
    {
        public DateTime EntryTime;
        public DateTime ExitTime;
        public double Entry;
        public double Exit;
        public double Net;
        public int Quantity;
        public int Direction;
        public bool Money;
        /// <summary>
        /// The bar indexes are not written to XML, so after Load they read 0.
        /// </summary>
        [XmlIgnore] public int EntryBar;
        [XmlIgnore] public int ExitBar;
        /// <summary>
        /// With Money set, Net 12.5 and Currency "USD" give "+12.50 USD". Otherwise R 1.5 gives
        /// "+1.50R". Zero prints "0.00" with no sign.
        /// </summary>
        public string Text => Money
            ? Net.ToString("+0.00;-0.00;0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + Currency
            : R.ToString("+0.00;-0.00;0.00", System.Globalization.CultureInfo.InvariantCulture) + "R";
        /// <summary>
        /// In money mode the last line adds R, or "R n/a" while R is NaN, then CostBasis.
        /// </summary>
        public string Detail => Origin + " | " + Outcome + "\n" + EntryTime.ToString("g") + " → " + ExitTime.ToString("g") + "\n" +
                               (Direction > 0 ? "Long " : "Short ") + Quantity + " | " + Entry + " → " + Exit + "\n" +
                               Text + (Money ? " | " + (double.IsNaN(R) ? "R n/a" : R.ToString("+0.00;-0.00") + "R") + " | " + CostBasis : "");
        public string Id = "";
        public string Origin = "MODEL";
        public string Outcome = "";
        public string Currency = "";
        public string CostBasis = "";
        public string Instance = "";
        /// <summary>
        /// NaN marks R as not set.
        /// </summary>
        public double R = double.NaN;
    }

    public class Card
    {
        public bool LeftEnabled, RightEnabled, Bottom, RightAligned, CompactModel;
        public Action<int> Command;
        public string Title = "GALDALIN SLM", Subtitle = "", Status = "MODEL";
        public string Hero = "Flat", HeroLabel = "MODEL", HeroDetail = "";
        public int Tone = 7;
        public Row[] Rows = new Row[0];
        public string Left = "", Right = "", ControlReason = "";
        public bool Visible = true;
        public double FontSize = 12;
    }

    public class Projection { public Result Trade; public double X1, X2, Y1, Y2; }
    public class Frame
    {
        public System.Windows.Rect Bounds;
        public Card Card = new Card();
        public Projection[] Trades = new Projection[0];
        public bool Links = true;
        public Action ToggleLinks;
        public Hint[] Hints = new Hint[0];
        public RailLabel[] Labels = new RailLabel[0];
        public double LabelSize = 11;
        public bool Review, Details;
        public Action ToggleReview, ToggleDetails;
        public double LastBarX;
    }

    public class RailLabel
    {
        public string Key, Text, PriceText;
        public double X, Y;
        public System.Windows.Media.Brush Color;
        public int Priority;
    }

    public class LabelSlot { public RailLabel Label; public double Y; }
    public static class LabelLayout
    {
        /// <summary>
        /// When crowded, only labels with priority 0 or less are kept. If there are none, the two
        /// lowest-priority labels are kept.
        /// </summary>
        public static RailLabel[] Candidates(RailLabel[] labels, bool crowded)
        {
            if (!crowded) return labels;
            var essential = labels.Where(l => l.Priority <= 0).ToArray();
            return essential.Length > 0 ? essential : labels.OrderBy(l => l.Priority).Take(2).ToArray();
        }

        public static LabelSlot[] Arrange(IEnumerable<RailLabel> source, double top, double bottom, double height)
        {
            // The band must hold at least one label of this height.
            if (height <= 0 || bottom - top < height) return new LabelSlot[0];
            // For example, top 0, bottom 100 and height 30 give room for 3 slots.
            int capacity = (int)((bottom - top) / height);
            // Labels with a non-finite Y or a Y outside the band are dropped. Labels sharing a Key
            // merge into one, with distinct texts joined, the smallest X and priority, and the
            // colour of the lowest-priority member. The lowest priorities win, nearest the band
            // centre first. Each slot's Y is the label's top edge, centred on its price.
            var slots = source.Where(l => !double.IsNaN(l.Y) && !double.IsInfinity(l.Y) && l.Y >= top && l.Y <= bottom)
                .GroupBy(l => l.Key).Select(g => new RailLabel { Key = g.Key, Text = string.Join(" / ", g.Select(l => l.Text).Distinct()), PriceText = g.First().PriceText, X = g.Min(l => l.X), Y = g.First().Y, Color = g.OrderBy(l => l.Priority).First().Color, Priority = g.Min(l => l.Priority) })
                .OrderBy(l => l.Priority).ThenBy(l => Math.Abs(l.Y - (top + bottom) / 2)).Take(capacity).OrderBy(l => l.Y).ThenBy(l => l.Key)
                .Select(l => new LabelSlot { Label = l, Y = l.Y - height / 2 }).ToArray();
            // Pushes each slot down below the one above it, capped at bottom - height.
            double next = top;
            foreach (LabelSlot slot in slots)
            {
                slot.Y = Math.Max(next, Math.Min(bottom - height, slot.Y));
                next = slot.Y + height;
            }

            // Pulls slots back up so none runs past the next slot or the bottom. For example,
            // labels at 90 and 95 in band 0–100 with height 30 end at 40 and 70.
            next = bottom;
            for (int i = slots.Length - 1; i >= 0; i--)
            {
                slots[i].Y = Math.Min(slots[i].Y, next - height);
                next = slots[i].Y;
            }

            return slots;
        }
    }

    public class Hint { public System.Windows.Rect Bounds; public string Text; }

    public class Store
    {
        public List<Result> Results = new List<Result>();
        public bool Paused, Links = true, HasViewPreferences, Review, Details;

        public static Store Load(string path)
        {
            // A missing file yields an empty store with default settings.
            if (!File.Exists(path)) return new Store();
            // DTD processing is prohibited and no resolver is used while reading.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var file = File.OpenRead(path))
            using (var reader = XmlReader.Create(file, settings))
                return (Store)new XmlSerializer(typeof(Store)).Deserialize(reader);
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file has a unique name beside the target, so the target is only
            // swapped in after a complete write.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var file = File.Create(temp)) new XmlSerializer(typeof(Store)).Serialize(file, this);
                // File.Replace needs an existing target, so a first save moves the file instead.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        public void Add(Result result)
        {
            // A result whose Id is already stored is ignored.
            if (Results.Any(r => r.Id == result.Id)) return;
            Results.Add(result);
            // Only the newest 500 results are kept, and the oldest at the front are removed first.
            if (Results.Count > 500) Results.RemoveRange(0, Results.Count - 500);
        }
    }
}
