// Stand-in for the vendor's driver service (the server behind AppConfig.sgConfig.GetCompleteHotaUrl()):
// a Kestrel HTTPS service on 127.0.0.1, addressed as https://localhost:<port>, that serves a folder.
//  - POST on the service path: the rules JSON in; {"status":"0","components":[...]} out, one entry
//    for each folder named by a number (its componentID, its address as url, and the folder
//    "reserve" as reserveUrl), or {"status":"1"} when there is none.
//  - GET: the folder's files as they are (file lists, Version.xml, packages).
// At start it makes a CA, trusted through the current user's Root store until Dispose, and a
// certificate for localhost and 127.0.0.1 whose subject carries the given organisation (O).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Stubs
{
    public sealed class HotaServer : IDisposable
    {
        public const string ServiceOrganization = "Galvorio Software Technologies Co., Ltd.";

        private readonly string rootDir;
        private readonly X509Certificate2 ca;
        private readonly WebApplication app;

        /// <summary>
        /// https://localhost:port, with no trailing slash.
        /// </summary>
        public string Address { get; }

        /// <summary>
        /// The body of the last POST on the service path.
        /// </summary>
        public string LastRequest { get; private set; }

        public HotaServer(string rootDir, string servicePath, string organization = ServiceOrganization)
        {
            this.rootDir = rootDir;
            // A name of its own, so that a chain never meets a CA that an earlier run left in the store.
            ca = CreateCertificate("HotaServer Test CA " + Guid.NewGuid().ToString("N"), null, organization);
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(X509CertificateLoader.LoadCertificate(ca.Export(X509ContentType.Cert)));
            }
            X509Certificate2 serverCertificate = CreateCertificate("localhost", ca, organization);

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel =>
                kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(serverCertificate)));
            app = builder.Build();
            app.MapPost(servicePath, Query);
            app.MapGet("/{**path}", (string path) =>
            {
                string file = Path.Combine(rootDir, path ?? "");
                return File.Exists(file) ? Results.File(File.ReadAllBytes(file), "application/octet-stream") : Results.NotFound();
            });
            app.StartAsync().GetAwaiter().GetResult();
            Address = "https://localhost:" + new Uri(app.Urls.First()).Port;
        }

        private IResult Query(JsonObject request)
        {
            LastRequest = request.ToJsonString();
            if (request["rules"] is not JsonObject)
            {
                return Results.BadRequest();
            }

            var components = new JsonArray();
            foreach (int id in Directory.GetDirectories(rootDir).Select(Path.GetFileName)
                .Where(name => name.All(char.IsDigit)).Select(int.Parse).OrderBy(id => id))
            {
                components.Add(new JsonObject
                {
                    ["componentID"] = id,
                    ["url"] = $"{Address}/{id}/",
                    ["reserveUrl"] = $"{Address}/reserve/",
                });
            }
            if (components.Count == 0)
            {
                return Results.Text("{\"status\":\"1\"}", "application/json");
            }
            return Results.Text(new JsonObject { ["status"] = "0", ["components"] = components }.ToJsonString(), "application/json");
        }

        /// <summary>
        /// A self-signed CA when issuer is null, otherwise a server certificate that it signs.
        /// </summary>
        private static X509Certificate2 CreateCertificate(string commonName, X509Certificate2 issuer, string organization)
        {
            using RSA key = RSA.Create(2048);
            var subject = new X500DistinguishedNameBuilder();
            subject.AddOrganizationName(organization);
            subject.AddCommonName(commonName);
            var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            DateTimeOffset from = DateTimeOffset.UtcNow.AddDays(-1);
            if (issuer == null)
            {
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                return request.CreateSelfSigned(from, from.AddDays(30));
            }

            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            byte[] serial = RandomNumberGenerator.GetBytes(8);
            using X509Certificate2 signed = request.Create(issuer, from, from.AddDays(29), serial);
            // Exported and loaded again, as Kestrel on Linux needs a certificate whose key it can use.
            return X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(ca);
            }
            ca.Dispose();
        }
    }
}
