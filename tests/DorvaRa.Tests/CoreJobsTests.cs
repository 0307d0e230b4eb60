using Xunit;

namespace DorvaRa.Tests
{
    public class CoreJobsTests
    {
        [Fact]
        public void Placeholder() { }
    }
}
