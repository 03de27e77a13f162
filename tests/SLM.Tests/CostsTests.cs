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
            Assert.Equal(gross, Costs.Reconcile(gross, reported, commission, count, out basis));
            Assert.Equal("gross; costs unavailable", basis);
        }

        [Fact]
        public void ReportedNetIsReturnedAsItIs()
        {
            string basis;
            Assert.Equal(95.01, Costs.Reconcile(100, 95.01, 5, 2, out basis));
            Assert.Equal("net (platform commission included)", basis);
        }

        [Fact]
        public void ReportedGrossHasCommissionDeductedOnce()
        {
            string basis;
            Assert.Equal(95.01, Costs.Reconcile(100, 100.01, 5, 2, out basis), 9);
            Assert.Equal("net (platform commission deducted once)", basis);
        }

        [Fact]
        public void AnyOtherReportedFigureGivesGross()
        {
            string basis;
            Assert.Equal(100, Costs.Reconcile(100, 97, 5, 2, out basis));
            Assert.Equal("gross; cost reconciliation unavailable", basis);
        }
    }
}
