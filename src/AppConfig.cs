/*
 * Holds the downloader's static configuration: a base directory from the application domain, file
 * and folder paths built under it, a hashed device ID, and three nested holders. HotaURLConfig
 * validates hotaURL.json, and its Load puts the device ID into the param object.
 * DriverCFGConfig.Update sends that param to DriverReptile.GetComponents, so sgConfig.Load has to
 * succeed first. DriverCFGConfig loads Components.xml into gComponents, refreshes the driverCFG
 * folder from a downloaded update.zip, and reads the current type's hardware ID file once
 * gCurTypeDirName is set. TempConfig only derives paths under the Temp folder, and the path
 * getters recompute on every read.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;
using DriverDownloader.Config;
using DriverDownloader.Resources;

namespace DriverDownloader
{
    //class attribute
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class DriverReptileAttribute : Attribute
    {
        public string gConfigName { get; private set; } = "";
        public int gReptileIdx { get; private set; } = 0;
        /// <summary>
        /// AllowMultiple = false allows at most one such attribute per class; both values are fixed
        /// by this constructor and can only be read afterwards.
        /// </summary>
        public DriverReptileAttribute(string configName, int reptileIdx)
        {
            gConfigName = configName;
            gReptileIdx = reptileIdx;
        }
    }

    //class DriverDownloader Config
    public static class AppConfig
    {
        /***   common  ***/
        public static string sgExeName { get; private set; } = Assembly.GetExecutingAssembly().GetName().Name;
        /// <summary>
        /// Every path in AppConfig and its nested classes starts from this value, followed by a
        /// backslash and a name.
        /// </summary>
        public static string sgBaseDirPath { get; private set; } = System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase.FormatPathEx();
        public static string sgInstallerFileName { get; private set; } = "DriverInstaller.exe";
        public static string sgUpdateFileName { get; private set; } = "update.zip";
        /// <summary>
        /// The instruction and agreement file names come from CountryCodeUtil once, when AppConfig
        /// is first used, and this class never reassigns them.
        /// </summary>
        public static string sgInstructionsFileName { get; private set; } = CountryCodeUtil.GetInstruction();
        public static string sgAgreementFileName { get; private set; } = CountryCodeUtil.GetUserAgreement();
        /// <summary>
        /// Computed once during type initialization; static initializers run in textual order, so
        /// this runs after sgBaseDirPath and the file names above.
        /// </summary>
        public static string sgDeviceId { get; private set; } = GetDeviceId();

        /// <summary>
        /// Evaluated on each read, e.g. a base of C:\App gives C:\App\Install\DriverInstaller.exe.
        /// </summary>
        public static string sgInstallerFilePath { get => sgBaseDirPath + "\\Install\\" + sgInstallerFileName; }
        /// <summary>
        /// DriverCFGConfig.Update downloads the driverCFG package to this path and deletes it after
        /// a successful unzip.
        /// </summary>
        public static string sgUpdateFilePath { get => sgBaseDirPath + "\\" + sgUpdateFileName; }
        public static string sgInstructionsFilePath { get => sgBaseDirPath + "\\" + sgInstructionsFileName; }
        public static string sgAgreementFilePath { get => sgBaseDirPath + "\\" + sgAgreementFileName; }


        //for extraction device Id
        private static string GetDeviceId()
        {
            // The serial number and MAC address are joined with no separator before hashing, so
            // the same pair always gives the same ID.
            string sn = BiosUtil.GetSN();
            string mac = BiosUtil.GetMacAddress();
            byte[] bytes = (sn + mac).BytesFromUTF8Ex();
            // The 32-byte SHA-256 hash prints as dash-separated byte pairs; with the dashes
            // removed that is 64 hex digits, and SubstringEx(0, 16) keeps 16 of them, which is 8
            // bytes of the hash.
            return BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToUpper().SubstringEx(0, 16);
        }
        

        //for hotaURL.json
        public static readonly HotaURLConfig sgConfig = new HotaURLConfig();
        /// <summary>
        /// Its properties stay empty strings until Load succeeds; a failed Load assigns nothing, so
        /// earlier values stay.
        /// </summary>
        public class HotaURLConfig
        {
            //file path for config
            private readonly string gHotaUrlFileName = "hotaURL.json";
            private string gHotaUrlFilePath { get => AppConfig.sgBaseDirPath + "\\" + gHotaUrlFileName; }
            private readonly string gMachineListFileName = "MachineList.json";
            /// <summary>
            /// Same folder as DriverCFGConfig.gConfigDirPath.
            /// </summary>
            private string gMachineListFilePath { get => AppConfig.sgBaseDirPath + "\\driverCFG\\config\\" + gMachineListFileName; }


            //all property member
            public string gUrl { get; private set; } = "";
            public string gParam { get; private set; } = "";
            public string gZipPath { get; private set; } = "";
            public string gRootDir { get; private set; } = "";
            public string gAgreeVersion { get; private set; } = "";

            //read config
            private JsonObject ReadConfig()
            {
                // Every failure returns null and the error texts are dropped, so callers only see
                // the null result.
                if (!IOUtil.ReadContent(gHotaUrlFilePath, out string content, out string readError))
                {
                    return null;
                }

                if (!JsonObject.TryParseJson(content, out JsonObject jsonRoot))
                {
                    return null;
                }

                // url is the only field that must be non-empty; zipPath, rootDir and agreeVersion
                // below only need to exist as strings.
                if (!JsonObject.TryGetString(jsonRoot, "url", out string url) || url.IsNullOrEmptyEx())
                {
                    return null;
                }

                // param.rules.deviceId must exist as a string, but its value is never used because
                // Load replaces it with the computed device ID.
                if (!jsonRoot.ContainsKey("param") || !jsonRoot["param"].ContainsKey("rules") || !JsonObject.TryGetString(jsonRoot["param"]["rules"], "deviceId", out _))
                {
                    return null;
                }

                if (!JsonObject.TryGetString(jsonRoot, "zipPath", out string zipPath))
                {
                    return null;
                }

                if (!JsonObject.TryGetString(jsonRoot, "rootDir", out string rootDir))
                {
                    return null;
                }

                if (!JsonObject.TryGetString(jsonRoot, "agreeVersion", out string newAgreeVersion))
                {
                    return null;
                }

                //return JsonObject
                return jsonRoot;
            }

            //for loading machine list
            public JsonObject GetMachineList()
            {
                // Only reading and JSON parsing are checked, and null means either one failed; the
                // structure of the machine list is left to the caller.
                if (!IOUtil.ReadContent(gMachineListFilePath, out string content, out string readError))
                {
                    return null;
                }

                if (!JsonObject.TryParseJson(content, out JsonObject machineList))
                {
                    return null;
                }

                return machineList;
            }

            //for loading config
            public bool Load()
            {
                //read config
                JsonObject jsonRoot = ReadConfig();
                if (jsonRoot == null)
                {
                    return false;
                }

                //set deviceId
                jsonRoot["param"]["rules"]["deviceId"] = AppConfig.sgDeviceId;

                //save property member
                this.gUrl = jsonRoot["url"].ToString().Trim();
                // gParam is the serialized param object, now carrying the computed device ID;
                // DriverCFGConfig.Update sends this text to DriverReptile.GetComponents.
                this.gParam = jsonRoot["param"].ToJson().Trim();
                // zipPath is normalized with FormatPathEx; the other strings are only trimmed.
                this.gZipPath = jsonRoot["zipPath"].ToString().Trim().FormatPathEx();
                this.gRootDir = jsonRoot["rootDir"].ToString().Trim();
                this.gAgreeVersion = jsonRoot["agreeVersion"].ToString().Trim();

                return true;
            }


            //for GetCompleteHotaUrl
            public string GetCompleteHotaUrl()
            {
                // The two parts are joined directly with no separator added, so any slash between
                // them has to come from one of the two values.
                return GrsUtil.gHotaUrl + this.gUrl;
            }

            //for zipPath changed, e.g. for testcase
            public void SaveZipPath(string zipPath)
            {
                //read config
                JsonObject jsonRoot = ReadConfig();
                // The file is read and validated again; if it no longer passes, the error is
                // logged and neither gZipPath nor the file changes.
                if (jsonRoot == null)
                {
                    LogUtil.Error(gHotaUrlFileName + " has been changed");
                    return;
                }

                //save zipPath
                this.gZipPath = zipPath;
                // gZipPath is set before the write, so a failed write leaves memory with the new
                // value and the file with the old one; the value is stored as given, without the
                // FormatPathEx that Load applies.
                jsonRoot["zipPath"] = zipPath;
                // The file is rewritten from the JSON just read, not from the loaded state, so
                // param.rules.deviceId keeps whatever the file held.
                if (!IOUtil.CreatNewFile(gHotaUrlFilePath, jsonRoot.ToJson().BytesFromUTF8Ex(), out string writeError))
                {
                    LogUtil.Error("failed to write zipPath[" + zipPath + "] in " + gHotaUrlFileName + ": " + writeError);
                }
            }
        }


        //latest config: download files saved here (e.g. for update, component drver and redefind property)
        public static readonly TempConfig sgTemp = new TempConfig();
        /// <summary>
        /// Paths are derived on each read and gDirName can be set publicly, so changing it moves
        /// all of them; e.g. a base of C:\App gives C:\App\Temp\driverPKG\Drivers.
        /// </summary>
        public class TempConfig
        {
            public string gDirName { get; set; } = "Temp";
            public string gDirPath { get => AppConfig.sgBaseDirPath + "\\" + gDirName; }

            public string gRootDirName { get; private set; } = "driverPKG";
            public string gRootDirPath { get => gDirPath + "\\" + gRootDirName; }

            public string gConfigDirName { get; private set; } = "config";
            public string gConfigDirPath { get => gRootDirPath + "\\" + gConfigDirName; }

            public string gDriversDirName { get; private set; } = "Drivers";
            public string gDriversDirPath { get => gRootDirPath + "\\" + gDriversDirName; }
        }


        //driverCFG config: customHwidAndDrivername and completeHwidAndDrivername
        public static readonly DriverCFGConfig sgCFG = new DriverCFGConfig();
        /// <summary>
        /// driverCFG\config holds MachineTypeList.xml and Components.xml, and driverCFG\type
        /// followed by gCurTypeDirName holds HardwareIDAndDrivername.xml for the current type.
        /// </summary>
        public class DriverCFGConfig
        {
            public string gRootDirName { get; private set; } = "driverCFG";
            public string gRootDirPath { get => AppConfig.sgBaseDirPath + "\\" + gRootDirName; }

            public string gConfigDirName { get; private set; } = "config";
            public string gConfigDirPath { get => gRootDirPath + "\\" + gConfigDirName; }

            public string gTypeDirName { get; private set; } = "type";
            public string gTypeDirPath { get => gRootDirPath + "\\" + gTypeDirName; }

            public string gMachineTypeListFileName { get; private set; } = "MachineTypeList.xml";
            public string gMachineTypeListFilePath { get => gConfigDirPath + "\\" + gMachineTypeListFileName; }

            public string gComponentsFileName { get; private set; } = "Components.xml";
            public string gComponentsFilePath { get => gConfigDirPath + "\\" + gComponentsFileName; }

            /// <summary>
            /// Keyed by componentID and filled by LoadComponents, which clears it first.
            /// </summary>
            public Dictionary<int, ComponentInformation> gComponents { get; private set; } = new Dictionary<int, ComponentInformation>();

            /// <summary>
            /// Must name a folder under type before GetTypeFromHwid or GetDriverListFromHwid runs,
            /// since gCurHwidFilePath is rebuilt from it on each read.
            /// </summary>
            public string gCurTypeDirName = "";
            public string gCurTypeDirPath { get => gTypeDirPath + "\\" + gCurTypeDirName; }

            public string gCurHwidFileName { get; private set; } = "HardwareIDAndDrivername.xml";
            public string gCurHwidFilePath { get => gCurTypeDirPath + "\\" + gCurHwidFileName; }

            //for loading the config file
            public bool Load()
            {
                // MachineTypeList.xml is only checked to be readable and non-empty; its content is
                // not parsed here.
                if (!IOUtil.ReadContent(gMachineTypeListFilePath, out string content, out string readError))
                {
                    LogUtil.Error("failed to read " + gMachineTypeListFileName + ": " + readError);
                    return false;
                }
                if (content.IsNullOrEmptyEx())
                {
                    LogUtil.Error(gMachineTypeListFileName + " is empty");
                    return false;
                }
                // content and readError are reused for Components.xml, which, unlike the first
                // file, must also parse as XML and pass LoadComponents.
                if (!IOUtil.ReadContent(gComponentsFilePath, out content, out readError))
                {
                    LogUtil.Error("failed to read " + gComponentsFileName + ": " + readError);
                    return false;
                }
                if (!XmlUtil.TryParseXmlFromString(content, out XmlDocument xmlDoc, out string parseError))
                {
                    LogUtil.Error("failed to read " + gComponentsFileName + ": " + parseError);
                    return false;
                }
                if (!this.LoadComponents(xmlDoc))
                {
                    LogUtil.Error("failed to load " + gComponentsFileName);
                    return false;
                }
                LogUtil.Info("succeed to load " + gComponentsFileName);
                return true;
            }
            /// <summary>
            /// Replaces driverCFG with the one the service offers, through the exchange DriverReptile
            /// has with it. Status "1" means nothing is newer and keeps the current one, with tip "".
            /// False gives in tip the text of the step that failed; an update gives
            /// UpdateConfigurationSuccess.
            /// </summary>
            public bool Update(out string tip)
            {
                tip = "";
                // Sends sgConfig.gParam, so sgConfig.Load must have succeeded first for the
                // request to carry the device ID and rules.
                if (!DriverReptile.GetComponents(AppConfig.sgConfig.gParam, out JsonObject components, out string errMsg))
                {
                    LogUtil.Error("failed to query the version of " + gRootDirName + ": " + errMsg);
                    tip = Strings.QueryVersionFail;
                    return false;
                }
                // A successful query that returns no components means nothing newer exists.
                if (components == null)
                {
                    LogUtil.Info(gRootDirName + " is up to date");
                    return true;
                }

                // The first component's file list gives the hash of its update.zip.
                string url = "";
                // Fails when the list is empty, when the first entry has no url string, or when
                // that string is not a URL; later entries are not read.
                if (components.count == 0 || !JsonObject.TryGetString(components[0], "url", out url) || !url.IsUrlEx())
                {
                    LogUtil.Error("failed to read url of the component of " + gRootDirName);
                    tip = Strings.GetVerificationInfoFail;
                    return false;
                }
                // Both requests below use this https form of the URL.
                url = url.ReplaceToHttpsEx();
                DriverInformation info = new DriverInformation();
                // full/filelist.xml under the component URL is parsed, and GetDriverInfoNotForA
                // fills info, whose gSha256 is used to check the download.
                if (!XmlUtil.TryParseXmlFromUrl(url.CombineEx("full/filelist.xml"), out XmlDocument doc, out errMsg)
                    || !DriverReptile.GetDriverInfoNotForA(doc, info, out errMsg))
                {
                    LogUtil.Error("failed to read the file list of " + gRootDirName + ": " + errMsg);
                    tip = Strings.GetVerificationInfoFail;
                    return false;
                }

                HttpResult hr = HttpUtil.Download(url.CombineEx("full/update.zip"), AppConfig.sgUpdateFilePath, null, null);
                // A failed download and a SHA-256 mismatch give the same tip; only the log tells
                // them apart.
                if (!hr.isSuccess || !ValidateUtil.VerifyFileSha256(AppConfig.sgUpdateFilePath, info.gSha256))
                {
                    LogUtil.Error("failed to download " + AppConfig.sgUpdateFileName + ": " + (hr.isSuccess ? "sha256 differs" : hr.errMsg));
                    tip = Strings.GetLatestConfigurationFail;
                    return false;
                }

                // Extraction into the driverCFG root happens only after the hash has matched.
                if (!IOUtil.Uncompress(AppConfig.sgUpdateFilePath, gRootDirPath, out errMsg, true))
                {
                    LogUtil.Error("failed to unzip " + AppConfig.sgUpdateFileName + ": " + errMsg);
                    tip = Strings.UnzipConfigurationFail;
                    return false;
                }
                // A failed delete of update.zip is not reported; the update still counts as done.
                IOUtil.DeleteFile(AppConfig.sgUpdateFilePath, out errMsg);
                LogUtil.Info("succeed to update " + gRootDirName);
                tip = Strings.UpdateConfigurationSuccess;
                return true;
            }

            /// <summary>
            /// Returns false at the first bad entry; gComponents is cleared beforehand, so after a
            /// failure it holds only the entries read up to that point.
            /// </summary>
            private bool LoadComponents(XmlDocument doc)
            {
                //get group
                XmlNodeList groups = doc.GetElementsByTagName("group");
                if (groups.Count == 0)
                {
                    return false;
                }
                //get component
                this.gComponents.Clear();
                foreach (XmlNode xmlNode in groups)
                {
                    if (!xmlNode.HasChildNodes)
                    {
                        return false;
                    }
                    // Every group element anywhere in the document is read, and each child must be
                    // named component, so any other child, even an XML comment whose Name is
                    // #comment, fails the whole load.
                    foreach (XmlNode n in xmlNode.ChildNodes)
                    {
                        //the child is not component
                        if (n.Name != "component")
                        {
                            return false;
                        }
                        try
                        {
                            // A missing groupID, componentID or packageName attribute throws
                            // NullReferenceException, and a non-numeric or too large ID throws
                            // FormatException or OverflowException; the catch turns each of these
                            // into false.
                            int groupID = Convert.ToInt32(xmlNode.Attributes["groupID"].Value);
                            int cmpid = Convert.ToInt32(n.Attributes["componentID"].Value);
                            string pkgname = n.Attributes["packageName"].Value;
                            // groupID must be positive and packageName non-empty; componentID has
                            // no range check.
                            if (groupID <= 0 || pkgname.IsNullOrEmptyEx())
                            {
                                return false;
                            }
                            // A componentID already seen in any group fails the load; e.g. group 1
                            // with components 10 and 11 and group 2 with 10 stops at the second
                            // 10, leaving 10 and 11 loaded.
                            if (this.gComponents.ContainsKey(cmpid))
                            {
                                return false;
                            }
                            this.gComponents[cmpid] = new ComponentInformation(groupID, cmpid, pkgname);
                        }
                        catch (Exception e)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            /// <summary>
            /// The type is the name of the root element of the current hardware ID file; an empty
            /// string means reading, parsing or finding that element failed.
            /// </summary>
            public string GetTypeFromHwid()
            {
                //read current config file
                if (!IOUtil.ReadContent(this.gCurHwidFilePath, out string content, out string readError))
                {
                    LogUtil.Error("failed to read " + gCurHwidFileName + ": " + readError);
                    return "";
                }
                if (!XmlUtil.TryParseXmlFromString(content, out XmlDocument xmlDoc, out string parseError))
                {
                    LogUtil.Error("failed to read " + gCurHwidFileName + ": " + parseError);
                    return "";
                }
                if (xmlDoc.DocumentElement == null || xmlDoc.DocumentElement.Name.IsNullOrEmptyEx())
                {
                    LogUtil.Error("failed to find the node of type in " + gCurHwidFileName);
                    return "";
                }
                return xmlDoc.DocumentElement.Name;
            }

            //for GetDriverList
            public List<DriverInformation> GetDriverListFromHwid()
            {
                //read current config file
                if (!IOUtil.ReadContent(this.gCurHwidFilePath, out string content, out string readError))
                {
                    LogUtil.Error("failed to read " + gCurHwidFileName + ": " + readError);
                    return null;
                }
                if (!XmlUtil.TryParseXmlFromString(content, out XmlDocument xmlDoc, out string parseError))
                {
                    LogUtil.Error("failed to read " + gCurHwidFileName + ": " + parseError);
                    return null;
                }

                //get driver
                XmlNodeList driverList = xmlDoc.GetElementsByTagName("driver");
                // No driver elements gives an empty list, which callers can tell apart from the
                // null returned on failure.
                if (driverList == null || driverList.Count == 0)
                {
                    return new List<DriverInformation>();
                }
                List<DriverInformation> downloadList = new List<DriverInformation>();
                foreach (XmlNode driver in driverList)
                {
                    try
                    {
                        // id, appname, hwid and packagetype must be child elements of each driver;
                        // a missing one or a non-integer id throws, and the catch then returns
                        // null for the whole list instead of skipping the entry.
                        DriverInformation driverInfo = new DriverInformation
                        {
                            gComponentID = int.Parse(driver["id"].InnerText),
                            gAppName = driver["appname"].InnerText,
                            gHwid = driver["hwid"].InnerText,
                            gPackageType = driver["packagetype"].InnerText
                        };
                        downloadList.Add(driverInfo);
                    }
                    catch (Exception e)
                    {
                        LogUtil.Error("failed to load " + gCurHwidFileName);
                        return null;
                    }
                }
                return downloadList;
            }
        }
    }
}
