/*
 * Checks how AppConfig.sgConfig reads hotaURL.json, which WriteHotaUrl rewrites before each test.
 * Load must put this machine's device id into the request rules, tidy the zip path and refuse
 * incomplete files. SaveZipPath must write a new path back without losing the other fields. The
 * expected device id is recomputed from the serial and MAC in tests/wmi.txt, so changing either
 * there changes it. ServiceTests reuses WriteHotaUrl to prepare the same file before contacting
 * the service.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DriverDownloader;
using Xunit;

// AppConfig, CountryCodeUtil and GrsUtil read the machine once and share their state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriverDownloader.Tests
{
    public class AppConfigTests
    {
        static readonly string HotaUrlFilePath = AppConfig.sgBaseDirPath + "\\hotaURL.json";

        /// <summary>
        /// Builds the file as one JSON string. Backslashes in zipPath are doubled so that JSON
        /// reads them back as single ones, e.g. C:\old is written as "C:\\old". The defaults give a
        /// complete file; passing "" as agreeVersion leaves that key out, and rules replaces the
        /// whole rules object.
        /// </summary>
        internal static void WriteHotaUrl(string zipPath = "", string agreeVersion = ",\"agreeVersion\":\"2.1\"", string rules = "{\"deviceId\":\"\",\"Language\":\"\"}")
        {
            File.WriteAllText(HotaUrlFilePath, "{\"url\":\"/drivertools/v1/components\",\"param\":{\"rules\":" + rules + "},"
                + "\"zipPath\":\"" + zipPath.Replace("\\", "\\\\") + "\",\"rootDir\":\"D\"" + agreeVersion + "}");
        }

        [Fact]
        public void LoadReadsHotaUrlAndSendsThisMachinesDeviceId()
        {
            // The path has a ".." segment and a trailing backslash, and Load is expected to
            // resolve both, giving D:\drivers\driverPKG.
            WriteHotaUrl("D:\\tools\\..\\drivers\\driverPKG\\");

            Assert.True(AppConfig.sgConfig.Load());

            // The serial and MAC address of tests/wmi.txt.
            string deviceId = string.Concat(SHA256.HashData(Encoding.UTF8.GetBytes("4CE0460D0G00:1A:2B:3C:4D:5E")).Take(8).Select(b => b.ToString("X2")));
            // The device id is the first 8 bytes of SHA-256 over the serial followed by the MAC,
            // written as upper-case hex, so it has 16 characters.
            Assert.Equal(deviceId, AppConfig.sgDeviceId);
            Assert.Equal("/drivertools/v1/components", AppConfig.sgConfig.gUrl);
            // Only deviceId inside rules is filled in; Language stays empty, and the rules object
            // stays nested under "rules" in gParam.
            Assert.Equal("{\"rules\":{\"deviceId\":\"" + deviceId + "\",\"Language\":\"\"}}", AppConfig.sgConfig.gParam);
            Assert.Equal("D:\\drivers\\driverPKG", AppConfig.sgConfig.gZipPath);
            Assert.Equal("D", AppConfig.sgConfig.gRootDir);
            Assert.Equal("2.1", AppConfig.sgConfig.gAgreeVersion);
        }

        /// <summary>
        /// The first case has a deviceId in rules but no agreeVersion key; the second has
        /// agreeVersion but rules without deviceId. Either one must make Load return false.
        /// </summary>
        [Theory]
        [InlineData("", "{\"deviceId\":\"\"}")]
        [InlineData(",\"agreeVersion\":\"2.1\"", "{\"sku\":\"\"}")]
        public void LoadRefusesAFileWithoutAgreeVersionOrDeviceId(string agreeVersion, string rules)
        {
            WriteHotaUrl(agreeVersion: agreeVersion, rules: rules);

            Assert.False(AppConfig.sgConfig.Load());
        }

        [Fact]
        public void SaveZipPathRewritesTheFile()
        {
            WriteHotaUrl("C:\\old");

            AppConfig.sgConfig.SaveZipPath("E:\\drivers\\driverPKG");

            Assert.Equal("E:\\drivers\\driverPKG", AppConfig.sgConfig.gZipPath);
            // Reading the file back proves the new path was saved, and the unchanged agreeVersion
            // shows that the rewrite keeps the other keys.
            Assert.True(JsonObject.TryParseJson(File.ReadAllText(HotaUrlFilePath), out JsonObject json));
            Assert.Equal("E:\\drivers\\driverPKG", json["zipPath"].ToString());
            Assert.Equal("2.1", json["agreeVersion"].ToString());
        }
    }
}
