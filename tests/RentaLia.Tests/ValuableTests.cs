using RentaLia;
using Xunit;

public class ValuableTests
{
    [Fact]
    public void VerifiedLossIsTheObservedDecreaseUpToTheReportOrTheWholeValueWhenDestroyed()
    {
        Assert.Equal(300, VerifiedLoss.Calculate(1000, 700, 500, false));
        Assert.Equal(200, VerifiedLoss.Calculate(1000, 700, 200, false));
        Assert.Equal(0, VerifiedLoss.Calculate(1000, 1000, 200, false));
        Assert.Equal(0, VerifiedLoss.Calculate(1000, 1200, 200, false));
        Assert.Equal(1000, VerifiedLoss.Calculate(1000, 0, 200, true));
        Assert.Equal(0, VerifiedLoss.Calculate(double.NaN, 0, 200, true));
        Assert.Equal(0, VerifiedLoss.Calculate(1000, double.NaN, 200, false));
    }
}
