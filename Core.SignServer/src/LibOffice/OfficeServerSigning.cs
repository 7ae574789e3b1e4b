using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Core.SignServer.Common;

namespace Core.SignServer.LibOffice
{
    public class OfficeServerSigning
    {
        // Sign file with specified certificate
        public static bool SignFile(string filePath, X509Certificate2 cert, string signPlaceId = null, string digestAlg = "")
        {
            try
            {
                using (Package package = Package.Open(filePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    List<Uri> partsToSign = new List<Uri>();
                    List<PackageRelationshipSelector> relationshipsToSign = new List<PackageRelationshipSelector>();

                    foreach (PackageRelationship relationship in package.GetRelationshipsByType(Utils.RT_OfficeDocument))
                    {
                        Utils.AddSignableItems(relationship, partsToSign, relationshipsToSign);
                    }

                    string signatureId = Utils.SignatureID;
                    string hashAlg = ManifestHashAlgorithm(digestAlg);

                    XmlDocument signatureXml = CreateSignatureXml(package, partsToSign, relationshipsToSign, cert, signatureId, hashAlg, signPlaceId, signedInfo =>
                    {
                        using (RSA key = cert.GetRSAPrivateKey())
                        {
                            return key.SignData(signedInfo, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        }
                    });

                    SaveSignature(package, signatureXml);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("SignFile failed: " + ex.Message, ex);
            }
        }

        // An empty value or "SHA256" selects SHA-256; any other value, including "sha256" in lower
        // case, selects SHA-1. The remote path reads digestAlg the same way.
        internal static string ManifestHashAlgorithm(string digestAlg)
        {
            return string.IsNullOrEmpty(digestAlg) || digestAlg == "SHA256"
                ? Utils.ManifestHashAlgorithmSha256
                : Utils.ManifestHashAlgorithmSha1;
        }

        // Writes the signature part, replacing the previous one, for the server and the remote path.
        internal static void SaveSignature(Package package, XmlDocument signatureXml)
        {
            // Fixed part name, so a server signature replaces a remote one and the other way round,
            // rather than adding another one.
            Uri signatureUri = new Uri("/package/services/digital-signature/signature.xml", UriKind.Relative);
            if (package.PartExists(signatureUri))
            {
                package.DeletePart(signatureUri);
                // The relationship to the old part goes with it, so a re-sign leaves one.
                foreach (PackageRelationship old in package.GetRelationships().Where(r => r.TargetUri == signatureUri).ToList())
                {
                    package.DeleteRelationship(old.Id);
                }
            }

            using (Stream stream = package.CreatePart(signatureUri, "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml").GetStream())
            {
                // The XML is saved as built, with its digests and signature value filled in.
                signatureXml.Save(stream);
            }

            package.CreateRelationship(signatureUri, TargetMode.Internal, "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature");
        }

        // Create XML signature structure; sign turns the canonical SignedInfo into the
        // signature value (rsa-sha256), here with the certificate's key, in OfficeRemoteSigning by
        // whoever holds it.
        internal static XmlDocument CreateSignatureXml(Package package, List<Uri> partsToSign, List<PackageRelationshipSelector> relationshipsToSign, X509Certificate2 cert, string signatureID, string manifestHashAlgorithm, string signPlaceId, Func<byte[], byte[]> sign)
        {
            // Basic XML structure for digital signature
            // Whitespace is kept, so Save writes the document unindented: the bytes saved are the bytes signed.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            // Root element and basic signature structure (parts, certificate, etc.)
            XmlElement signatureElem = doc.CreateElement("Signature", "http://www.w3.org/2000/09/xmldsig#");
            // Office looks for this Id when it resolves references to the signature.
            signatureElem.SetAttribute("Id", signatureID);
            doc.AppendChild(signatureElem);

            XmlElement signedInfo = doc.CreateElement("SignedInfo", "http://www.w3.org/2000/09/xmldsig#");
            signatureElem.AppendChild(signedInfo);

            XmlElement canonicalizationMethod = doc.CreateElement("CanonicalizationMethod", "http://www.w3.org/2000/09/xmldsig#");
            canonicalizationMethod.SetAttribute("Algorithm", "http://www.w3.org/TR/2001/REC-xml-c14n-20010315");
            signedInfo.AppendChild(canonicalizationMethod);

            XmlElement signatureMethod = doc.CreateElement("SignatureMethod", "http://www.w3.org/2000/09/xmldsig#");
            signatureMethod.SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
            signedInfo.AppendChild(signatureMethod);

            // References for each part
            foreach (Uri partUri in partsToSign)
            {
                XmlElement reference = doc.CreateElement("Reference", "http://www.w3.org/2000/09/xmldsig#");
                reference.SetAttribute("URI", partUri.ToString());

                XmlElement digestMethod = doc.CreateElement("DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
                digestMethod.SetAttribute("Algorithm", manifestHashAlgorithm);
                reference.AppendChild(digestMethod);

                XmlElement digestValue = doc.CreateElement("DigestValue", "http://www.w3.org/2000/09/xmldsig#");
                // The digest of the part's bytes under the manifest hash algorithm.
                using (HashAlgorithm partHash = (HashAlgorithm)CryptoConfig.CreateFromName(manifestHashAlgorithm))
                using (Stream partStream = package.GetPart(partUri).GetStream())
                {
                    digestValue.InnerText = Convert.ToBase64String(partHash.ComputeHash(partStream));
                }
                reference.AppendChild(digestValue);

                signedInfo.AppendChild(reference);
            }

            // Signature value
            XmlElement signatureValue = doc.CreateElement("SignatureValue", "http://www.w3.org/2000/09/xmldsig#");
            // Signed over the canonical SignedInfo, by its SignatureMethod (rsa-sha256).
            XmlDocument signedInfoXml = new XmlDocument();
            signedInfoXml.LoadXml(signedInfo.OuterXml);
            XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(signedInfoXml);
            signatureValue.InnerText = Convert.ToBase64String(sign(((MemoryStream)c14n.GetOutput(typeof(Stream))).ToArray()));
            signatureElem.AppendChild(signatureValue);

            // KeyInfo (certificate)
            XmlElement keyInfo = doc.CreateElement("KeyInfo", "http://www.w3.org/2000/09/xmldsig#");
            XmlElement x509Data = doc.CreateElement("X509Data", "http://www.w3.org/2000/09/xmldsig#");
            XmlElement x509Cert = doc.CreateElement("X509Certificate", "http://www.w3.org/2000/09/xmldsig#");
            // Only the end-entity certificate is embedded, with no chain.
            x509Cert.InnerText = Convert.ToBase64String(cert.RawData);
            x509Data.AppendChild(x509Cert);
            keyInfo.AppendChild(x509Data);
            signatureElem.AppendChild(keyInfo);

            // Office-specific object
            if (!string.IsNullOrEmpty(signPlaceId))
            {
                // The template ships beside the library.
                var officeObject = Utils.CreateOfficeObject(signatureID, manifestHashAlgorithm, signPlaceId,
                    Path.Combine(Path.GetDirectoryName(typeof(OfficeServerSigning).Assembly.Location), "OfficeObject.xml"));
                XmlElement objectElem = doc.CreateElement("Object", "http://www.w3.org/2000/09/xmldsig#");
                // Only the inner content is copied, so the Id that CreateOfficeObject sets on the
                // data object does not reach this element.
                objectElem.InnerXml = officeObject.GetXml().InnerXml;
                signatureElem.AppendChild(objectElem);
            }

            return doc;
        }
    }
}
