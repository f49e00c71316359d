using System;
using Xunit;
using rallavio;

public class UtilsTests
{
    [Fact]
    public void Smoke() { Assert.Equal("OK", ext.getDescription(ResultCode.OK)); }
}
