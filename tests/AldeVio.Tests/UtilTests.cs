/*
 * Tests of the utility helpers: turning text into a quoted Visio formula string, the layout of a
 * log entry written to a TextWriter, absolute URI detection, and the browser emulation value added
 * to the registry under the current user.
 */
using System.IO;
using AldeVio.Util;
using Microsoft.Win32;
using Xunit;

namespace AldeVio.Tests
{
    public class UtilTests
    {
        [Theory]
        [InlineData("He said \"hi\"", "\"He said \"\"hi\"\"\"")]
        [InlineData(null, "\"\"")]
        public void StringToFormulaDoublesQuotesAndWraps(string input, string expected)
        {
            Assert.Equal(expected, new StringToFormulaString().StringToFormulaForString(input));
        }

        [Fact]
        public void LogWritesEntryHeaderMessageAndSeparator()
        {
            var w = new StringWriter();
            Common.Log("imported", w);
            // The output is split on line feeds and each line is trimmed of a carriage return, so
            // both LF and CRLF endings pass; the entry header is expected on the second line.
            var lines = w.ToString().Split('\n');
            Assert.StartsWith("Log Entry : ", lines[1]);
            Assert.Equal("  :", lines[2].TrimEnd('\r'));
            Assert.Equal("  :imported", lines[3].TrimEnd('\r'));
            Assert.Equal("-------------------------------", lines[4].TrimEnd('\r'));
        }

        [Theory]
        [InlineData("no colon here", false)]
        [InlineData("http://example.org/x", true)]
        [InlineData("a:b c", false)]
        public void IsURIAcceptsOnlyAbsoluteUris(string text, bool expected)
        {
            Assert.Equal(expected, Common.IsURI(text));
        }

        [Fact]
        public void BrowserEmulationValueIsAddedEvenWithoutItsKey()
        {
            // The value 11001 must be present for the executable name even when the
            // FEATURE_BROWSER_EMULATION key did not exist; the null-conditional call makes a
            // missing key fail the assert instead of throwing.
            Common.EnsureBrowserEmulationEnabled("AldeVio.Tests.exe");
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                Assert.Equal(11001, key?.GetValue("AldeVio.Tests.exe"));
            Common.EnsureBrowserEmulationEnabled("AldeVio.Tests.exe", true);
        }
    }
}
