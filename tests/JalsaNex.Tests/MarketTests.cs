using System.Collections.Generic;
using Xunit;

namespace JalsaNex.Tests
{
    public class MarketTests
    {
        [Fact]
        public void AnEntryWithoutADownloadNeedsAnAllowedPage()
        {
            List<string> skipped = new List<string>();
            List<MarketMod> mods = Market.Parse("{\"mods\":[" +
                "{\"id\":\"paged\",\"name\":\"Paged\",\"page\":\"https://mods.example/paged\"}," +
                "{\"id\":\"plain\",\"name\":\"Plain\",\"page\":\"http://mods.example/plain\"}]}", skipped);
            Assert.Equal("paged", Assert.Single(mods).Id);
            Assert.Single(skipped);
        }
    }
}
