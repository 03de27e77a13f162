/*
 * Checks, through example values, how Costs.Reconcile picks the figure to show and its basis text
 * from gross, reported, commission and trade count.
 */
using TeldeRa.SlmDisplay;
using Xunit;

namespace SLM.Tests
{
    public class CostsTests
    {
        [Theory]
        [InlineData(100, 95, 5, 0)]
        [InlineData(100, 95, 0, 3)]
        public void WithoutTradesOrCommissionGrossIsShown(double gross, double reported, double commission, int count)
        {
            string basis;
            // With either a zero trade count or zero commission, the gross figure is expected back
            // and the reported one is ignored.
            Assert.Equal(gross, Costs.Reconcile(gross, reported, commission, count, out basis));
            Assert.Equal("gross; costs unavailable", basis);
        }

        [Theory]
        [InlineData(95.01, 95.01, "net (platform commission included)")]
        [InlineData(100.01, 95.01, "net (platform commission deducted once)")]
        [InlineData(97, 100, "gross; cost reconciliation unavailable")]
        public void ReportedFigureIsReconciledWithTheCommission(double reported, double expected, string expectedBasis)
        {
            string basis;
            // Gross 100, commission 5, two trades: reported 100.01 less 5 gives 95.01, compared to
            // 9 decimal places.
            Assert.Equal(expected, Costs.Reconcile(100, reported, 5, 2, out basis), 9);
            Assert.Equal(expectedBasis, basis);
        }
    }
}
