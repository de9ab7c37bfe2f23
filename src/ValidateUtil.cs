using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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
        static string aliyunXcsO = "Alibaba (China) Technology Co., Ltd.";
        static string hotaXcsO = "Galvorio Software Technologies Co., Ltd.";

        static List<String> galvorioXcsList = new List<string>() { "Galvorio Technologies Co., Ltd.", "Galvorio Device Co., Ltd." };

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

                foreach (String kv_str in Regex.Replace(cert.Subject, @"(,\s+)?(\S+)=", "\n$2\t").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    String[] kv = kv_str.Split('\t');

                    if (kv.Length == 2)
                    {
                        String k = kv[0].Trim().ToLower();
                        String v = kv[1].Trim().Trim('"');
                        certInfo[k] = v;
                    }
                }

                xcs = new X509CertificateSubstring();

                foreach (PropertyInfo pi in xcs.GetType().GetProperties())
                {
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

            if (!X509CertificateSubstring.TryParse(X509Certificate.CreateFromSignedFile(fileInfo.FullName), out X509CertificateSubstring xcs, out errMsg))
            {
                return false;
            }

            if (xcs.cn.IsNullOrEmptyEx() || xcs.o.IsNullOrEmptyEx())
            {
                errMsg = "certificate information is empty";

                return false;
            }

            return galvorioXcsList.Contains(xcs.cn) && galvorioXcsList.Contains(xcs.o);
        }

        /// <summary>
        /// Calculate and compare sha256 of file and sha256.
        /// </summary>
        public static bool VerifyFileSha256(string filePath, string sha256)
        {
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
                fs = new FileStream(fileInfo.FullName, FileMode.Open);
                fs.Position = 0;

                string hashStr = BitConverter.ToString(SHA256.Create().ComputeHash(fs)).Replace("-", "").ToUpper();

                return sha256 == hashStr;
            }
            catch
            {
                return false;
            }
            finally
            {
                fs?.Dispose();
            }
        }
    }
}
