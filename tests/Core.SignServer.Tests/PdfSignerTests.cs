/*
 * Signs PDFs made by Files and checks them with iText and with the page text. The cases are
 * in-place signing with a visible stamp, one-call signing of bytes under several hashes, and the
 * two-step flow where a hash goes out and a signature comes back. The tests also pin the exception
 * or message for a field signed twice, a bad certificate, a missing source file and an unknown
 * random ID.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Core.SignServer.Exceptions;
using Core.SignServer.LibPdf;
using iTextSharp.text.pdf;
using Xunit;

namespace Core.SignServer.Tests
{
    public class PdfSignerTests
    {
        [Fact]
        public void SignDefaultLocation_StampsTheLastPageAndSignsTheWholeFileInPlace()
        {
            var cert = Files.Certificate();
            string pdf = Files.Pdf(pages: 2);

            // Signs the file at that path in place. The third argument becomes the signature field
            // name, as the assert on field shows.
            PdfSigner.SignDefaultLocation(pdf, cert, "0101234567", "Công ty Ví dụ");

            var (verified, wholeDocument, field) = Files.Verify(File.ReadAllBytes(pdf));
            Assert.True(verified);
            Assert.True(wholeDocument);
            Assert.Equal("0101234567", field);
            var reader = new PdfReader(pdf);
            var widget = reader.AcroFields.GetFieldItem(field).GetWidget(0);
            Assert.Equal(2, reader.AcroFields.GetFieldItem(field).GetPage(0));
            // The widget sits in the page's lower-left corner and is 200 by 60 units.
            Assert.Equal(new[] { 0f, 0f, 200f, 60f }, widget.GetAsArray(PdfName.Rect).ArrayList.Select(n => ((PdfNumber)n).FloatValue));
            var appearance = (PrStream)PdfReader.GetPdfObject(widget.GetAsDict(PdfName.Ap).Get(PdfName.N));
            Assert.NotNull(appearance);
            // Split with a null separator splits on any whitespace, so line breaks inside the
            // stamp collapse to single spaces before the Contains checks.
            string stamp = string.Join(" ", Files.PageText(pdf, 2).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            Assert.Contains("Signature Valid", stamp);
            Assert.Contains("Ký bởi: Công ty Ví dụ", stamp);
            // The date line uses dd/MM/yyyy with the test machine's current day.
            Assert.Contains("Ký ngày: " + DateTime.Now.ToString("dd/MM/yyyy"), stamp);
            Assert.DoesNotContain("Signature Not Verified", stamp);
        }

        [Theory]
        [InlineData("SHA256")]
        [InlineData("SHA384")]
        [InlineData("SHA512")]
        public void SignFile_FromBytes_SignsWithTheCertificatesHash(string hash)
        {
            // The certificate's own signature hash decides the PDF signature's hash, as the last
            // assert checks for each case.
            var cert = Files.Certificate(hash);

            var signed = PdfSigner.SignFile(File.ReadAllBytes(Files.Pdf()), cert, new SignatureInfo(), "Sig", DateTime.Now, "KH");

            var (verified, wholeDocument, _) = Files.Verify(signed.Content);
            Assert.True(verified && wholeDocument);
            Assert.Equal(hash, new PdfReader(signed.Content).AcroFields.VerifySignature("Sig").GetHashAlgorithm());
        }

        [Fact]
        public void TwoStep_HashSignedElsewhere_IsInsertedIntoAValidSignature()
        {
            var cert = Files.Certificate();
            string pdf = Files.Pdf();

            // Returns the digest to sign plus the state needed later: RandomID names a temp copy,
            // FilePath the source and HashAlgorithm the digest used.
            var hash = PdfSigner.SignToolDefaultLocation(pdf, Convert.ToBase64String(cert.RawData), "0101234567", "Công ty Ví dụ");
            using RSA key = cert.GetRSAPrivateKey();
            byte[] signature = key.SignHash(Convert.FromBase64String(hash.HashValue), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Thread.Sleep(1100); // the key holder takes time: the clock's second changes before the signature comes back
            // InsertSignature finds the saved state by RandomID alone. The verify below passes
            // only if the signed bytes are the ones prepared at hash time, not a file rebuilt at
            // insert time.
            var signed = PdfSigner.InsertSignature(hash.RandomID, signature);

            Assert.Equal(pdf, hash.FilePath);
            Assert.Equal("SHA256", hash.HashAlgorithm);
            var (verified, wholeDocument, _) = Files.Verify(signed.Content);
            Assert.True(verified && wholeDocument);
            // The temp copy named by RandomID is removed once the signature is in.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), hash.RandomID + ".pdf")));
        }

        [Fact]
        public void TwoStep_SignatureOverOtherData_DoesNotVerify()
        {
            var cert = Files.Certificate();
            // A lower-case sha256 is accepted as the hash name.
            var hash = PdfSigner.CreateHash(Files.Pdf(), Convert.ToBase64String(cert.RawData), null, "Sig", DateTime.Now, "KH", "sha256");
            using RSA key = cert.GetRSAPrivateKey();
            byte[] signature = key.SignHash(SHA256.HashData(new byte[] { 1 }), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // InsertSignature does not refuse a signature made over other data. It still returns a
            // file, and only verification shows the failure.
            Assert.False(Files.Verify(PdfSigner.InsertSignature(hash.RandomID, signature).Content).verified);
        }

        [Fact]
        public void SigningTheSameFieldTwice_ThrowsDuplicateSignatureException()
        {
            var cert = Files.Certificate();
            var signed = PdfSigner.SignFile(Files.Pdf(), cert, new SignatureInfo(), "Sig", DateTime.Now, "KH");

            // Signing again under the same field name, Sig, is refused.
            Assert.Throws<DuplicateSignatureException>(() => PdfSigner.SignFile(signed.Content, cert, new SignatureInfo(), "Sig", DateTime.Now, "KH"));
        }

        [Fact]
        public void CreateHash_RejectsABadCertificateAndAMissingFile()
        {
            Assert.Equal("Base64 of certificate is not valid",
                Assert.Throws<Exception>(() => PdfSigner.CreateHash(File.ReadAllBytes(Files.Pdf()), "not base64", null, "Sig", DateTime.Now, "KH")).Message);
            Assert.Equal("Cannot read file from source path",
                Assert.Throws<Exception>(() => PdfSigner.CreateHash("/no/such.pdf", "", null, "Sig", DateTime.Now, "KH")).Message);
            // Only the start of this message is fixed.
            Assert.StartsWith("Cannot read saved signing info",
                Assert.Throws<Exception>(() => PdfSigner.InsertSignature(Guid.NewGuid().ToString(), new byte[1])).Message);
        }
    }
}
