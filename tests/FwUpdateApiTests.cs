using FwUpdateAPI;
using Xunit;

public class FwUpdateApiTests
{
    /// <summary>
    /// Callers may cast these values or rely on Legacy being the default, so renumbering them
    /// breaks those callers.
    /// </summary>
    [Fact]
    public void TbtEnumMethodKeepsTheValuesCallersRelyOn()
    {
        Assert.Equal(TbtEnumMethod.Legacy, default(TbtEnumMethod));
        Assert.Equal(0, (int)TbtEnumMethod.Legacy);
        Assert.Equal(1, (int)TbtEnumMethod.PureNative);
        Assert.Equal(2, (int)TbtEnumMethod.NativeRTD3);
    }
}
