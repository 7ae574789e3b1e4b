/*
 * Checks the XML digital signature that the Office signers write into a .docx package, by opening
 * the package afterwards and redoing a verifier's arithmetic. ReadSignature splits the package
 * into the signature XML and the raw bytes of every other part. The tests recompute each reference
 * digest from those bytes, and AssertSignatureValueVerifies recomputes the signature over the
 * canonical SignedInfo. Server signing does it all in one call with the certificate's key. Remote
 * signing first saves a hash and a SignatureInfo file, the test signs that hash with the private
 * key, and then the signature is written back.
 */
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Core.SignServer.LibOffice;
using Xunit;

namespace Core.SignServer.Tests
{
    public class OfficeSigningTests
    {
        private const string Dsig = "http://www.w3.org/2000/09/xmldsig#";
        /// <summary>
        /// The fixed part name the signers use for the signature XML. ReadSignature leaves this
        /// part out of the part bytes, so only signed content is digested.
        /// </summary>
        private static readonly Uri SignatureUri = new Uri("/package/services/digital-signature/signature.xml", UriKind.Relative);

        private static XmlDocument ReadSignature(string docx, out Dictionary<string, byte[]> parts)
        {
            using Package package = Package.Open(docx, FileMode.Open, FileAccess.Read);
            // The bytes are copied into arrays because the package is disposed when this method
            // returns. The keys are URI strings such as /word/document.xml, matching the Reference
            // URI attributes that the tests look up later.
            parts = package.GetParts().Where(p => p.Uri != SignatureUri).ToDictionary(p => p.Uri.ToString(), p =>
            {
                using var mem = new MemoryStream();
                p.GetStream().CopyTo(mem);
                return mem.ToArray();
            });
            // Read as a verifier reads it: whitespace kept.
            var xml = new XmlDocument { PreserveWhitespace = true };
            // The signature part is read in full while the package is still open.
            xml.Load(package.GetPart(SignatureUri).GetStream());
            return xml;
        }

