/*
 * Tests the utility layer directly, with no UI involved. Settings are saved to appsettings.json
 * beside the test binaries and read back. WCF clients get a security mode chosen from the URL
 * scheme. Certificates are checked for private-key access and revocation. Files and bytes are
 * gzipped, and XML is serialized. Tests that touch shared state, namely the settings file and the
 * current user's certificate stores, restore it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using sollaVel.Utils;
using sollaVel.ZALDEZO;
using Xunit;

namespace sollaVel.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// Resolves a file name against the test app domain's base directory, where the settings
        /// file and logs live.
        /// </summary>
        private static string Beside(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

        [Fact]
        public void Settings_AreReadSavedBesideTheExeAndReloaded()
        {
            // The file text is kept so that the finally block can put it back; otherwise the saved
            // urlCloudCa and clusters would leak into other tests.
            string original = File.ReadAllText(Beside("appsettings.json"));
            try
            {
                // A key that is absent returns the supplied default.
                Assert.Equal("NOT_FOUND", ConfigurationHelper.GetAppSetting("urlCloudCa", "NOT_FOUND"));
                Assert.Equal("2.6.0.0", ConfigurationHelper.GetVersion());
                Assert.Equal("velraRiaSignToolSocket", ConfigurationHelper.GetVersionName());

                ConfigurationHelper.SetAppSetting("urlCloudCa", "http://127.0.0.1:9000/");
                ConfigurationHelper.SetClusters(new List<ClusterConfig> { new ClusterConfig { name = "c3", url = "http://127.0.0.1:8083/Services.svc" } });
                ConfigurationHelper.ReloadConfiguration();

                Assert.True(ConfigurationHelper.IsConfigurationLoaded());
                Assert.Equal("http://127.0.0.1:9000/", ConfigurationHelper.GetAppSetting("urlCloudCa"));
                // Endpoint 3 comes from the cluster saved as c3, and 4 has neither a saved cluster
                // nor a fallback, so it is empty. Endpoint 2 still resolves to a fixed address
                // even though only c3 is saved.
                Assert.Equal("http://127.0.0.1:8083/Services.svc", ConfigurationHelper.GetServiceEndpoint(3));
                Assert.Equal("", ConfigurationHelper.GetServiceEndpoint(4));
                Assert.Equal("https://signing-cluster-2.example:8902/Services.svc", ConfigurationHelper.GetServiceEndpoint(2));
            }
            finally
            {
                File.WriteAllText(Beside("appsettings.json"), original);
                // Reloading after the restore brings the in-memory configuration back in line with
                // the file.
                ConfigurationHelper.ReloadConfiguration();
            }
        }

        [Fact]
        public void CreateService_PicksTheSecurityModeByScheme_AndLogsABadAddress()
        {
            var client = HostService.CreateService("http://127.0.0.1:8080/Services.svc");
            Assert.Equal(new Uri("http://127.0.0.1:8080/Services.svc"), client.Endpoint.Address.Uri);
            // A plain http URL gets TransportCredentialOnly, which sends credentials without TLS;
            // an https URL gets Transport.
            Assert.Equal(BasicHttpSecurityMode.TransportCredentialOnly, ((BasicHttpBinding)client.Endpoint.Binding).Security.Mode);

            Assert.Equal(BasicHttpSecurityMode.Transport, ((BasicHttpBinding)HostService.CreateService("https://127.0.0.1:8443/Services.svc").Endpoint.Binding).Security.Mode);

            // Deleting the log first means that the Contains check sees only this call's output. A
            // malformed address yields null rather than an exception.
            File.Delete(Beside("wcf.log"));
            Assert.Null(HostService.CreateService("not an address"));
            Assert.Contains("Error creating WCF service", File.ReadAllText(Beside("wcf.log")));
        }

        [Fact]
        public void CertificateChecks_KeyAccessStatusAndReport()
        {
            var withKey = Signer.Cert;
            // Rebuilding from RawData carries only the public certificate, with no private key.
            var publicOnly = new X509Certificate2(withKey.RawData);

            Assert.True(CertificateValidator.TestPrivateKeyAccess(withKey).Success);
            Assert.Equal("Certificate does not have private key.", CertificateValidator.TestPrivateKeyAccess(publicOnly).Message);
            Assert.Equal("Certificate is null.", CertificateValidator.TestPrivateKeyAccess(null).Message);

            // The certificate built from the base64 text has no private key, so that is its only
            // issue and the status is invalid.
            var status = CertificateValidator.CheckCertificateByBase64(Signer.Base64);
            Assert.False(status.IsValid);
            Assert.Equal(new[] { "Certificate does not have private key" }, status.Issues);
            Assert.Equal("No private key - Only certificates with private key can be used for signing", status.Suggestion);
            Assert.StartsWith("Invalid certificate format: ", CertificateValidator.CheckCertificateByBase64("not base64").Issues.Single());

            string report = CertificateValidator.GetDetailedReport();
            Assert.StartsWith("=== CERTIFICATE DIAGNOSTIC REPORT ===", report);
            Assert.Contains("Thumbprint: " + withKey.Thumbprint, report);
        }

        [Fact]
        public void VerifyCRL_AnUntrustedCertificateIsNotGood_ADisallowedOneIsRevoked()
        {
            // A public-only copy that chains to no trusted root is not reported Good.
            var cert = new X509Certificate2(Signer.Cert.RawData);
            Assert.NotEqual(VerifyCert.CertificateStatus.Good, VerifyCert.VerifyCRL(cert));

            // Putting the certificate in the current user's Disallowed store makes it Revoked.
            // Adding it to Root as well still leaves it Revoked, so Disallowed takes precedence
            // over trust.
            var disallowed = new X509Store(StoreName.Disallowed, StoreLocation.CurrentUser);
            disallowed.Open(OpenFlags.ReadWrite);
            disallowed.Add(cert);
            var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            roots.Open(OpenFlags.ReadWrite);
            try
            {
                Assert.Equal(VerifyCert.CertificateStatus.Revoked, VerifyCert.VerifyCRL(cert));
                // Trusted too, so its chain builds with no status entry.
                roots.Add(cert);
                Assert.Equal(VerifyCert.CertificateStatus.Revoked, VerifyCert.VerifyCRL(cert));
            }
            finally
            {
                // Both stores are cleaned up even if an assertion fails, because they belong to
                // the user account, not to the test.
                roots.Remove(cert);
                roots.Close();
                disallowed.Remove(cert);
                disallowed.Close();
            }
        }

        [Fact]
        public void CompressFile_GzipsFilesAndBytesAndBack_AndSerializesXml()
        {
            // A GUID name keeps parallel or repeated runs from colliding in the temp folder.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(path, "<Hoso>nội dung</Hoso>");

            string gz = CompressFile.Compress(new FileInfo(path));
            // The source is deleted so that Decompress has to recreate it; it restores the path
            // without ".gz".
            File.Delete(path);
            Assert.Equal(path + ".gz", gz);
            // A file that already ends in .gz is not compressed again; null is returned instead.
            Assert.Null(CompressFile.Compress(new FileInfo(gz)));
            Assert.Equal(path, CompressFile.Decompress(new FileInfo(gz)));
            Assert.Equal("<Hoso>nội dung</Hoso>", File.ReadAllText(path));

            byte[] data = System.Text.Encoding.UTF8.GetBytes("dữ liệu");
            Assert.Equal(data, CompressFile.Decompressbyte(CompressFile.Compressbyte(data)));

            string xml = CompressFile.GenerateXML(new XmlToKhai { MaToKhai = "TK1", TenToKhai = "Tờ khai" });
            Assert.Contains("encoding=\"utf-8\"", xml);
            Assert.Equal("Tờ khai", CompressFile.Deserializer<XmlToKhai>(xml).TenToKhai);
            // Input that is not XML gives null rather than an exception.
            Assert.Null(CompressFile.Deserializer<XmlToKhai>("not xml"));
        }
    }
}
