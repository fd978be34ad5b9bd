using Ralnolia;
using Xunit;

public class RosterTests
{
    [Fact]
    public void Smoke()
    {
        Assert.True(CorelDesign.IsKnownSize("XL"));
    }
}
