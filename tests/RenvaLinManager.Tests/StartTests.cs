using Xunit;

namespace RenvaLinManager.Tests;

public class StartTests
{
    [Fact]
    public void Placeholder() => Assert.True(true);
}
