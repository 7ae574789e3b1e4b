/*
 * Holds one certificate and checks that a given day falls within its validity period. A
 * certificate must be set, by the constructor or SetCert, before CheckDate is called.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Core.SignServer.Util
{
    public class CertificateChecker
    {
        X509Certificate2 Cert;

        public CertificateChecker() { }

        public CertificateChecker(X509Certificate2 cert)
        {
            this.Cert = cert;
        }

        /// <summary>
        /// Compares whole days in local time. A certificate that expires later on the given day
        /// still passes, and so does one that takes effect on that day.
        /// </summary>
        public void CheckDate(DateTime date)
        {
            //check certificate is expired or not
            if (DateTime.Parse(Cert.GetExpirationDateString()).Date < date.Date)
            {
                throw new Exception("Chứng thư số hết hạn, liên hệ để được hỗ trợ.");
            }
            //check certificate is used or not
            if (DateTime.Parse(Cert.GetEffectiveDateString()).Date > date.Date)
            {
                throw new Exception("Chứng thư số chưa được sử dụng, liên hệ để được hỗ trợ.");
            }
        }

        public X509Certificate2 GetCert()
        {
            return Cert;
        }

        public void SetCert(X509Certificate2 cert)
        {
            Cert = cert;
        }
    }
}
