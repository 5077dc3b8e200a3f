/*
 * Checks that a dictionary stored through AppData under a key loads back equal under that same
 * key.
 */
using System.Collections.Generic;
using Brironix.ERPAnalyser.GUI;
using Xunit;

namespace Brironix.ERPAnalyser.Tests
{
    public class AppDataTests
    {
        [Fact]
        public void StoredChoicesLoadBack()
        {
            var choices = new Dictionary<string, string> { ["customer@example.com"] = "1002" };

            AppData.Store("LastSelectedSiteIDs", choices);

            // Assert.Equal compares the dictionaries by their entries, not by reference.
            Assert.Equal(choices, AppData.Load<Dictionary<string, string>>("LastSelectedSiteIDs"));
        }
    }
}
