// Signs a PDF and a .docx with Core.SignServer: locally, and in two steps where the hash is
// signed by the holder of the key (here the same PFX).
// Usage: SignExample <file.pdf> <file.docx> <cert.pfx> <password>
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Core.SignServer.LibOffice;
using Core.SignServer.LibPdf;

if (args.Length != 4)
{
    Console.WriteLine("Usage: SignExample <file.pdf> <file.docx> <cert.pfx> <password>");
    return 1;
}
string pdf = args[0], docx = args[1];
var cert = X509CertificateLoader.LoadPkcs12FromFile(args[2], args[3]);
string certBase64 = Convert.ToBase64String(cert.RawData);
using RSA key = cert.GetRSAPrivateKey();
string Output(string path, string suffix) => Path.ChangeExtension(path, null) + suffix + Path.GetExtension(path);

// 1. PDF signed with the certificate's own key.
PdfSigner.SignFile(pdf, cert, new SignatureInfo(), "Signature1", DateTime.Now, "Công ty Ví dụ")
    .SaveToDisk(Output(pdf, "-signed"));

// 2. PDF in two steps: the hash goes to the key holder, its signature comes back.
var pdfHash = PdfSigner.CreateHash(pdf, certBase64, new SignatureInfo(), "Signature1", DateTime.Now, "KH", "sha256");
byte[] pdfSignature = key.SignHash(Convert.FromBase64String(pdfHash.HashValue), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
PdfSigner.InsertSignature(pdfHash.RandomID, pdfSignature).SaveToDisk(Output(pdf, "-remote-signed"));

// 3. Office document signed on the server with the certificate.
string serverDocx = Output(docx, "-signed");
File.Copy(docx, serverDocx, true);
OfficeServerSigning.SignFile(serverDocx, cert);

// 4. Office document in two steps: the key holder signs the hash, the signature goes back in.
string remoteDocx = Output(docx, "-remote-signed");
File.Copy(docx, remoteDocx, true);
var docHash = OfficeRemoteSigning.HashFile(certBase64, remoteDocx, null, Path.ChangeExtension(docx, null) + "-hash.xml", "SHA256");
byte[] docSignature = key.SignHash(Convert.FromBase64String(docHash.HashValue), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
OfficeRemoteSigning.SignFile(docHash, certBase64, Convert.ToBase64String(docSignature), "SHA256");

Console.WriteLine("Signed: " + string.Join(", ", Output(pdf, "-signed"), Output(pdf, "-remote-signed"), serverDocx, remoteDocx));
return 0;
