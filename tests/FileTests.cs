using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DriverDownloader;
using Xunit;

namespace DriverDownloader.Tests
{
    /// <summary>
    /// The file work under the jobs: reading and writing files, and the driver signature check.
    /// </summary>
    public class FileTests
    {
        [Fact]
        public void ReadAndWriteContentFailOnALockedFile()
        {
            string filePath = AppConfig.sgTemp.gDirPath + "\\locked.txt";
            File.WriteAllText(filePath, "content");
            using (new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.False(IOUtil.ReadContent(filePath, out _, out string errMsg));
                Assert.NotEqual("", errMsg);
                Assert.False(IOUtil.WriteContent(filePath, "more", out errMsg, true));
                Assert.NotEqual("", errMsg);
            }
        }

        [Fact]
        public void VerifyDriverCertRefusesUnsignedAndSelfSignedFiles()
        {
            string filePath = AppConfig.sgTemp.gDriversDirPath + "\\audio.exe";
            File.WriteAllText(filePath, "MZ unsigned");
            Assert.False(ValidateUtil.VerifyDriverCert(filePath, out string errMsg));
            Assert.NotEqual("", errMsg);

            // A self-made certificate with the expected names: only the file's signature check
            // (WinVerifyTrust, absent here, so it refuses) can turn it away.
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=\"Galvorio Technologies Co., Ltd.\", O=\"Galvorio Device Co., Ltd.\"",
                    key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                {
                    File.WriteAllBytes(filePath, cert.Export(X509ContentType.Cert));
                }
            }
            Assert.False(ValidateUtil.VerifyDriverCert(filePath, out _));
        }
    }
}
