using System.Globalization;
using System.IO;
using DriverDownloader;
using Xunit;

namespace DriverDownloader.Tests
{
    /// <summary>
    /// What the program reads of this machine (tests/wmi.txt): region, language, model, GRS.
    /// </summary>
    public class MachineTests
    {
        /// <summary>
        /// The GRS file lies in an nk-grs folder under the current directory, apart from the
        /// program's other files.
        /// </summary>
        internal static readonly string GrsUserFilePath = Directory.GetCurrentDirectory() + "/nk-grs/grs-user";

        internal static void WriteGrsUser(string lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GrsUserFilePath));
            // A header line comes first, followed by the given lines, which callers end with "\n".
            File.WriteAllText(GrsUserFilePath, "# service key country address\n" + lines);
        }

        [Fact]
        public void RegionAndLanguageComeFromTheOemString()
        {
            Assert.Equal("DE", CountryCodeUtil.gCountryCode);
            Assert.Equal("de-DE", CountryCodeUtil.GetLanguageCountryCode());
            Assert.Equal("AB12", BiosUtil.GetModel());

            string wmiFilePath = Path.Combine(System.AppContext.BaseDirectory, "wmi.txt");
            string wmi = File.ReadAllText(wmiFilePath);
            try
            {
                // Only the region between the markers of the OEM string changes.
                // GetLanguageCountryCode then gives ms-MY, so it reads the file again rather than
                // reusing its earlier answer. The finally block restores the file so later tests
                // still see DE.
                File.WriteAllText(wmiFilePath, wmi.Replace("[-]DE[_]", "[-]MY[_]"));
                Assert.Equal("ms-MY", CountryCodeUtil.GetLanguageCountryCode());
            }
            finally
            {
                File.WriteAllText(wmiFilePath, wmi);
            }
        }

        [Fact]
        public void TypeNamesFollowTheDisplayLanguage()
        {
            // MachineList.json maps each type to display names keyed by culture name.
            File.WriteAllText(AppConfig.sgCFG.gConfigDirPath + "\\MachineList.json", "{\"AB12\":{\"en-US\":\"Book AB12(AB12)\",\"ru-RU\":\"Книга AB12(AB12)\"}}");
            CultureInfo culture = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
                // The UI culture de-DE has no entry in the file, and it gets the en-US name. A
                // type missing from the file, CD34, comes back unchanged.
                Assert.Equal("Book AB12(AB12)", CountryCodeUtil.GetTypeNameByLanguage("AB12"));
                Assert.Equal("CD34", CountryCodeUtil.GetTypeNameByLanguage("CD34"));

                CultureInfo.CurrentUICulture = new CultureInfo("ru-RU");
                Assert.Equal("Книга AB12(AB12)", CountryCodeUtil.GetTypeNameByLanguage("AB12"));

                CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
                // zh-CN also has no entry, yet it gets the bare type rather than the en-US name,
                // so the result for a missing culture depends on which culture it is.
                Assert.Equal("AB12", CountryCodeUtil.GetTypeNameByLanguage("AB12"));
            }
            finally
            {
                // Restoring the UI culture keeps later tests from running under zh-CN.
                CultureInfo.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void GrsGivesTheAddressOfThisMachinesRegion()
        {
            // Of two entries for the same service, GetGrsConfig takes the one whose country
            // matches this machine's, DE. Once the file is deleted, it returns false.
            WriteGrsUser("com.galvorio.drivertools ROOT CN https://cn.example.invalid\n"
                + "com.galvorio.drivertools ROOT DE https://de.example.invalid\n");

            Assert.True(GrsUtil.GetGrsConfig());
            Assert.Equal("https://de.example.invalid", GrsUtil.gHotaUrl);

            File.Delete(GrsUserFilePath);
            Assert.False(GrsUtil.GetGrsConfig());
        }

        [Fact]
        public void FlushWritesTheLogFile()
        {
            // A fresh GUID makes the entry unique, so text left in the log by earlier runs cannot
            // satisfy the check.
            string entry = "entry " + System.Guid.NewGuid();
            LogUtil.Info(entry);

            // Flush returns false with the reason in errMsg, which the assert shows on failure.
            // The log lies in a log folder under the base folder and is named after the
            // executable.
            Assert.True(LogUtil.Flush(out string errMsg), errMsg);
            Assert.Contains("[Info] " + entry, File.ReadAllText(AppConfig.sgBaseDirPath + "\\log\\" + AppConfig.sgExeName + ".log"));
        }
    }
}
