/*
 * Checks AppConfig.sgCFG, the driver configuration. Load reads MachineTypeList.xml and
 * Components.xml into gComponents and refuses a malformed component list. The model's hardware-ID
 * file yields its type and its driver entries. WriteConfig writes both configuration files, and
 * ServiceTests reuses it to give the program a known set of components.
 */
using System.IO;
using DriverDownloader;
using Xunit;

namespace DriverDownloader.Tests
{
    public class DriverCFGConfigTests
    {
        /// <summary>
        /// The type list always names the single model AB12; only the inner XML of the components
        /// element differs between callers.
        /// </summary>
        internal static void WriteConfig(string components)
        {
            File.WriteAllText(AppConfig.sgCFG.gMachineTypeListFilePath, "<MachineTypeList><type>AB12</type></MachineTypeList>");
            File.WriteAllText(AppConfig.sgCFG.gComponentsFilePath, "<components>" + components + "</components>");
        }

        [Fact]
        public void LoadReadsTheComponentsOfEveryGroup()
        {
            WriteConfig("<group groupID=\"1\"><component componentID=\"101\" packageName=\"Audio\"/><component componentID=\"102\" packageName=\"Wlan\"/></group>"
                + "<group groupID=\"2\"><component componentID=\"201\" packageName=\"Bios\"/></group>");

            Assert.True(AppConfig.sgCFG.Load());

            // gComponents is keyed by componentID across all groups, so three components in two
            // groups give three entries, each carrying the groupID of its enclosing group.
            Assert.Equal(3, AppConfig.sgCFG.gComponents.Count);
            Assert.Equal(2, AppConfig.sgCFG.gComponents[201].gGroupID);
            Assert.Equal("Wlan", AppConfig.sgCFG.gComponents[102].gPackageName);
        }

        /// <summary>
        /// Each case breaks one rule that Load keeps: a componentID used in two groups, a comment
        /// node among the components, groupID 0, an empty packageName, and a group with no
        /// component.
        /// </summary>
        [Theory]
        [InlineData("<group groupID=\"1\"><component componentID=\"101\" packageName=\"Audio\"/></group><group groupID=\"2\"><component componentID=\"101\" packageName=\"Bios\"/></group>")]
        [InlineData("<group groupID=\"1\"><!-- audio --><component componentID=\"101\" packageName=\"Audio\"/></group>")]
        [InlineData("<group groupID=\"0\"><component componentID=\"101\" packageName=\"Audio\"/></group>")]
        [InlineData("<group groupID=\"1\"><component componentID=\"101\" packageName=\"\"/></group>")]
        [InlineData("<group groupID=\"1\"/>")]
        public void LoadRefusesABrokenComponentList(string components)
        {
            WriteConfig(components);

            Assert.False(AppConfig.sgCFG.Load());
        }

        static void WriteHwid(string drivers)
        {
            // The hardware-ID file is an XML document whose root element is named after the model,
            // here AB12, with one driver element per driver.
            AppConfig.sgCFG.gCurTypeDirName = "AB12";
            File.WriteAllText(AppConfig.sgCFG.gCurHwidFilePath, "<?xml version=\"1.0\" encoding=\"utf-8\"?><AB12>" + drivers + "</AB12>");
        }

        [Fact]
        public void TheModelsHardwareIdFileGivesItsTypeAndDrivers()
        {
            WriteHwid("<driver><id>101</id><appname>Audio</appname><hwid>HDAUDIO\\FUNC_01&amp;VEN_10EC</hwid><packagetype>inf</packagetype></driver>");

            Assert.Equal("AB12", AppConfig.sgCFG.GetTypeFromHwid());
            var driver = Assert.Single(AppConfig.sgCFG.GetDriverListFromHwid());
            Assert.Equal(101, driver.gComponentID);
            Assert.Equal("Audio", driver.gAppName);
            // The &amp; in the file comes back as a plain &, which shows the file is read through
            // an XML parser and not as raw text.
            Assert.Equal("HDAUDIO\\FUNC_01&VEN_10EC", driver.gHwid);
            Assert.Equal("inf", driver.gPackageType);
        }

        [Fact]
        public void ADriverWithoutAChildGivesNullAndNoDriverAnEmptyList()
        {
            // A driver that lacks packagetype makes the whole result null rather than just
            // skipping that driver. A file with no driver at all gives an empty list, so callers
            // can tell a broken file from an empty one.
            WriteHwid("<driver><id>101</id><appname>Audio</appname><hwid>PCI\\VEN_8086</hwid></driver>");
            Assert.Null(AppConfig.sgCFG.GetDriverListFromHwid());

            WriteHwid("");
            Assert.Empty(AppConfig.sgCFG.GetDriverListFromHwid());
        }
    }
}
