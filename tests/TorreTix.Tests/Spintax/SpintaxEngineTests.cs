using TorreTix.Spintax;

namespace TorreTix.Tests.Spintax;

public class SpintaxEngineTests
{
    [Fact]
    public void Spin_PicksOneOptionOfEachGroup()
    {
        var result = new SpintaxEngine().Generate("{Hello|Hi} world");
        Assert.Contains(result, new[] { "Hello world", "Hi world" });
    }
}
