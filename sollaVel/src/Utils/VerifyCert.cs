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
        /// <param name="_Cert">Chứng thư số</param>
        /// <returns>Trạng thái</returns>
        public static CertificateStatus VerifyCRL(X509Certificate2 _Cert)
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
            chain.Build(_Cert);

            // The current user's Disallowed store is treated as a local revocation list.
            // Membership alone is enough to report Revoked.
            X509Store crlStore = new X509Store(StoreName.Disallowed, StoreLocation.CurrentUser);
            crlStore.Open(OpenFlags.ReadWrite);

            bool isExist = crlStore.Certificates.Contains(_Cert);
            crlStore.Close();

            bool in_vietnam_ra = false;
            bool in_unknow = false;

            X509ChainStatus[] arrstatus = chain.ChainStatus;
            // The loop stops at the first Revoked or Cyclic/RevocationStatusUnknown entry, so at
            // most one flag is set.
            foreach (X509ChainStatus ch_status in arrstatus)
            {
                if (ch_status.Status == X509ChainStatusFlags.Revoked)
                {
                    in_vietnam_ra = true;
                    break;
                }
                else if (ch_status.Status == X509ChainStatusFlags.Cyclic || ch_status.Status == X509ChainStatusFlags.RevocationStatusUnknown)
                {
                    in_unknow = true;
                    break;
                }
            }

            //Nếu kiểm tra CRL không có lỗi -> hợp lệ
            if (_Cert.Verify() && !isExist)
                return CertificateStatus.Good;
            else
            {
                // Only reached when Verify() fails or the cert is in Disallowed. The checks run in
                // order: empty status and not Disallowed → Good, Disallowed or revoked → Revoked,
                // cyclic or unknown → Unknown, anything else → Fail.
                if (arrstatus.Length == 0 && !isExist)
                    return CertificateStatus.Good;

                if (isExist || in_vietnam_ra)
                    return CertificateStatus.Revoked;

                if (in_unknow)
                    return CertificateStatus.Unknown;
                return CertificateStatus.Fail;
            }
        }
    }
}
