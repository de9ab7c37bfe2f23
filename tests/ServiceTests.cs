/*
 * Runs the program's service work against HotaServer, a local service that serves files from a
 * temporary folder. DriverReptile and DriverReptileA gather driver entries, HttpUtil downloads and
 * posts, IOUtil packs and unpacks folders, and sgCFG.Update replaces the driver configuration.
 * StartServer points GRS, hotaURL.json and Components.xml at the service. WritePackage and
 * WriteFileList lay out the zip packages and filelist.xml files, with the hashes and sizes the
 * program checks. xUnit creates one instance per test, so each test gets its own server folder,
 * which Dispose deletes after stopping the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DriverDownloader;
using DriverDownloader.Config;
using DriverDownloader.Resources;
using Stubs;
using Xunit;

namespace DriverDownloader.Tests
{
    /// <summary>
    /// The work against the driver service stand-in: the download job below TaskDownload, and the
    /// configuration update at start.
    /// </summary>
    public sealed class ServiceTests : IDisposable
    {
        /// <summary>
        /// The service answers posts on this path, which is also the url written by the default
        /// hotaURL.json.
        /// </summary>
        const string ServicePath = "/drivertools/v1/components";

        /// <summary>
        /// Each instance gets a fresh folder, with a "hota" prefix, under the system temp folder.
        /// Served files are found by their path beneath it, e.g. serverDir/101/full/update.zip
        /// answers /101/full/update.zip.
        /// </summary>
        readonly string serverDir = Directory.CreateTempSubdirectory("hota").FullName;
        /// <summary>
        /// Stays null in tests that never start the service, hence the null check in Dispose.
        /// </summary>
        HotaServer server;

        /// <summary>
        /// Starts the service and points the program at it, with model AB12 and its components.
        /// </summary>
        internal static HotaServer StartServer(string serverDir, string organization = HotaServer.ServiceOrganization)
        {
            // The organization names the holder of the service's certificate; any name other than
            // ServiceOrganization makes HttpUtil refuse the service.
            HotaServer server = new HotaServer(serverDir, ServicePath, organization);
            // The GRS entry uses DE, this machine's region, so GetGrsConfig takes the server's
            // address.
            MachineTests.WriteGrsUser($"com.galvorio.drivertools ROOT DE {server.Address}\n");
            Assert.True(GrsUtil.GetGrsConfig());
            AppConfigTests.WriteHotaUrl();
            Assert.True(AppConfig.sgConfig.Load());
            // 101 Audio, 102 Wlan and 104 Camera are in group 1, and 103 Bios is in group 2. 999
            // is left out, so that ReadDriverInfos can check that a component unknown to
            // Components.xml is dropped.
            DriverCFGConfigTests.WriteConfig("<group groupID=\"1\"><component componentID=\"101\" packageName=\"Audio\"/><component componentID=\"102\" packageName=\"Wlan\"/>"
                + "<component componentID=\"104\" packageName=\"Camera\"/></group><group groupID=\"2\"><component componentID=\"103\" packageName=\"Bios\"/></group>");
            Assert.True(AppConfig.sgCFG.Load());
            // Once this is set, per-model files such as param.json go into the AB12 folder.
            AppConfig.sgCFG.gCurTypeDirName = "AB12";
            return server;
        }

        /// <summary>
        /// Writes dir/update.zip, holding one file (by default an exe), and gives its upper-case
        /// SHA-256 and size.
        /// </summary>
        internal static (string Sha256, int Size) WritePackage(string dir, string entryName, string text = null)
        {
            Directory.CreateDirectory(dir);
            string zipPath = Path.Combine(dir, "update.zip");
            using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
            {
                // By default the entry holds "MZ", its own name and 9000 x's, so packages for
                // different entries have different hashes. The text argument replaces this
                // content, e.g. with a Components.xml.
                writer.Write(text ?? "MZ" + entryName + new string('x', 9000));
            }
            byte[] bytes = File.ReadAllBytes(zipPath);
            // Hash and size are taken over the zip bytes, not over the entry, since the downloaded
            // zip is what gets checked. Convert.ToHexString gives upper-case hex.
            return (Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length);
        }

        internal static void WriteFileList(string path, string spath, (string Sha256, int Size) package, string url = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The url element is written only when a url is given. Without it, the program forms
            // the address from the file list's own folder and spath, as the 101 case shows.
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><filelist><file><spath>" + spath + "</spath>"
                + (url == "" ? "" : "<url>" + url + "</url>") + $"<sha256>{package.Sha256}</sha256><size>{package.Size}</size></file></filelist>");
        }

        static void WriteParam(string fileName, string rules)
        {
            // The file holds a single rules object, e.g. {"rules":{"C_version":"","Language":""}},
            // in the current model's folder.
            File.WriteAllText(AppConfig.sgCFG.gCurTypeDirPath + "\\" + fileName, "{\"rules\":" + rules + "}");
        }

        /// <summary>
        /// 101 from its file list, 102 only from its reserve copy, 103 from a file list naming its
        /// package, 104 only by its reserve link, and 999 not in Components.xml.
        /// </summary>
        List<DriverInformation> ReadDriverInfos(Dictionary<int, (string Sha256, int Size)> packages)
        {
            server = StartServer(serverDir);
            packages[101] = WritePackage(Path.Combine(serverDir, "101", "full"), "audio.exe");
            WriteFileList(Path.Combine(serverDir, "101", "full", "filelist.xml"), "update.zip", packages[101]);
            // 102 has a folder but no filelist.xml in it, so only the reserve tree can supply it.
            Directory.CreateDirectory(Path.Combine(serverDir, "102"));
            packages[102] = WritePackage(Path.Combine(serverDir, "reserve", "102", "full"), "wlan.exe");
            WriteFileList(Path.Combine(serverDir, "reserve", "102", "full", "filelist.xml"), "update.zip", packages[102]);
            packages[103] = WritePackage(Path.Combine(serverDir, "103", "pkg"), "bios.exe");
            WriteFileList(Path.Combine(serverDir, "103", "full", "filelist.xml"), "update.zip", packages[103], server.Address + "/103/pkg/update.zip");
            // 104's main list names readme.txt rather than update.zip, so its entry keeps an empty
            // gUrl and gets its reserve copy as the backup.
            WriteFileList(Path.Combine(serverDir, "104", "full", "filelist.xml"), "readme.txt", ("00", 1));
            packages[104] = WritePackage(Path.Combine(serverDir, "reserve", "104", "full"), "camera.exe");
            WriteFileList(Path.Combine(serverDir, "reserve", "104", "full", "filelist.xml"), "update.zip", packages[104]);
            // 999 has a folder on the service but no entry in Components.xml.
            Directory.CreateDirectory(Path.Combine(serverDir, "999"));
            // Both rules are left empty for the program to fill in from the machine.
            WriteParam("param.json", "{\"C_version\":\"\",\"Language\":\"\"}");

            return new DriverReptile().GetDriverInfos();
        }

        [Fact]
        public void DriverReptileReadsTheComponentsTheServiceNames()
        {
            var packages = new Dictionary<int, (string Sha256, int Size)>();
            List<DriverInformation> infos = ReadDriverInfos(packages);

            // The last post the service received carries C_version and Language filled in from
            // this machine; Language is de-DE, as in MachineTests.
            Assert.Contains("\"C_version\":\"C233\",\"Language\":\"de-DE\"", server.LastRequest);
            // 999 is dropped, and the entries come in component ID order.
            Assert.Equal(new[] { 101, 102, 103, 104 }, infos.Select(d => d.gComponentID));

            DriverInformation audio = infos[0];
            Assert.Equal((1, "Audio", packages[101].Sha256, packages[101].Size), (audio.gGroupID, audio.gAppName, audio.gSha256, audio.gSize));
            Assert.Equal(server.Address + "/101/full/update.zip", audio.gUrl);
            // Audio must have its signature checked and has no backup, since its main list
            // supplies the package.
            Assert.True(audio.gCheckDigtitalSignature);
            Assert.False(audio.gSupportBackup);

            // 102's url and hash come from the reserve tree, because its main folder has no list.
            Assert.Equal(server.Address + "/reserve/102/full/update.zip", infos[1].gUrl);
            Assert.Equal(packages[102].Sha256, infos[1].gSha256);

            DriverInformation bios = infos[2];
            // A url element in the file list takes precedence over the list's own folder, so the
            // BIOS package is fetched from /103/pkg. BIOS is not signature-checked.
            Assert.Equal((2, server.Address + "/103/pkg/update.zip", packages[103].Sha256), (bios.gGroupID, bios.gUrl, bios.gSha256));
            Assert.False(bios.gCheckDigtitalSignature);

            DriverInformation camera = infos[3];
            // With no main url, 104 carries its reserve link and hash in the backup fields, and
            // gSupportBackup is on.
            Assert.Equal("", camera.gUrl);
            Assert.True(camera.gSupportBackup);
            Assert.Equal(server.Address + "/reserve/104/full/update.zip", camera.gUrlBackup);
            Assert.Equal(packages[104].Sha256, camera.gSha256Backup);
        }

        [Fact]
        public void DriverReptileAnswersEmptyWithoutComponentsAndNullWithoutLanguage()
        {
            server = StartServer(serverDir);
            // Only the reserve folder exists, so no component is found and the list is empty, not
            // null.
            Directory.CreateDirectory(Path.Combine(serverDir, "reserve"));

            WriteParam("param.json", "{\"C_version\":\"\",\"Language\":\"\"}");
            Assert.Empty(new DriverReptile().GetDriverInfos());

            WriteParam("param.json", "{\"C_version\":\"\"}");
            // Without a Language key in the rules, GetDriverInfos gives null, which callers can
            // tell apart from an empty list.
            Assert.Null(new DriverReptile().GetDriverInfos());
        }

        [Fact]
        public void DriverReptileAReadsThePackagesOfVersionXml()
        {
            server = StartServer(serverDir);
            // DriverReptileA reads Version.xml in /1/full, which lists each package by id and url.
            // It takes the hash and size from the packageName_filelist.xml beside it, here
            // Audio_filelist.xml for component 101.
            string full = Path.Combine(serverDir, "1", "full");
            var audio = WritePackage(Path.Combine(serverDir, "packages"), "audio.exe");
            WriteFileList(Path.Combine(full, "Audio_filelist.xml"), "update.zip", audio);
            File.WriteAllText(Path.Combine(full, "Version.xml"), "<?xml version=\"1.0\"?><packages>"
                + $"<package><id>101</id><url>http://localhost:{new Uri(server.Address).Port}/packages/update.zip</url></package>"
                + "<package><id>555</id><url>https://localhost/unknown.zip</url></package></packages>");
            // DriverReptileA reads its rules from paramOfA.json, not from param.json.
            WriteParam("paramOfA.json", "{\"C_version\":\"\",\"Language\":\"\"}");

            // Package 555 is missing from Components.xml and is dropped, which leaves one entry.
            DriverInformation info = Assert.Single(new DriverReptileA().GetDriverInfos());

            Assert.Equal((101, 1, "Audio"), (info.gComponentID, info.gGroupID, info.gAppName));
            Assert.Equal((server.Address + "/packages/update.zip", audio.Sha256, audio.Size), (info.gUrl, info.gSha256, info.gSize));
        }

        [Fact]
        public void PackagesDownloadAndCheckAsTaskDownloadDoes()
        {
            var packages = new Dictionary<int, (string Sha256, int Size)>();
            List<DriverInformation> infos = ReadDriverInfos(packages);
            DriverInformation audio = infos[0];
            string filePath = AppConfig.sgTemp.gDirPath + "\\" + audio.gAppName + ".zip";

            // The progress callback receives byte counts as the data arrives, and their sum must
            // equal the size given in the file list.
            long read = 0;
            HttpResult result = HttpUtil.Download(audio.gUrl, filePath, n => read += n, () => false);
            Assert.True(result.isSuccess, result.errMsg);
            Assert.Equal(audio.gSize, read);
            Assert.True(ValidateUtil.VerifyFileSha256(filePath, audio.gSha256));
            // The check compares the file with the given hash only, so another package's hash
            // fails.
            Assert.False(ValidateUtil.VerifyFileSha256(filePath, packages[102].Sha256));

            // A cancel callback that returns true stops the download, which then fails and leaves
            // no file behind.
            result = HttpUtil.Download(audio.gUrl, filePath, n => { }, () => true);
            Assert.False(result.isSuccess);
            Assert.False(File.Exists(filePath));

            // A package the service doesn't have: its error page is no download.
            result = HttpUtil.Download(server.Address + "/missing/update.zip", filePath, null, null);
            Assert.False(result.isSuccess);
            // The failed download leaves no partial file at the target path either.
            Assert.False(File.Exists(filePath));

            // Offered only by its reserve link: the first address fails, the backup one checks.
            DriverInformation camera = infos[3];
            Assert.False(HttpUtil.Download(camera.gUrl, filePath, null, null).isSuccess);
            result = HttpUtil.Download(camera.gUrlBackup, filePath, null, null);
            Assert.True(result.isSuccess, result.errMsg);
            Assert.True(ValidateUtil.VerifyFileSha256(filePath, camera.gSha256Backup));
        }

        [Fact]
        public void HttpUtilRefusesAServerOfAnotherOrganization()
        {
            server = StartServer(serverDir, "Other Software Co., Ltd.");

            // The post goes to the full service address with the rules from Load as its body.
            HttpResult result = HttpUtil.PostJsonSync(AppConfig.sgConfig.GetCompleteHotaUrl(), AppConfig.sgConfig.gParam);

            Assert.False(result.isSuccess);
            // The service's certificate names another organization, so the call fails with this
            // fixed message.
            Assert.Equal("failed to check certificate", result.errMsg);
        }

        [Fact]
        public void PostJsonSyncFailsWhenTheBodyBreaksOff()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task serve = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    var reader = new StreamReader(stream);
                    // Reads request header lines up to the blank line that ends them, and ignores
                    // any body.
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    // The answer promises 100 bytes of body but sends far fewer before the
                    // connection closes, so the JSON breaks off in the middle.
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n{\"status\""));
                }
            });

            // The body is null here. The result must be a failure, not the partial text.
            HttpResult result = HttpUtil.PostJsonSync($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/", null);

            // Waiting for the server task first ensures it has answered and closed the connection
            // before the listener stops.
            serve.Wait();
            listener.Stop();
            Assert.False(result.isSuccess);
        }

        [Fact]
        public void CompressAndUncompressAFolder()
        {
            // A small model folder, with an installer and a config subfolder, is packed into
            // AB12.zip.
            string dir = AppConfig.sgTemp.gRootDirPath;
            Assert.True(IOUtil.CreateDirectory(dir, out string errMsg, true), errMsg);
            File.WriteAllText(Path.Combine(dir, "DriverInstaller.exe"), "MZ installer");
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            File.WriteAllText(Path.Combine(dir, "config", "MachineTypeList.xml"), "<MachineTypeList/>");
            string zipPath = AppConfig.sgTemp.gDirPath + "\\AB12.zip";
            Assert.True(IOUtil.Compress(dir, zipPath, out errMsg), errMsg);

            string target = AppConfig.sgTemp.gDriversDirPath;
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "stale.txt"), "old");
            // With its last argument true, Uncompress empties the target first, so stale.txt
            // disappears while the config subfolder comes back intact.
            Assert.True(IOUtil.Uncompress(zipPath, target, out errMsg, true), errMsg);

            Assert.Equal("MZ installer", File.ReadAllText(Path.Combine(target, "DriverInstaller.exe")));
            Assert.Equal("<MachineTypeList/>", File.ReadAllText(Path.Combine(target, "config", "MachineTypeList.xml")));
            Assert.False(File.Exists(Path.Combine(target, "stale.txt")));
            string rarPath = AppConfig.sgTemp.gDirPath + "\\AB12.rar";
            // Compress refuses a .rar target and writes only zip archives.
            Assert.False(IOUtil.Compress(dir, rarPath, out _));

            // A rar archive is refused before the target folder is emptied.
            File.WriteAllBytes(rarPath, new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 });
            Assert.False(IOUtil.Uncompress(rarPath, target, out _, true));
            Assert.True(File.Exists(Path.Combine(target, "DriverInstaller.exe")));
        }

        [Fact]
        public void UpdateReplacesDriverCFGWithTheServedOne()
        {
            server = StartServer(serverDir);
            string stale = Path.Combine(AppConfig.sgCFG.gRootDirPath, "stale.txt");
            Directory.CreateDirectory(AppConfig.sgCFG.gRootDirPath);
            File.WriteAllText(stale, "old");
            // The served package holds config/Components.xml with one component, 301 Touchpad in
            // group 3, under /1/full on the service.
            var package = WritePackage(Path.Combine(serverDir, "1", "full"), "config/Components.xml",
                "<components><group groupID=\"3\"><component componentID=\"301\" packageName=\"Touchpad\"/></group></components>");
            WriteFileList(Path.Combine(serverDir, "1", "full", "filelist.xml"), "update.zip", package);
            // On Windows, the Components.xml that Load reads lies in the folder Update replaces.
            // Here the program's backslash paths are flat names, so a link joins the two.
            File.Delete(AppConfig.sgCFG.gComponentsFilePath);
            File.CreateSymbolicLink(AppConfig.sgCFG.gComponentsFilePath,
                Path.Combine(AppConfig.sgCFG.gRootDirPath, AppConfig.sgCFG.gConfigDirName, AppConfig.sgCFG.gComponentsFileName));
            try
            {
                // Update fetches the package named in the file list, checks it, and replaces the
                // sgCFG root folder with its contents.
                Assert.True(AppConfig.sgCFG.Update(out string tip));

                Assert.Equal(Strings.UpdateConfigurationSuccess, tip);
                // The missing stale.txt shows that the folder was replaced, not merged, and the
                // downloaded file at sgUpdateFilePath is gone too.
                Assert.False(File.Exists(stale));
                Assert.False(File.Exists(AppConfig.sgUpdateFilePath));
                // Loading again through the link reads the new Components.xml, which has a single
                // component.
                Assert.True(AppConfig.sgCFG.Load());
                Assert.Equal("Touchpad", Assert.Single(AppConfig.sgCFG.gComponents).Value.gPackageName);
            }
            finally
            {
                // The link is removed so that later tests can write a plain Components.xml again.
                File.Delete(AppConfig.sgCFG.gComponentsFilePath);
            }
        }

        [Fact]
        public void UpdateKeepsDriverCFGWhenNothingIsNewer()
        {
            server = StartServer(serverDir);
            string current = Path.Combine(AppConfig.sgCFG.gRootDirPath, "current.txt");
            Directory.CreateDirectory(AppConfig.sgCFG.gRootDirPath);
            File.WriteAllText(current, "current");

            // With no file list under /1 there is nothing newer, so Update succeeds with an empty
            // tip and leaves the current folder in place.
            Assert.True(AppConfig.sgCFG.Update(out string tip));

            Assert.Equal("", tip);
            Assert.True(File.Exists(current));
        }

        [Fact]
        public void UpdateFailsWithoutTheHashOrOnAnotherHash()
        {
            server = StartServer(serverDir);
            string fileList = Path.Combine(serverDir, "1", "full", "filelist.xml");
            var package = WritePackage(Path.Combine(serverDir, "1", "full"), "config/Components.xml", "<components/>");

            WriteFileList(fileList, "update.zip", ("", package.Size));
            // A file list without a hash makes Update fail with GetVerificationInfoFail.
            Assert.False(AppConfig.sgCFG.Update(out string tip));
            Assert.Equal(Strings.GetVerificationInfoFail, tip);

            WriteFileList(fileList, "update.zip", (new string('0', 64), package.Size));
            // A well-formed hash that doesn't match the package fails with
            // GetLatestConfigurationFail, so the two tips tell a missing hash from a wrong one.
            Assert.False(AppConfig.sgCFG.Update(out tip));
            Assert.Equal(Strings.GetLatestConfigurationFail, tip);
        }

        public void Dispose()
        {
            // The server is stopped first, then its folder is deleted with everything in it.
            server?.Dispose();
            Directory.Delete(serverDir, true);
        }
    }
}
