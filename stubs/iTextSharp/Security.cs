// Stand-in for the iText 5 classes of iTextSharp.text.pdf.security that iTextSharp.LGPLv2.Core
// holds under other names (PdfPkcs7) or not at all (ExternalBlankSignatureContainer,
// CertificateInfo); the signing work is the package's.
using iTextSharp.text.pdf;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf.security
{
    public class PdfPKCS7 : PdfPkcs7
    {
        public PdfPKCS7(ICipherParameters privKey, X509Certificate[] certChain, string hashAlgorithm, bool hasRsaData)
            : base(privKey, certChain, null, hashAlgorithm, hasRsaData)
        {
        }

        // The package writes a signingTime among the signed attributes, and its overloads of these shapes take
        // it from the clock at each call; both take SignDate here, so the attributes written are the ones signed.
        public byte[] getAuthenticatedAttributeBytes(byte[] secondDigest, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            return GetAuthenticatedAttributeBytes(secondDigest, SignDate, ocsp);
        }

        public byte[] GetEncodedPKCS7(byte[] secondDigest, ITsaClient tsaClient, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            return GetEncodedPkcs7(secondDigest, SignDate, tsaClient, ocsp);
        }
    }

    /// <summary>
    /// Reserves the signature's place: names its filter and sub-filter and leaves the contents blank.
    /// </summary>
    public class ExternalBlankSignatureContainer : IExternalSignatureContainer
    {
        private readonly PdfName filter;
        private readonly PdfName subFilter;

        public ExternalBlankSignatureContainer(PdfName filter, PdfName subFilter)
        {
            this.filter = filter;
            this.subFilter = subFilter;
        }

        public byte[] Sign(Stream data)
        {
            return new byte[0];
        }

        public void ModifySigningDictionary(PdfDictionary signDic)
        {
            signDic.Put(PdfName.Filter, filter);
            signDic.Put(PdfName.Subfilter, subFilter);
        }
    }

    public static class CertificateInfo
    {
        public static PdfPkcs7.X509Name GetSubjectFields(X509Certificate cert)
        {
            return PdfPkcs7.GetSubjectFields(cert);
        }
    }
}
