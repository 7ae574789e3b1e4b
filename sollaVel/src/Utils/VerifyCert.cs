using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace sollaVel.Utils
{
    class VerifyCert
    {
        /// <summary>
        /// Tình trạng của CKS
        /// </summary>
        public enum CertificateStatus
        {
            /// <summary>
            /// Thành công
            /// </summary>
            Good = 0,
            /// <summary>
            /// CKS đã bị thu hồi
            /// </summary>
            Revoked,
            /// <summary>
            /// Không rõ trạng thái
            /// </summary>
            Unknown,
            /// <summary>
            /// Cập nhật thất bại
            /// </summary>
            Fail
        };

        /// <summary>
        /// Kiểm tra tình trạng của CKS
        /// </summary>
        /// <param name="cert">Chứng thư số</param>
        /// <returns>Trạng thái</returns>
        public static CertificateStatus VerifyCRL(X509Certificate2 cert)
        {
            // Online revocation is checked for every element except the root. AllFlags stops Build
            // from failing on chain errors, but those errors are still listed in ChainStatus.
            X509Chain chain = new X509Chain
            {
                ChainPolicy =
                {
                    RevocationFlag = X509RevocationFlag.ExcludeRoot,
                    RevocationMode = X509RevocationMode.Online,
                    VerificationFlags = X509VerificationFlags.AllFlags,
                    VerificationTime = DateTime.Now
                }
            };

            // The Build result is ignored; only ChainStatus is read below.
            chain.Build(cert);

            // The current user's Disallowed store is treated as a local revocation list.
            // Membership alone is enough to report Revoked.
            X509Store crlStore = new X509Store(StoreName.Disallowed, StoreLocation.CurrentUser);
            crlStore.Open(OpenFlags.ReadWrite);

            bool isDisallowed = crlStore.Certificates.Contains(cert);
            crlStore.Close();

            bool isRevoked = false;
            bool isUnknown = false;

            X509ChainStatus[] chainStatus = chain.ChainStatus;
            // The loop stops at the first Revoked or Cyclic/RevocationStatusUnknown entry, so at
            // most one flag is set.
            foreach (X509ChainStatus status in chainStatus)
            {
                if (status.Status == X509ChainStatusFlags.Revoked)
                {
                    isRevoked = true;
                    break;
                }
                else if (status.Status == X509ChainStatusFlags.Cyclic || status.Status == X509ChainStatusFlags.RevocationStatusUnknown)
                {
                    isUnknown = true;
                    break;
                }
            }

            //Nếu kiểm tra CRL không có lỗi -> hợp lệ
            if (cert.Verify() && !isDisallowed)
                return CertificateStatus.Good;
            else
            {
                // Only reached when Verify() fails or the cert is in Disallowed. The checks run in
                // order: empty status and not Disallowed → Good, Disallowed or revoked → Revoked,
                // cyclic or unknown → Unknown, anything else → Fail.
                if (chainStatus.Length == 0 && !isDisallowed)
                    return CertificateStatus.Good;

                if (isDisallowed || isRevoked)
                    return CertificateStatus.Revoked;

                if (isUnknown)
                    return CertificateStatus.Unknown;
                return CertificateStatus.Fail;
            }
        }
    }
}
