/*
 * Builds the inputs that the signing tests feed to the server code, and reads back what a signed
 * PDF holds. Certificates are made in memory. The PDF and .docx are written to new temp paths,
 * which callers then sign in place or read, and nothing here deletes them. PageText and Verify are
 * the two read-back sides: one runs pdftotext to get a page's visible text, the other asks iText
 * whether the file's single signature checks out.
 */
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Core.SignServer.Tests
{
    /// <summary>
    /// Makes the inputs a caller has: a self-signed certificate (sha256RSA unless said) with its key, a PDF and a
    /// .docx.
    /// </summary>
    static class Files
    {
        /// <summary>
        /// The hash names the certificate's own signature algorithm. It must be a HashAlgorithmName
        /// name such as "SHA384", and the PDF theory expects the PDF signature to come out with
        /// that same name.
        /// </summary>
        public static X509Certificate2 Certificate(DateTime notBefore, DateTime notAfter, string hash = "SHA256")
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Nguyen Van A, O=Test Co", key, new HashAlgorithmName(hash), RSASignaturePadding.Pkcs1);
            // CreateSelfSigned returns the certificate with its private key, which the two-step
            // tests take back through GetRSAPrivateKey to sign outside the server code.
            return request.CreateSelfSigned(notBefore, notAfter);
        }

        /// <summary>
        /// Valid from yesterday to a year ahead, so a date check made at the current time passes.
        /// </summary>
        public static X509Certificate2 Certificate(string hash = "SHA256") => Certificate(DateTime.Now.AddDays(-1), DateTime.Now.AddYears(1), hash);

        public static string Pdf(int pages = 2)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            using (var stream = new FileStream(path, FileMode.Create))
            {
                var document = new Document();
                PdfWriter.GetInstance(document, stream);
                document.Open();
                // Each page gets one paragraph and then a page break. The break after the last
                // paragraph opens an empty page that iText does not emit, so pages=2 gives the two
                // pages the stamp test counts on.
                for (int i = 1; i <= pages; i++)
                {
                    document.Add(new Paragraph("Page " + i));
                    document.NewPage();
                }
                // Close writes the end of the file through the writer, so it has to run before the
                // using block disposes the stream.
                document.Close();
            }
            return path;
        }

        public static string Docx()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            using (Package package = Package.Open(path, FileMode.Create))
            {
                // The main part must come first among the content parts, because the signing tests
                // expect references to /word/document.xml and then /word/styles.xml.
                var uri = new Uri("/word/document.xml", UriKind.Relative);
                PackagePart part = package.CreatePart(uri, "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
                using (var writer = new StreamWriter(part.GetStream()))
                {
                    writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Hello</w:t></w:r></w:p></w:body></w:document>");
                }
                PackagePart styles = package.CreatePart(new Uri("/word/styles.xml", UriKind.Relative), "application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml");
                using (var writer = new StreamWriter(styles.GetStream()))
                {
                    writer.Write("<w:styles xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"/>");
                }
                // The relative target styles.xml resolves against the main part's folder to
                // /word/styles.xml. The package-level officeDocument relationship below is what
                // marks document.xml as the main part.
                part.CreateRelationship(new Uri("styles.xml", UriKind.Relative), TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles");
                package.CreateRelationship(uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
            }
            // Disposing the package at the end of the using block flushes the parts and
            // relationships to the file before the path is returned.
            return path;
        }

        /// <summary>The text of one page as a reader takes it, the stamp included (poppler's pdftotext).</summary>
        public static string PageText(string pdf, int page)
        {
            using var pdftotext = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", $"-f {page} -l {page} \"{pdf}\" -")
            {
                RedirectStandardOutput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            });
            // Reading stdout to the end before waiting keeps a full pipe from blocking the child
            // process.
            string text = pdftotext.StandardOutput.ReadToEnd();
            pdftotext.WaitForExit();
            return text;
        }

        /// <summary>The one signature of a PDF: whether it verifies and covers the whole file.</summary>
        public static (bool verified, bool wholeDocument, string field) Verify(byte[] pdf)
        {
            var reader = new PdfReader(pdf);
            var fields = reader.AcroFields;
            // Single throws when the file has no signature or more than one, so a second signature
            // fails here, not in the asserts.
            string name = fields.GetSignatureNames().Single();
            // Verify checks the PKCS#7 digest and signature value. SignatureCoversWholeDocument is
            // true only when the signed byte range spans the whole file.
            return (fields.VerifySignature(name).Verify(), fields.SignatureCoversWholeDocument(name), name);
        }
    }
}
