/*
 * Checks that a name and a favourite saved by Settings come back from a fresh Load.
 */
using System;
using System.IO;
using Xunit;

namespace JalsaNex.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void KeptAcrossLoadAndSave()
        {
            // Temp's module initializer points HOME at a temp folder, so the save lands there and
            // not in the real user data.
            Assert.StartsWith(Path.GetTempPath(), Reports.DataFolder);
            Settings settings = Settings.Load();
            settings.Name = "Jones";
            settings.Favourites.Add("1.2.3.4:26001");
            settings.Save();
            Settings again = Settings.Load();
            Assert.Equal("Jones", again.Name);
            Assert.Contains("1.2.3.4:26001", again.Favourites);
        }
    }
}
