/*
 * Looks up a service root URL through the native network-grs.dll via P/Invoke and keeps it in
 * gHotaUrl. GetGrsConfig creates a base-info handle and sets package, product, app and
 * configuration-file values, plus the region from CountryCodeUtil.gCountryCode. It then creates a
 * module context and a client from both, initializes the client and asks it for the "ROOT" key.
 * IsGrsDllComplete checks that this library and its five companion DLLs exist in the working
 * directory. It can be run before GetGrsConfig, because a missing DLL only surfaces when the first
 * import is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace DriverDownloader
{
    public static class GrsUtil
    {
        /// <summary>
        /// Stays "" until GetGrsConfig gets past initialization; a failed attempt leaves the
        /// previous value in place.
        /// </summary>
        public static string gHotaUrl { get; private set; } = "";

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GrsBaseInfoCreate();

        /// <summary>
        /// Each setter below takes the handle from GrsBaseInfoCreate as its first argument and uses
        /// the Cdecl convention like the other imports.
        /// </summary>
        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GrsBaseInfoSetPackageName(IntPtr self, string packageName);

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GrsBaseInfoSetPackageVersion(IntPtr self, string packageVersion);

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GrsBaseInfoSetProductName(IntPtr self, string productName);

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GrsBaseInfoSetProductLine(IntPtr self, string productLine);

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GrsBaseInfoSetConfigureFilePath(IntPtr self, string configureFilePath);

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GrsBaseInfoSetAppName(IntPtr self, string appName);

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GrsBaseInfoSetSerCountry(IntPtr self, string serCountry);

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GrsBaseInfoSetRegCountry(IntPtr self, string regCountry);

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GrsBaseInfoSetIssueCountry(IntPtr self, string issueCountry);

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GrsModuleContextCreate();

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GrsInit(IntPtr self);

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GrsClientCreateByContext(IntPtr self, IntPtr moduleContextPtr);

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SyncGetGrsUrl(IntPtr self, string serviceName, string key);

        [DllImport("network-grs.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern string GrsGetUrl(IntPtr self);

        public static bool GetGrsConfig()
        {
            IntPtr grsBaseInfo = GrsBaseInfoCreate();

            GrsBaseInfoSetPackageName(grsBaseInfo, "com.galvorio.drivertools");

            GrsBaseInfoSetPackageVersion(grsBaseInfo, "1.0.0.0");

            GrsBaseInfoSetProductName(grsBaseInfo, "DriverTools");

            GrsBaseInfoSetProductLine(grsBaseInfo, "DriverTools");

            // Built from the process working directory, not the executable's folder, so starting
            // the program from another directory changes the configuration path.
            string configureFilePath = System.IO.Directory.GetCurrentDirectory() + "/nk-grs/grs-user";

            GrsBaseInfoSetConfigureFilePath(grsBaseInfo, configureFilePath);

            GrsBaseInfoSetAppName(grsBaseInfo, "DriverTools");

            // Reading gCountryCode may trigger CountryCodeUtil's static setup, with its WMI and
            // registry queries. The same region, possibly null, is given as service, registration
            // and issue country.
            string regionCode = CountryCodeUtil.gCountryCode;

            GrsBaseInfoSetSerCountry(grsBaseInfo, regionCode);
            GrsBaseInfoSetRegCountry(grsBaseInfo, regionCode);
            GrsBaseInfoSetIssueCountry(grsBaseInfo, regionCode);

            IntPtr grsModuleContext = GrsModuleContextCreate();

            IntPtr grsClient = GrsClientCreateByContext(grsBaseInfo, grsModuleContext);

            int error = GrsInit(grsClient);

            // 10109000 is the only result taken as success. Any other code is logged and false is
            // returned before the URL lookup, so gHotaUrl is left unchanged.
            if (error != 10109000)
            {
                LogUtil.Error(string.Format("Connect global route service failed, error is {0}", error));
                return false;
            }

            // The lookup for key ROOT is converted to text by GrsGetUrl, and true is returned
            // without checking that text.
            gHotaUrl = GrsGetUrl(SyncGetGrsUrl(grsClient, "com.galvorio.drivertools", "ROOT"));

            return true;
        }

        public static bool IsGrsDllComplete()
        {
            var currentDirectory = Directory.GetCurrentDirectory();
            var grsDllFileNameList = new List<string> { };
            grsDllFileNameList.Add("network-grs.dll");
            grsDllFileNameList.Add("zlib.dll");
            grsDllFileNameList.Add("libcrypto-3-x64.dll");
            grsDllFileNameList.Add("libcurl.dll");
            grsDllFileNameList.Add("libssl-3-x64.dll");
            grsDllFileNameList.Add("network-common.dll");
            bool result = true;

            // Every listed file is checked instead of stopping at the first gap, so each missing
            // one gets its own log line. True means all six exist in the working directory.
            foreach (string filename in grsDllFileNameList)
            {
                if (!File.Exists(Path.Combine(currentDirectory, filename)))
                {
                    LogUtil.Error(filename + " not exists, please check");
                    result = false;
                }
            }
            return result;
        }
    }
}
