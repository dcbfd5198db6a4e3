using LiveSyncAPI;
using Xunit;

namespace RevitExporter.Tests
{
    public class LiveConnectionTests
    {
        [Fact]
        public void SecondCreateOnANameInUseFails()
        {
            string name = "test-" + Guid.NewGuid().ToString("N");
            using var first = new LiveConnection();
            first.Create(name, 16);
            using var second = new LiveConnection();
            Assert.ThrowsAny<IOException>(() => second.Create(name, 16));
        }
    }
}
