using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using sollaVel.Utils;

namespace sollaVel.ZALDEZO
{
    /// <summary>
    /// Adds an XML signature to one document with the key given, by the digest algorithm given
    /// (CONST.HASH_ALGORITHM_SHA1 or SHA256). CreateDigest signs with a throwaway key and has the
    /// signature value replaced by one made elsewhere.
    /// </summary>
    public class ZaldezoSignerCustom
    {
        private XmlDocument document;
        private RSACryptoServiceProvider privateKey;
        private X509Certificate certificate;
        private string digestAlgorithm;

        public ZaldezoSignerCustom(XmlDocument document, RSACryptoServiceProvider privateKey, X509Certificate certificate, string digestAlgorithm)
        {
            this.document = document;
            this.privateKey = privateKey;
            this.certificate = certificate;
            this.digestAlgorithm = digestAlgorithm;
        }

        /// <summary>
        /// Signs the whole document, with the signature under the root element.
        /// </summary>
        public SignedXml signDocument()
        {
            return sign(document.DocumentElement, DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"), null);
        }

        /// <summary>
        /// Signs the element whose Id is dataId, or the whole document when dataId is null, with
        /// the signature under the first element named signTagName.
        /// </summary>
        public SignedXml signDocumentV2(string signTagName, string signingTime, string dataId)
        {
            return sign(document.GetElementsByTagName(signTagName).Item(0), signingTime, dataId);
        }

        private SignedXml sign(XmlNode signatureParent, string signingTime, string dataId)
        {
            bool sha256 = CONST.HASH_ALGORITHM_SHA256.Equals(digestAlgorithm);

            SignedXml signedXml = new SignedXml(document)
            {
                SigningKey = privateKey
            };
            signedXml.Signature.Id = "sigid";
            signedXml.SignedInfo.SignatureMethod = sha256 ? CONST.ALGO_ID_SIGNATURE_RSA_SHA256 : CONST.ALGO_ID_SIGNATURE_RSA_SHA1;

            Reference reference = new Reference(dataId == null ? "" : "#" + dataId)
            {
                DigestMethod = sha256 ? CONST.ALGO_ID_DIGEST_SHA256 : CONST.ALGO_ID_DIGEST_SHA1
            };
            if (dataId == null)
            {
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            }
            signedXml.AddReference(reference);

            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.KeyInfo = keyInfo;

            XmlElement signatureProperties = document.CreateElement("SignatureProperties");
            signatureProperties.SetAttribute("Id", "proid");
            XmlElement signatureProperty = document.CreateElement("SignatureProperty");
            signatureProperty.SetAttribute("Target", "#sigid");
            XmlElement signingTimeElement = document.CreateElement("SigningTime", "http://example.org/#signatureProperties");
            signingTimeElement.InnerText = signingTime;
            signatureProperty.AppendChild(signingTimeElement);
            signatureProperties.AppendChild(signatureProperty);
            DataObject dataObject = new DataObject
            {
                Data = signatureProperties.SelectNodes(".")
            };
            signedXml.AddObject(dataObject);

            signedXml.ComputeSignature();
            signatureParent.AppendChild(signedXml.GetXml());
            return signedXml;
        }
    }
}
