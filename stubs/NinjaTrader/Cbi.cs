// Stand-in for the NinjaTrader 8 platform (NinjaTrader.Cbi): the instrument members the indicator calls.
using System;
using System.Globalization;

namespace NinjaTrader.Cbi
{
    public class Instrument
    {
        public string FullName { get; set; }
        public MasterInstrument MasterInstrument { get; set; }
    }

    public class MasterInstrument
    {
        public string Name { get; set; }
        public double TickSize { get; set; }
        public double PointValue { get; set; }

        /// <summary>
        /// Decimals needed to write one tick, e.g. 2 for 0.25 and 0 for 1.
        /// </summary>
        private int Decimals
        {
            get
            {
                int d = 0;
                while (d < 10 && Math.Abs(TickSize * Math.Pow(10, d) - Math.Round(TickSize * Math.Pow(10, d))) > 1e-9)
                    d++;
                return d;
            }
        }

        /// <summary>
        /// Nearest whole tick; e.g. 100.13 with a 0.25 tick gives 100.25.
        /// </summary>
        public double RoundToTickSize(double price)
        {
            if (!(TickSize > 0))
                return price;
            return Math.Round(Math.Round(price / TickSize, MidpointRounding.AwayFromZero) * TickSize, Decimals);
        }

        /// <summary>
        /// Writes the price with the tick size's decimals, rounded to a tick first when asked.
        /// </summary>
        public string FormatPrice(double price, bool roundToTick)
        {
            return (roundToTick ? RoundToTickSize(price) : price).ToString("F" + Decimals, CultureInfo.InvariantCulture);
        }
    }
}
