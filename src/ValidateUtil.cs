/*
 * Checks that a server certificate or a signed driver file comes from an expected publisher, and
 * that a file matches an expected SHA-256 hash. Both certificate paths parse the certificate
 * subject into name fields through X509CertificateSubstring and compare the organisation, and for
 * files also the common name, against fixed strings in static fields. The server path first
 * requires the chain to build to a system-trusted root. The file path, once its name checks pass,
 * hands the file to the Windows WinVerifyTrust API so that the signature itself is checked.
 * Neither path checks revocation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace DriverDownloader
{
    /// <summary>
    /// This class validate cert, ssl and sha256.
    /// </summary>
    public static class ValidateUtil
    {
        /// <summary>
        /// Expected organisation for URLs containing the lowercase marker tested in
        /// VerifyHttpsCert; the next field is expected for every other URL.
        /// </summary>
        static string aliyunXcsO = "Alibaba (China) Technology Co., Ltd.";
        static string hotaXcsO = "Galvorio Software Technologies Co., Ltd.";

        /// <summary>
        /// For a driver file, the common name and the organisation must each be one of these
        /// entries, though not necessarily the same one.
        /// </summary>
        static List<String> galvorioXcsList = new List<string>() { "Galvorio Technologies Co., Ltd.", "Galvorio Device Co., Ltd." };

        /// <summary>
        /// Holds the subject fields cn, o, ou, l, s and c. TryParse fills them by matching the
        /// lowercase property names to lowercased subject keys, so the names must stay lowercase.
        /// Any field absent from the subject keeps its empty default.
        /// </summary>
        class X509CertificateSubstring
        {
            public string cn { get; private set; } = "";

            public string o { get; private set; } = "";

            public string ou { get; private set; } = "";

            public string l { get; private set; } = "";

            public string s { get; private set; } = "";

            public string c { get; private set; } = "";

            /// <summary>
            /// Conver X509Certificate to X509CertificateSubstring.
            /// </summary>
            public static bool TryParse(X509Certificate cert, out X509CertificateSubstring xcs, out String errMsg)
            {
                xcs = null;
                errMsg = "";

                if (cert == null)
                {
                    errMsg = "invalid certificate";
                    return false;
                }

                if (cert.Subject.IsNullOrEmptyEx())
                {
                    errMsg = "certificate signature information is empty";
                    return false;
                }

                // construct a dict to save k/v of x509 cert.
                Dictionary<string, string> certInfo = new Dictionary<string, string>();

                // The regex puts each key on its own line, with a tab between key and value:
                // CN=Foo, O=Bar, C=XX becomes the lines CN\tFoo, O\tBar and C\tXX.
                foreach (String kv_str in Regex.Replace(cert.Subject, @"(,\s+)?(\S+)=", "\n$2\t").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    String[] kv = kv_str.Split('\t');

                    // Pieces without exactly one tab are dropped.
                    if (kv.Length == 2)
                    {
                        String k = kv[0].Trim().ToLower();
                        // Surrounding quotes are stripped from each value, and a repeated key
                        // keeps its last value.
                        String v = kv[1].Trim().Trim('"');
                        certInfo[k] = v;
                    }
                }

                xcs = new X509CertificateSubstring();

                foreach (PropertyInfo pi in xcs.GetType().GetProperties())
                {
                    // Only properties whose names appear as keys are set; other subject keys are
                    // ignored.
                    if (!pi.IsSpecialName && certInfo.ContainsKey(pi.Name))
                    {
                        pi.SetValue(xcs, certInfo[pi.Name]);
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Verify server cert by urlcheck its signatures information.
        /// </summary>
        public static bool VerifyHttpsCert(string url, X509Certificate cert)
        {
            // Each check below fails with a plain false and gives no reason.
            if (!url.IsUrlEx())
            {
                return false;
            }

            if (cert == null)
            {
                return false;
            }

            if (!IsChainTrusted(cert))
            {
                return false;
            }

            if (!X509CertificateSubstring.TryParse(cert, out X509CertificateSubstring xcs, out _))
            {
                return false;
            }

            if (xcs.o.IsNullOrEmptyEx())
            {
                return false;
            }

            // The expected organisation depends only on whether the lowercased URL contains the
            // marker anywhere, including in its path or query.
            if (url.ToLower().Contains("aliyun"))
            {
                return xcs.o == aliyunXcsO;
            }

            return xcs.o == hotaXcsO;
        }

        /// <summary>
        /// Build the certificate chain up to a root trusted by the system.
        /// </summary>
        private static bool IsChainTrusted(X509Certificate cert)
        {
            try
            {
                using (X509Certificate2 cert2 = new X509Certificate2(cert))
                using (X509Chain chain = new X509Chain())
                {
                    // Revocation lists are not consulted, so revocation status cannot make Build
                    // fail; any exception during conversion or building counts as untrusted.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    return chain.Build(cert2);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check the signature of driver file.
        /// </summary>
        /// <param name="filePath">File path of file to be verified.</param>
        public static bool VerifyDriverCert(string filePath, out string errMsg)
        {
            if (!IOUtil.GetFileInfo(filePath, out FileInfo fileInfo, out errMsg))
            {
                return false;
            }

            if (!fileInfo.Exists)
            {
                errMsg = "file does not exist";

                return false;
            }

            X509Certificate cert;
            try
            {
                // This only extracts the signer's certificate and throws CryptographicException
                // for an unsigned file; it does not check that the signature matches the file's
                // contents, which IsFileSignatureTrusted does later.
                cert = X509Certificate.CreateFromSignedFile(fileInfo.FullName);
            }
            catch (CryptographicException)
            {
                errMsg = "the file is not signed";

                return false;
            }

            if (!X509CertificateSubstring.TryParse(cert, out X509CertificateSubstring xcs, out errMsg))
            {
                return false;
            }

            if (xcs.cn.IsNullOrEmptyEx() || xcs.o.IsNullOrEmptyEx())
            {
                errMsg = "certificate information is empty";

                return false;
            }

            // The && chain short-circuits, so WinVerifyTrust runs only after both names match; a
            // name mismatch returns false with errMsg still empty from TryParse.
            return galvorioXcsList.Contains(xcs.cn) && galvorioXcsList.Contains(xcs.o) && IsFileSignatureTrusted(fileInfo.FullName, out errMsg);
        }

        /// <summary>
        /// Verify the file's Authenticode signature (its body and its chain) through WinVerifyTrust.
        /// </summary>
        private static bool IsFileSignatureTrusted(string filePath, out string errMsg)
        {
            errMsg = "";
            WinTrustFileInfo fileInfo = new WinTrustFileInfo() { pcwszFilePath = filePath };
            // The file info is copied into unmanaged memory because WinTrustData refers to it by
            // address.
            WinTrustData trustData = new WinTrustData() { pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo))) };
            try
            {
                // StructureToPtr also allocates a native copy of the path string. DestroyStructure
                // in finally frees that copy before FreeHGlobal releases the block that points to
                // it; freeing the block first would leave the string unreachable.
                Marshal.StructureToPtr(fileInfo, trustData.pFile, false);
                // WinVerifyTrust returns zero only when the signature and its chain are trusted
                // under the generic verify action; any other code is reported as untrusted.
                if (WinVerifyTrust(IntPtr.Zero, sgActionGenericVerifyV2, trustData) == 0)
                {
                    return true;
                }

                errMsg = "the signature of the file is not trusted";
            }
            catch
            {
                errMsg = "failed to verify the signature of the file";
            }
            finally
            {
                Marshal.DestroyStructure(trustData.pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(trustData.pFile);
            }

            return false;
        }

        // WINTRUST_ACTION_GENERIC_VERIFY_V2
        static Guid sgActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WinTrustData pWVTData);

        // WINTRUST_FILE_INFO
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustFileInfo
        {
            /// <summary>
            /// The native API reads cbStruct as the structure size, and reads the fields by
            /// position, so their order and types must stay as they are.
            /// </summary>
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        // WINTRUST_DATA: no UI, no revocation check (as IsChainTrusted), one file, no state kept.
        [StructLayout(LayoutKind.Sequential)]
        class WinTrustData
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr pPolicyCallbackData = IntPtr.Zero;
            public IntPtr pSIPClientData = IntPtr.Zero;
            public uint dwUIChoice = 2;
            public uint fdwRevocationChecks = 0;
            public uint dwUnionChoice = 1;
            public IntPtr pFile;
            public uint dwStateAction = 0;
            public IntPtr hWVTStateData = IntPtr.Zero;
            public IntPtr pwszURLReference = IntPtr.Zero;
            public uint dwProvFlags = 0;
            public uint dwUIContext = 0;
            public IntPtr pSignatureSettings = IntPtr.Zero;
        }

        /// <summary>
        /// Calculate and compare sha256 of file and sha256.
        /// </summary>
        public static bool VerifyFileSha256(string filePath, string sha256)
        {
            // An empty expected hash fails before any file access.
            if (sha256.IsNullOrEmptyEx())
            {
                return false;
            }

            if (!IOUtil.GetFileInfo(filePath, out FileInfo fileInfo, out _) || !fileInfo.Exists)
            {
                return false;
            }

            FileStream fs = null;

            try
            {
                fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read);
                fs.Position = 0;

                // The whole stream is hashed and formatted as uppercase hex without dashes, so
                // sha256 must be 64 uppercase hex characters; an expected value in lowercase never
                // matches.
                string hashStr = BitConverter.ToString(SHA256.Create().ComputeHash(fs)).Replace("-", "").ToUpper();

                return sha256 == hashStr;
            }
            catch
            {
                // Any error while opening or reading the file returns false, the same result as a
                // mismatch.
                return false;
            }
            finally
            {
                fs?.Dispose();
            }
        }
    }
}
