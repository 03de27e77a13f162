// Stand-in for the NinjaTrader 8 platform (NinjaTrader.Core): its folders, options and DirectWrite factory.
using System;

namespace NinjaTrader.Core
{
    public class GeneralOptions
    {
        public TimeZoneInfo TimeZoneInfo { get; set; } = TimeZoneInfo.Local;
    }

    public static class Globals
    {
        private static SharpDX.DirectWrite.Factory directWriteFactory;

        public static GeneralOptions GeneralOptions { get; } = new GeneralOptions();

        /// <summary>
        /// Where scripts keep their files; the host sets it.
        /// </summary>
        public static string UserDataDir { get; set; } = Environment.CurrentDirectory;

        public static string InstallDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static SharpDX.DirectWrite.Factory DirectWriteFactory
        {
            get { return directWriteFactory ?? (directWriteFactory = new SharpDX.DirectWrite.Factory()); }
        }
    }
}

namespace NinjaTrader.Core.FloatingPoint
{
    /// <summary>
    /// PFXSLM.BarUpdate.cs and PFXSLM.StateAndDisplay.cs import this namespace and call nothing of it.
    /// </summary>
    public static class FloatingPointExtensions
    {
    }
}
