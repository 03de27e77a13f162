/*
 * Picks a net trade result and a basis text by checking whether the reported figure already
 * includes the platform commission, within a 0.02 tolerance.
 */
using System;

namespace TeldeRa.SlmDisplay
{
    public static class Costs
    {
        public static double Reconcile(double gross, double reported, double commission, int count, out string basis)
        {
            basis = "gross; costs unavailable";
            if (count > 0 && commission > 0)
            {
                // For example, gross 100, commission 4 and reported 96 returns 96, while reported
                // 100 returns 96 after subtracting the commission.
                if (Math.Abs(reported - (gross - commission)) < 0.02) { basis = "net (platform commission included)"; return reported; }
                if (Math.Abs(reported - gross) < 0.02) { basis = "net (platform commission deducted once)"; return reported - commission; }
                basis = "gross; cost reconciliation unavailable";
            }
            return gross;
        }
    }
}
