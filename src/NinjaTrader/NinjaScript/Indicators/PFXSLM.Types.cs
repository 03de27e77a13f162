// The indicator's option lists sit in the global namespace, where the platform looks for them.
public enum GaldalinSlmSameBar { Stop, Target, M1 }

public enum GaldalinSlmSessTz { Utc, London, NewYork }

public enum GaldalinEntryMode { ConfirmationClose, FirstTouch }

/// <summary>
/// KeepAsBreaker, the default, is the breaker flip under its other name.
/// </summary>
public enum GaldalinSdBroken { FlipToBreaker, LeaveOnChart, KeepAsBreaker = FlipToBreaker }

public enum GaldalinTextSize { Tiny, Small, Normal, Large, Auto }

public enum GaldalinTagFix { On, Off }

public enum GaldalinPanelPos { TopLeft, TopRight, BottomLeft, BottomRight }

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class PFXSLM : Indicator
    {
        /// <summary>
        /// Panel row kinds, the K that Hd, Sec, Note and the Bias and RESULTS rows write; Kv rows
        /// (2) take the default branch.
        /// </summary>
        private static class PRowKind
        {
            public const int Title = 0, Divider = 1, Chips = 3, Note = 4, Hero = 5;
        }

        /// <summary>
        /// Panel tones, the T that DrawPanel writes; 0 is plain text.
        /// </summary>
        private static class PTone
        {
            public const int Muted = 1, Up = 2, Dn = 3, Good = 4, Bad = 5, Warn = 6, Accent = 7;
        }

        private static class EvType
        {
            public const string Censored = "Censored";
        }
    }
}
