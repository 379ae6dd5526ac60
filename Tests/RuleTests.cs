using System;
using System.IO;
using System.Threading;
using Telvilin.SolidWorks;
using Xunit;

namespace Telvilin.Tests
{
    public class RuleTests
    {
        [Fact]
        public void TokensAndIdsNeedTheirExactForm()
        {
            Assert.True(Api.ValidToken(new string('a', 42) + "-"));
            Assert.False(Api.ValidToken(new string('a', 42)));
            Assert.False(Api.ValidToken(new string('a', 42) + "="));
            Assert.True(Api.ValidId(Guid.NewGuid().ToString()));
            Assert.False(Api.ValidId(Guid.NewGuid().ToString("N")));
            Assert.False(Api.ValidId(null));
        }
    }
}
