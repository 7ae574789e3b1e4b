/*
 * Inspects the X.509 certificates in the personal ("My") stores of the current user and the local
 * machine, and judges whether each one can be used for signing. GetAllCertificatesStatus walks
 * both stores through AddCertificatesFromStore, which passes every certificate to
 * CheckCertificateStatus. That method records the dates and whether a private key is present, runs
 * TestPrivateKeyAccess to prove the key can actually sign, and picks a suggestion from the
 * combined flags. GetDetailedReport turns the same list into a text report split into valid and
 * problematic groups. Nothing is kept between calls: each call reopens the stores and rebuilds the
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace sollaVel.Utils
{
    /// <summary>
    /// Result for one certificate. IsValid is true only when the certificate is within its dates,
    /// has a private key and that key passed a sign-and-verify test. Issues collects readable
    /// reasons and stays empty when nothing is wrong. StoreLocation is empty for a certificate that
    /// was parsed from Base64 rather than read from a store.
    /// </summary>
    public class CertificateStatus
    {
        public bool IsValid { get; set; }
        public string StoreLocation { get; set; }
        public string Subject { get; set; }
        public string Thumbprint { get; set; }
        public bool HasPrivateKey { get; set; }
        public bool CanAccessPrivateKey { get; set; }
        public string IssuerName { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public bool IsExpired { get; set; }
        public List<string> Issues { get; set; } = new List<string>();
        public string Suggestion { get; set; } = "";
        public X509Certificate2 Certificate { get; set; }
    }

    /// <summary>
    /// Outcome of TestPrivateKeyAccess. Message is set on success as well as on failure, but
    /// CheckCertificateStatus copies it into Issues only when Success is false.
    /// </summary>
    public class KeyAccessTestResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class CertificateValidator
    {
        /// <summary>
        /// Reads the CurrentUser store first, then the LocalMachine store. A store that cannot be
        /// opened is logged and skipped, so the list may hold only one store's certificates or be
        /// empty.
        /// </summary>
        public static List<CertificateStatus> GetAllCertificatesStatus()
        {
            List<CertificateStatus> results = new List<CertificateStatus>();

            AddCertificatesFromStore(results, StoreLocation.CurrentUser);
            AddCertificatesFromStore(results, StoreLocation.LocalMachine);

            // Duplicates are removed by store plus thumbprint, keeping the first one seen. The
            // same certificate found in both stores therefore appears twice, because the store
            // label differs. Descending order on a bool puts true first, so certificates with a
            // private key come before those without, and each group is then sorted by subject.
            return results
                .GroupBy(c => c.StoreLocation + "|" + c.Thumbprint)
                .Select(g => g.First())
                .OrderByDescending(c => c.HasPrivateKey)
                .ThenBy(c => c.Subject)
                .ToList();
        }

        /// <summary>
        /// Any failure while decoding the Base64 text or parsing the bytes becomes an invalid
        /// status that carries only the exception message. In that case Subject, Thumbprint and the
        /// dates keep their defaults and Suggestion stays empty.
        /// </summary>
        public static CertificateStatus CheckCertificateByBase64(string certBase64)
        {
            try
            {
                byte[] certBytes = Convert.FromBase64String(certBase64);
                X509Certificate2 cert = new X509Certificate2(certBytes);
                // An empty store location marks a certificate that did not come from a store.
                return CheckCertificateStatus(cert, "");
            }
            catch (Exception ex)
            {
                return new CertificateStatus
                {
                    IsValid = false,
                    Issues = new List<string> { "Invalid certificate format: " + ex.Message }
                };
            }
        }

        public static CertificateStatus CheckCertificateStatus(X509Certificate2 cert, string storeLocation)
        {
            // IsExpired covers both ends of the validity window, so a certificate whose NotBefore
            // lies in the future is flagged as well as one past NotAfter. The comparison uses
            // DateTime.Now, which matches NotBefore and NotAfter because X509Certificate2 returns
            // them in local time.
            CertificateStatus status = new CertificateStatus
            {
                StoreLocation = storeLocation,
                Subject = cert.Subject,
                Thumbprint = cert.Thumbprint,
                IssuerName = cert.IssuerName.Name,
                ValidFrom = cert.NotBefore,
                ValidTo = cert.NotAfter,
                HasPrivateKey = cert.HasPrivateKey,
                IsExpired = DateTime.Now > cert.NotAfter || DateTime.Now < cert.NotBefore,
                Certificate = cert
            };

            if (status.IsExpired)
            {
                status.Issues.Add(
                    $"Certificate expired or not yet valid. Valid from {cert.NotBefore:yyyy-MM-dd} to {cert.NotAfter:yyyy-MM-dd}");
            }

            // Without a private key the key test is skipped and the method returns early, leaving
            // CanAccessPrivateKey false. An expired certificate with no key therefore carries two
            // issues.
            if (!status.HasPrivateKey)
            {
                status.Issues.Add("Certificate does not have private key");
                status.IsValid = false;
                status.Suggestion = GenerateSuggestion(status);
                return status;
            }

            // The key test also runs for an expired certificate, so a date problem and a
            // key-access problem can both appear in Issues.
            KeyAccessTestResult keyTest = TestPrivateKeyAccess(cert);
            status.CanAccessPrivateKey = keyTest.Success;

            if (!keyTest.Success)
            {
                status.Issues.Add(keyTest.Message);
            }

            // Example: a certificate that is within its dates and has a key, but whose signing
            // test throws, ends with CanAccessPrivateKey false and IsValid false.
            status.IsValid =
                !status.IsExpired &&
                status.HasPrivateKey &&
                status.CanAccessPrivateKey;

            status.Suggestion = GenerateSuggestion(status);
            return status;
        }

        /// <summary>
        /// Proves the private key is usable by signing fixed UTF-8 test bytes with SHA-256 and then
        /// verifying the signature with the same key object. RSA is tried first, with PKCS#1 v1.5
        /// padding. GetRSAPrivateKey returns null for a non-RSA key, and only then is ECDSA tried.
        /// A key of any other algorithm reaches the final failure message.
        /// </summary>
        public static KeyAccessTestResult TestPrivateKeyAccess(X509Certificate2 cert)
        {
            if (cert == null)
            {
                return Fail("Certificate is null.");
            }

            if (!cert.HasPrivateKey)
            {
                return Fail("Certificate does not have private key.");
            }

            byte[] testData = Encoding.UTF8.GetBytes("velraRia private key access test");

            try
            {
                // Opening the key or signing with it is where an inaccessible key container raises
                // CryptographicException; the handlers below sort those exceptions by their
                // message text.
                using (RSA rsa = cert.GetRSAPrivateKey())
                {
                    if (rsa != null)
                    {
                        byte[] signature = rsa.SignData(
                            testData,
                            HashAlgorithmName.SHA256,
                            RSASignaturePadding.Pkcs1
                        );

                        bool verified = rsa.VerifyData(
                            testData,
                            signature,
                            HashAlgorithmName.SHA256,
                            RSASignaturePadding.Pkcs1
                        );

                        return verified
                            ? Ok("RSA signing test succeeded. Private key is accessible.")
                            : Fail("RSA signing test completed but signature verification failed.");
                    }
                }

                using (ECDsa ecdsa = cert.GetECDsaPrivateKey())
                {
                    if (ecdsa != null)
                    {
                        byte[] signature = ecdsa.SignData(
                            testData,
                            HashAlgorithmName.SHA256
                        );

                        bool verified = ecdsa.VerifyData(
                            testData,
                            signature,
                            HashAlgorithmName.SHA256
                        );

                        return verified
                            ? Ok("ECDSA signing test succeeded. Private key is accessible.")
                            : Fail("ECDSA signing test completed but signature verification failed.");
                    }
                }

                return Fail("Cannot access RSA/ECDSA private key.");
            }
            catch (CryptographicException ex) when (
                ex.Message.IndexOf("keyset", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The outcome depends on the wording of the exception message: a
                // CryptographicException that mentions neither "keyset" nor "access denied" falls
                // through to the general handler. GetDetailedReport later searches Issues for this
                // same "keyset" text to decide whether to print troubleshooting steps.
                return Fail("CRITICAL: Keyset is not defined or cannot be opened. " + ex.Message);
            }
            catch (CryptographicException ex) when (
                ex.Message.IndexOf("access denied", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Fail("Access denied when opening private key. " + ex.Message);
            }
            catch (Exception ex)
            {
                return Fail("Cannot sign test data with private key: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a plain-text report from a fresh scan of both stores: a header with the
        /// generation time, the total count, then the valid group and the invalid group.
        /// </summary>
        public static string GetDetailedReport()
        {
            StringBuilder report = new StringBuilder();

            report.AppendLine("=== CERTIFICATE DIAGNOSTIC REPORT ===");
            report.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            report.AppendLine();

            List<CertificateStatus> allCerts = GetAllCertificatesStatus();

            if (allCerts.Count == 0)
            {
                report.AppendLine("No certificates found in CurrentUser/My or LocalMachine/My store.");
                return report.ToString();
            }

            report.AppendLine($"Total certificates found: {allCerts.Count}");
            report.AppendLine();

            List<CertificateStatus> valid = allCerts.Where(c => c.IsValid).ToList();
            List<CertificateStatus> invalid = allCerts.Where(c => !c.IsValid).ToList();

            AppendCertGroup(report, "VALID CERTIFICATES", valid);
            AppendCertGroup(report, "INVALID/PROBLEMATIC CERTIFICATES", invalid);

            report.AppendLine();
            report.AppendLine("=== TROUBLESHOOTING STEPS ===");

            // Steps are printed only when an invalid certificate has an issue containing "keyset",
            // which comes from the keyset handler in TestPrivateKeyAccess. Otherwise the heading
            // is written with no steps under it.
            if (invalid.Any(c => c.Issues.Any(i => i.IndexOf("keyset", StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                report.AppendLine("1. Corrupted or inaccessible private key storage detected.");
                report.AppendLine("2. Try: certutil -repairstore My");
                report.AppendLine("3. Reinstall Token Manager or the USB token driver.");
                report.AppendLine("4. Reinsert token and reopen this application.");
            }

            return report.ToString();
        }

        /// <summary>
        /// OpenExistingOnly with no other flag opens the store read-only and does not create a
        /// missing store. Any exception, including one thrown part way through the loop, is logged,
        /// and the certificates already added stay in results.
        /// </summary>
        private static void AddCertificatesFromStore(List<CertificateStatus> results, StoreLocation location)
        {
            using (X509Store store = new X509Store(StoreName.My, location))
            {
                try
                {
                    store.Open(OpenFlags.OpenExistingOnly);

                    foreach (var cert in store.Certificates)
                    {
                        // The label reads "CurrentUser\My" or "LocalMachine\My".
                        results.Add(CheckCertificateStatus(cert, $"{location}\\My"));
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.WriteToErrorLog(
                        null,
                        $"Error getting certificates from {location}: {ex.Message}",
                        ex.StackTrace,
                        "Error",
                        ""
                    );
                }
            }
        }

        /// <summary>
        /// The checks run in priority order, so an expired certificate reports expiry even if it
        /// also lacks a key. Once HasPrivateKey is true, the next two checks cover both values of
        /// CanAccessPrivateKey, so every combination of flags is settled before the last line.
        /// </summary>
        private static string GenerateSuggestion(CertificateStatus status)
        {
            if (status.IsExpired)
            {
                return "Certificate expired - Cannot use for signing";
            }

            if (!status.HasPrivateKey)
            {
                return "No private key - Only certificates with private key can be used for signing";
            }

            if (status.HasPrivateKey && !status.CanAccessPrivateKey)
            {
                return "CRITICAL: Cannot access private key - Repair cert store or reinstall Token Manager";
            }

            if (status.HasPrivateKey && status.CanAccessPrivateKey)
            {
                return "Ready to use for signing";
            }

            return "Unknown status";
        }

        /// <summary>
        /// Writes the title, an 80-character dashed rule, then one block per certificate, each
        /// ending with a blank line. An empty list writes nothing, not even the title.
        /// </summary>
        private static void AppendCertGroup(
            StringBuilder sb,
            string title,
            List<CertificateStatus> certs)
        {
            if (certs.Count == 0)
            {
                return;
            }

            sb.AppendLine(title);
            sb.AppendLine(new string('-', 80));

            foreach (var cert in certs)
            {
                sb.AppendLine($"Store: {cert.StoreLocation}");
                sb.AppendLine($"Subject: {cert.Subject}");
                sb.AppendLine($"Issuer: {cert.IssuerName}");
                sb.AppendLine($"Thumbprint: {cert.Thumbprint}");
                sb.AppendLine($"Valid: {cert.ValidFrom:yyyy-MM-dd} to {cert.ValidTo:yyyy-MM-dd}");
                sb.AppendLine($"Has Private Key: {cert.HasPrivateKey}");
                sb.AppendLine($"Can Access Private Key: {cert.CanAccessPrivateKey}");

                if (cert.Issues.Count > 0)
                {
                    sb.AppendLine("Issues:");
                    foreach (var issue in cert.Issues)
                    {
                        sb.AppendLine($"  - {issue}");
                    }
                }

                sb.AppendLine();
            }
        }

        /// <summary>
        /// Ok and Fail build the result objects that TestPrivateKeyAccess returns.
        /// </summary>
        private static KeyAccessTestResult Ok(string message)
        {
            return new KeyAccessTestResult
            {
                Success = true,
                Message = message
            };
        }

        private static KeyAccessTestResult Fail(string message)
        {
            return new KeyAccessTestResult
            {
                Success = false,
                Message = message
            };
        }
    }
}