        /// <summary>
        /// Always verifies with SHA-256 and PKCS#1 v1.5, including in the SHA1 test. So in that
        /// test only the reference digests follow the hash argument, not the signature value.
        /// </summary>
        private static void AssertSignatureValueVerifies(XmlDocument xml, XmlNamespaceManager ns, X509Certificate2 cert)
        {
            var signedInfo = new XmlDocument { PreserveWhitespace = true };
            // SignedInfo is re-parsed as its own document so that canonicalisation sees only that
            // element. The transform is inclusive C14N without comments.
            signedInfo.LoadXml(xml.SelectSingleNode("//ds:SignedInfo", ns).OuterXml);
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(signedInfo);
            byte[] canonical = ((MemoryStream)c14n.GetOutput(typeof(Stream))).ToArray();
            byte[] signatureValue = Convert.FromBase64String(xml.SelectSingleNode("//ds:SignatureValue", ns).InnerText);
            using RSA publicKey = cert.GetRSAPublicKey();
            Assert.True(publicKey.VerifyData(canonical, signatureValue, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void ServerSigning_FillsEachPartDigestAndASignatureThatVerifies()
        {
            var cert = Files.Certificate();
            string docx = Files.Docx();

            // Signs the file in place, so the result is read back from the same path.
            Assert.True(OfficeServerSigning.SignFile(docx, cert));

            var xml = ReadSignature(docx, out var parts);
            var ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("ds", Dsig);
            var references = xml.SelectNodes("//ds:SignedInfo/ds:Reference", ns).Cast<XmlElement>().ToList();
            // Exactly the two content parts that Files.Docx writes, in that order. Adding a part
            // to the sample changes this list.
            Assert.Equal(new[] { "/word/document.xml", "/word/styles.xml" }, references.Select(r => r.GetAttribute("URI")));
            foreach (var reference in references)
            {
                Assert.Equal("http://www.w3.org/2001/04/xmlenc#sha256", ((XmlElement)reference.SelectSingleNode("ds:DigestMethod", ns)).GetAttribute("Algorithm"));
                // Each digest is taken over the part's bytes as stored, with no transform applied,
                // here SHA-256 of the document.xml bytes.
                Assert.Equal(Convert.ToBase64String(SHA256.HashData(parts[reference.GetAttribute("URI")])), reference.SelectSingleNode("ds:DigestValue", ns).InnerText);
            }
            AssertSignatureValueVerifies(xml, ns, cert);
            // Without a signing place, no ds:Object element is written.
            Assert.Null(xml.SelectSingleNode("//ds:Object", ns));
        }

        [Fact]
        public void ServerSigning_WithASigningPlaceAndSha1_AddsTheOfficeObjectAndSha1Digests()
        {
            var cert = Files.Certificate();
            string docx = Files.Docx();

            // The third argument ends up as the Office SetupID. The return value is not checked in
            // this test.
            OfficeServerSigning.SignFile(docx, cert, "place-1", "SHA1");

            var xml = ReadSignature(docx, out var parts);
            var ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("ds", Dsig);
            ns.AddNamespace("o", "http://schemas.microsoft.com/office/2006/digsig");
            Assert.Equal("place-1", xml.SelectSingleNode("//ds:Object//o:SetupID", ns).InnerText);
            // ManifestHashAlgorithm records the xmldsig URI of the digest method in use.
            Assert.Equal("http://www.w3.org/2000/09/xmldsig#sha1", xml.SelectSingleNode("//ds:Object//o:ManifestHashAlgorithm", ns).InnerText);
            var reference = (XmlElement)xml.SelectSingleNode("//ds:Reference[@URI='/word/document.xml']", ns);
            // The SHA1 argument switches the reference digests to SHA-1, while the helper still
            // verifies the signature value with SHA-256.
            Assert.Equal(Convert.ToBase64String(SHA1.HashData(parts["/word/document.xml"])), reference.SelectSingleNode("ds:DigestValue", ns).InnerText);
            AssertSignatureValueVerifies(xml, ns, cert);
        }

        [Fact]
        public void RemoteSigning_HashesASignedInfoOverEveryPart_AndWritesTheSignatureWithIt()
        {
            var cert = Files.Certificate();
            string certBase64 = Convert.ToBase64String(cert.RawData);
            string docx = Files.Docx();
            // The saved signing state goes beside the .docx, with the same name and an .xml
            // extension.
            string hashXml = Path.ChangeExtension(docx, ".xml");

            // HashFile takes the certificate as base64 DER and returns the digest that is to be
            // signed elsewhere. The same digest is saved in the SignatureInfo file, together with
            // the certificate.
            var hash = OfficeRemoteSigning.HashFile(certBase64, docx, null, hashXml, "SHA256");

            var saved = new XmlDocument();
            saved.Load(hashXml);
            Assert.Equal(hash.HashValue, saved.SelectSingleNode("/SignatureInfo/Hash").InnerText);
            Assert.Equal(certBase64, saved.SelectSingleNode("/SignatureInfo/Certificate").InnerText);

            using RSA key = cert.GetRSAPrivateKey();
            // SignHash signs the digest as given, without hashing it again. So HashValue must
            // already be the SHA-256 of the canonical SignedInfo, which the final
            // AssertSignatureValueVerifies proves.
            byte[] signature = key.SignHash(Convert.FromBase64String(hash.HashValue), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Assert.True(OfficeRemoteSigning.SignFile(hash, certBase64, Convert.ToBase64String(signature), "SHA256"));

            var xml = ReadSignature(docx, out var parts);
            var ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("ds", Dsig);
            var references = xml.SelectNodes("//ds:SignedInfo/ds:Reference", ns).Cast<XmlElement>().ToList();
            Assert.Equal(new[] { "/word/document.xml", "/word/styles.xml" }, references.Select(r => r.GetAttribute("URI")));
            Assert.All(references, r => Assert.Equal(Convert.ToBase64String(SHA256.HashData(parts[r.GetAttribute("URI")])), r.SelectSingleNode("ds:DigestValue", ns).InnerText));
            // The signature bytes come back unchanged in SignatureValue, and the certificate comes
            // back in KeyInfo.
            Assert.Equal(Convert.ToBase64String(signature), xml.SelectSingleNode("//ds:SignatureValue", ns).InnerText);
            Assert.Equal(certBase64, xml.SelectSingleNode("//ds:KeyInfo/ds:X509Data/ds:X509Certificate", ns).InnerText);
            AssertSignatureValueVerifies(xml, ns, cert);
            // Anything other than the object HashFile returned is refused with a plain Exception.
            // Assert.Throws matches that exact type and not a subclass.
            Assert.Throws<Exception>(() => OfficeRemoteSigning.SignFile(new object(), certBase64, "AA==", "SHA256"));
        }
    }
}
