/*
 * Signs a PDF in two passes, so the private key can sit outside this code. CreateHash writes a
 * copy of the document with a visible but empty signature field to a temp file. It digests the
 * bytes the signature will cover and returns that digest together with a hash of the CMS
 * authenticated attributes built on it. An outside party signs the second hash with RSA.
 * InsertSignature then rebuilds the same CMS from the saved digest, adds the signature value and
 * writes it as hex into the reserved gap. The two hash fields must always change together.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.io;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using com.itextpdf.text.pdf.security;
using System.Reflection;
using Core.SignServer.Util;
using Core.SignServer.Common;
using Core.SignServer.Exceptions;
using System.Text;

namespace Core.SignServer.LibPdf
{
    public class PdfSignature
    {
        /// <summary>
        /// Base64-encoded image bytes that CreateEmptySignature decodes and stamps on the signature
        /// appearance.
        /// </summary>
        private const string VALID_IMG = "iVBORw0KGgoAAAANSUhEUgAAADAAAAAwCAYAAABXAvmHAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAABqRJREFUeNrsWX1MU1cUP+17bV8LbfkQlLEZTDOmohOFGaMwE5gOxZlsc//41xIzExMMpkQCkSxZ4qKxMSEhcXFz2ZZt2ZzLNqdRo5CREfET3dgU50SFBcP4EEpp30f7XnfOK8WCpbR8zoSbnL737rv3vt/v3HPOPfdW4/f74VkuWnjGyxyBOQKTLCz9fNL43qwBOPHVF+GqF6EYUW5H6nv+iPS/nIF9FqvlfmJy0i28fz+qGfgfhdIKs9Wyf9u77wCj1cLxz777YKDfKWP9hxF9QFGUWZMR4C3mA5vffgO8IoDAK1CM91i3n95FJODHgWZLguDjzfEHNr21BVitDtxOQRWthgWqM8XHHcA29rFnwK/Mivg1qunujVPBFwPDIPhBEWRZVoXuWVYPRW9uBlOc6TC2LQlPQFZmXPyKH3769pu9COzQ61uLUNukeQTvlYfb0D3NhI7hYMOWjcBxXA3C3TXrPkBB4+fvj9sJ/AYEzzB6cA8END+6rc8ng8clgN5ggsItG8DAcUcQ8o5RBOQZEz+azukfTtiNaBIFxa8BS2YzICB435h9fD6fSoJDEmvX54NOpzuGsK3DYZSmayaKRqOBs6d+LDWajIcLigrQNAzgQc0ryvhhHHnAoJPMSws6vR68Xm8KVjtVAjK9nQHwF06fIvDVr25cDww6pxu1Gg34YBEFAZouXwKPx12Fj/dCZkAe46MAdefOLhxynI8Kiza1T2TNI/C1586UckauOq8wD3QsaT528DeuXgae56tCFzbVB4JhK1TI9hB8sVarbXs5d1kF2l0bPu+g+nDtxxJyxLpzZ0oMnKF6bcG6IYcV0AR8UY/h8XigKQz44RkYbUKk+Ybauq0I/mRufi48n5EGiSlJ0Fh36Vj9hfNMfmHhx9HMBGm+obaWwNesWb9GjfOeQTEmzUuiCM03mnBlfhp8yDogD4sfyTTU1W1lGObkqrWrwGpJgN5Hg6rDrc5/BR1IdxTf76RVNLTfaKH3DXW1JXqDvob60YLEu0TwoeYj9QsVATXf3HR9TPBPmxCCv1hfv03LaE+uWL0CLBYrDOJ0C7yEDicieA5y1+VgTNYfvVj/SwmZx1hmg+93EfjcvNwhhxVjMhsewf/x200QBKFq3GQuCP5KQwOBP5GN4OMtZhW8Vwp8lK4eFy3tBli5JptI1Fxu+LVktE/QM9bvwpk6ko3tGMptBgKajwX87eZmctzKSOCfEFB8cL2xcTuBX56bBUaTKeBoklddYIJCzxT6tFoWVqxerpK41thYqihDbfCKzzsJPL1nGVZt7/OOHCeS8LwH7tz6E0RRBX8wqi3lzStXt6PDfr0sZylwxrjAdEvhNUaa9AxK6KAsLM/JIhLVN65ctVNyhuPsZHXs0axVSwKJmUuKSfNo6/B3Sws5blTgh6MQxflFNhtoZB3wzuiiBI85isHIQNbKxXDr5p3Dv1+7ziD4Q0uzF6PDo8MOSDFFG68kwYPWeyBJUtTgQwl82tPTk6fXGwIxNJoiB3yHSCzNzoR7LfcPLXoxQ7V5jytG8GhibQ/uE4mYwA8TyFyy5PO7LS05GLpK0tLTo+9NJHxe0CMJ20s2NUXmY4zz5B/tbW10jRn8k4UMNWnLzNzdevcupbol89PSYhrE55pYLkVZZkd7O10nBH4EASoZNtvuh62tKol5qanqSjpdhcB3dnRMCnzYZG5hRsbu9ocPZVxJS5NTUqaFBIHv6uycNPgxc6H0hS/s6Wj/B5SurtKkeclTSkJG8N1dXXiVK/E7B+k7kycQJp1ekP7cns6OR9Db3V2akJQ0JSToO4+7e+hajuM7ZHny+5CI+4HUBfP3dHX+K/f19tqtCQmTIkFg+x/3qeBxXIciT80matwdWXLqvLLerh7o7+uzm62WCZEgsM5+J21dy3E8x1TuAKPaEycmJ5X19T6GgX6nPd5sjokEZaYu5wBdy3Ecx1Tvv9ngqcR4xZpoLXP2OTFDddlN8aaoSBB4t8utgsf+DmUa9t5s8EPRFLPVXOZyumQEtdcYZ4xIgsb0uD20OpdjP0e035gWEwotcfFx5e5Bt4zgKjiOC0tCTSkws8QFsRzbO6bz2IYNno3GUlD7lbybx/RXqNBz+hEk6NRN5EUVPLZzxDr2hAj4JzC9nNFQKfCiLAniPjpoIg4EXhK9Knh87/Ar039gFpMPjC56g66KAEuitI9lGfUck8Bj/bTZ/JT/Q6PTs1W4e/sLN+zq4Rc+fzmT//ho5v6pnyMwR2COwKyW/wQYAMgN/37otPaaAAAAAElFTkSuQmCC";
        /// <summary>
        /// Upper-case name such as SHA256, used by iText's PdfPKCS7 and DigestAlgorithms and
        /// reported to callers; UpdateAlgoByName always sets it together with _hashAlgorithm.
        /// </summary>
        private string _hashAlgorithmName;
        private HashAlgorithm _hashAlgorithm { get; set; }
        private readonly string _signAlgo = "RSA";

        /// <summary>
        /// A null or empty name leaves the choice to CreateHash, which then takes it from the
        /// certificate.
        /// </summary>
        public PdfSignature(string hashAlgorithm = null)
        {
            if (!String.IsNullOrEmpty(hashAlgorithm))
            {
                UpdateAlgoByName(hashAlgorithm);
            }
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Any exception, including one from a null certificate, is caught and leaves the current
        /// algorithm unchanged.
        /// </summary>
        public void UpdateAlgoByCert(X509Certificate2 cert)
        {
            try
            {
                UpdateAlgoByName(cert.SignatureAlgorithm.FriendlyName);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Matches by substring on the lower-cased name: sha256RSA becomes sha256rsa and selects
        /// SHA256. A name that holds none of the three listed strings, such as md5RSA, selects
        /// SHA1. Null or empty input changes nothing.
        /// </summary>
        private void UpdateAlgoByName(string hashName)
        {
            hashName = hashName?.ToLowerInvariant();
            if (!String.IsNullOrEmpty(hashName))
            {
                if (hashName.Contains("sha256"))
                {
                    _hashAlgorithmName = "SHA256";
                    _hashAlgorithm = SHA256.Create();
                    return;
                }
                else if (hashName.Contains("sha512"))
                {
                    _hashAlgorithmName = "SHA512";
                    _hashAlgorithm = SHA512.Create();
                    return;
                }
                else if (hashName.Contains("sha384"))
                {
                    _hashAlgorithmName = "SHA384";
                    _hashAlgorithm = SHA384.Create();
                    return;
                }
                _hashAlgorithmName = "SHA1";
                _hashAlgorithm = SHA1.Create();
            }
        }

        /// <summary>
        /// Phase one of signing. tempFile receives the prepared PDF and must survive until
        /// InsertSignature runs. In the result, ForSave is the document digest to keep and ForSign
        /// is the hash to sign. A null sigInfo is replaced by the defaults.
        /// </summary>
        public Dictionary<string, byte[]> CreateHash(byte[] sourceContent, string tempFile,
            string fieldName, X509Certificate2 cert, SignatureInfo sigInfo, DateTime signDate, string companyName, 
            out string hashAlgorithmName)
        {
            if (_hashAlgorithm == null) {
                UpdateAlgoByCert(cert);
            }
            hashAlgorithmName = _hashAlgorithmName;

            if (sourceContent == null)
            {
                throw new Exception("Source data is null");
            }
            if (string.IsNullOrEmpty(tempFile))
            {
                throw new Exception("Temp path is null or empty");
            }
            if (string.IsNullOrEmpty(fieldName))
            {
                throw new Exception("Field name is null or empty");
            }
            if (cert == null)
            {
                throw new Exception("Selected certificate is null");
            }
            if (sigInfo == null)
            {
                sigInfo = new SignatureInfo();
            }


            CreateEmptySignature(sourceContent, tempFile, fieldName, cert, sigInfo, signDate, companyName);

            Dictionary<string, byte[]> dict = PreSign(tempFile, fieldName, new List<X509Certificate2>() { cert }, signDate);

            return dict;
        }

        /// <summary>
        /// Writes to tempFile an incremental update of sourceContent that adds the named visible
        /// field. It draws the custom text, border and image on layer 2 and leaves a zero-filled
        /// /Contents placeholder.
        /// </summary>
        private void CreateEmptySignature(byte[] sourceContent, string tempFile, 
            string fieldName, X509Certificate2 cert, SignatureInfo sigInfo, DateTime signDate, string companyName)
        {
            PdfStamper stp;

            PdfReader reader = new PdfReader(sourceContent);
            FileStream tempFs = null;

            try
            {
                tempFs = new FileStream(tempFile, FileMode.Create, FileAccess.Write);
            }
            catch (Exception e)
            {
                reader.Close();
                throw e;
            }
            
            try
            {
                // Append mode (the last argument, true) keeps the original bytes and any earlier
                // signatures; '\0' keeps the source's PDF version.
                stp = PdfStamper.CreateSignature(reader, tempFs, '\0', null, true);
            }
            catch (Exception e)
            {
                reader.Close();
                tempFs.Close();
                throw e;
            }
            PdfSignatureAppearance sap = stp.SignatureAppearance;
            sap.SignDate = signDate;
            sap.Reason = sigInfo.reason;
            sap.Contact = sigInfo.contact;
            sap.Location = sigInfo.location;
            // iText 5 draws only layers n0 and n2 by default; this package needs it said, or it
            // adds the "?" and "Signature Not Verified" layers to the stamp.
            sap.Acro6Layers = true;

            try
            {
                // The rectangle is given by its corners in page user space: the defaults 0, 0,
                // 200, 50 give a box from (0,0) to (200,50) on pageNum. An ArgumentException is
                // rethrown as DuplicateSignatureException after both handles are closed.
                sap.SetVisibleSignature(new Rectangle(sigInfo.visibleX, sigInfo.visibleY, sigInfo.visibleWidth + sigInfo.visibleX, sigInfo.visibleHeight + sigInfo.visibleY), sigInfo.pageNum, fieldName);
            }
            catch(ArgumentException e)
            {
                reader.Close();
                tempFs.Close();
                throw new DuplicateSignatureException(e);
            }

            #region Xử lý hiển thị thông tin ký số
            Org.BouncyCastle.X509.X509Certificate objX509Certificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.RawData);
            
            var bf = BaseFont.CreateFont(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "times.ttf"), "Identity-H", false);
            Font font = new Font(bf, 10, Font.NORMAL, BaseColor.RED);
            Font font2 = new Font(bf, 11, Font.NORMAL, BaseColor.BLACK);
            PdfTemplate template = sap.GetLayer(2);

            string txt;
            // When companyName is exactly KH, the signer shown is the subject CN from the
            // certificate; any other value is printed as the signer. The two leading newlines keep
            // the first line free for the Signature Valid phrase, which is drawn over the same
            // area.
            if (companyName == "KH")
            {
                txt = Environment.NewLine + Environment.NewLine + sigInfo.signerLabel + ": " + CertificateInfo.GetSubjectFields(objX509Certificate).GetField("CN")
                    + Environment.NewLine + $"{sigInfo.signDateLabel}: {signDate:dd/MM/yyyy}";
            }
            else
            {
                txt = Environment.NewLine + Environment.NewLine + sigInfo.signerLabel + ": " + companyName
                    + Environment.NewLine + $"{sigInfo.signDateLabel}: {signDate:dd/MM/yyyy}";
            }

            float fontSize = 0;
            float padding = 5f;
            // For a 200 x 50 box the text area runs from (5,4) to (195,45), which is 190 wide and
            // 41 high.
            Rectangle area = new Rectangle(padding, 4, sap.Rect.Width - padding, sap.Rect.Height - padding);

            // This branch always runs because fontSize starts at 0. FitText returns the largest
            // size, up to 10, at which txt fits a rectangle the size of the area, and both columns
            // then use that size as their leading.
            if (fontSize <= 0)
            {
                Rectangle sigRect = new Rectangle(area.Width, area.Height);
                fontSize = ColumnText.FitText(font, txt, sigRect, 10, sap.RunDirection);
            }

            ColumnText ct2 = new ColumnText(template);
            ct2.RunDirection = sap.RunDirection;
            ct2.SetSimpleColumn(new Phrase("Signature Valid", font2), area.Left, area.Bottom, area.Right, area.Top, fontSize, Element.ALIGN_LEFT);
            ct2.Go();
            ColumnText ct = new ColumnText(template);
            ct.RunDirection = sap.RunDirection;
            ct.SetSimpleColumn(new Phrase(txt, font), area.Left, area.Bottom, area.Right, area.Top, fontSize, Element.ALIGN_LEFT);
            ct.Go();

            sap.GetAppearance();

            Rectangle rect = sap.Rect;

            //draw the border
            #region border
            template.SetRGBColorStroke(255, 0, 0);
            template.SetLineWidth(1f);
            template.Rectangle(rect.Left, rect.Bottom, rect.Width, rect.Height);
            template.Stroke();
            #endregion

            #region image
            PdfGState gState = new PdfGState();
            gState.FillOpacity = 0.6f;
            template.SetGState(gState);


            // Show a small icon for the valid checkmark
            var img = iTextSharp.text.Image.GetInstance(Convert.FromBase64String(VALID_IMG));
            // The image is scaled proportionally to fit 50 x 35, drawn at the 60% opacity set by
            // the GState above, with its lower-left corner at (2,30).
            img.ScaleToFit(50, 35);
            img.SetAbsolutePosition(2, 30);
            template.AddImage(img);
            #endregion
            #endregion

            // The blank container writes no signature. SignExternalContainer reserves 8192 bytes
            // for /Contents as hex zeros inside angle brackets and fixes the ByteRange around
            // them, so the final CMS from InsertSignature must fit in 8192 bytes.
            ExternalBlankSignatureContainer external = new ExternalBlankSignatureContainer(PdfName.ADOBE_PPKLITE, PdfName.ADBE_PKCS7_DETACHED);
            MakeSignature.SignExternalContainer(sap, external, 8192);

            try
            {
                reader.Close();
                tempFs.Close();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Digests the bytes the ByteRange covers, then hashes the CMS authenticated attributes
        /// built on that digest. PdfPKCS7 receives only the certificate chain and no private key.
        /// </summary>
        private Dictionary<string, byte[]> PreSign(string tempFile, string fieldName,
            IList<X509Certificate2> chain, DateTime signDate)
        {
            PdfReader reader = new PdfReader(tempFile);

            PdfDictionary signatureDictionary = reader.AcroFields.GetSignatureDictionary(fieldName);
            if (signatureDictionary == null)
            {
                reader.Close();
                throw new Exception("No field");
            }

            #region Setting reference parameter
            PdfArray byteRange = signatureDictionary.GetAsArray(PdfName.BYTERANGE);
            long[] gaps = byteRange.AsLongArray();
            #endregion

            // Only one excluded gap is supported: the ByteRange must read [0, gap start, gap end,
            // tail length].
            if (byteRange.Size != 4 || gaps[0] != 0)
            {
                reader.Close();
                throw new Exception("PreSign: Single exclusion space supported");
            }
            IList<Org.BouncyCastle.X509.X509Certificate> chainCer = new List<Org.BouncyCastle.X509.X509Certificate>();

            Org.BouncyCastle.X509.X509CertificateParser cp = new Org.BouncyCastle.X509.X509CertificateParser();
            foreach (X509Certificate2 x509 in chain)
            {
                Org.BouncyCastle.X509.X509Certificate cert = cp.ReadCertificate(x509.RawData);
                if (cert != null)
                    chainCer.Add(cert);
            }

            // Reads the two covered spans back to back, skipping the /Contents gap.
            IRandomAccessSource readerSource = reader.SafeFile.CreateSourceView();
            RASInputStream raSource = new RASInputStream(new RandomAccessSourceFactory().CreateRanged(readerSource, gaps));

            var pkcs7 = new PdfPKCS7(null, chainCer.ToArray(), _hashAlgorithmName, false);
            pkcs7.SignDate = signDate;
            var hash = DigestAlgorithms.Digest(raSource, _hashAlgorithmName);
            // InsertSignature must rebuild these attributes from the same digest, chain, algorithm
            // and sign date, or the outside signature will not match them.
            var authenticatedAttributes = pkcs7.getAuthenticatedAttributeBytes(hash, null, null, CryptoStandard.CMS);
            // Hashed once more because the signer's SignHash takes a digest; this result is the
            // ForSign value.
            var extSignature = _hashAlgorithm.ComputeHash(authenticatedAttributes);
            reader.Close();
            return new Dictionary<string, byte[]>()
            {
                { "ForSave", hash },
                { "ForSign", extSignature }
            };
        }

        /// <summary>
        /// Phase two of signing. hash must be the ForSave digest from phase one, and its length
        /// selects the algorithm: for example, 32 bytes selects SHA256.
        /// </summary>
        public PDFSignedFile InsertSignature(byte[] tempContent, byte[] hash, byte[] signature, 
            IList<X509Certificate2> chain, DateTime signDate, string fieldName)
        {
            try
            {
                PdfReader reader = new PdfReader(tempContent);

                string hashName = GetHashAlgorithmNameFromDigest(hash);
                UpdateAlgoByName(hashName);

                AcroFields fields = reader.AcroFields;

                PdfDictionary signatureDictionary = fields.GetSignatureDictionary(fieldName);
                if (signatureDictionary == null)
                    throw new Exception("No field");

                // Fails unless the ByteRange of this field reaches the end of the file.
                if (!fields.SignatureCoversWholeDocument(fieldName))
                    throw new Exception("Not the last signature");

                #region Set reference parameter
                PdfArray byteRange = signatureDictionary.GetAsArray(PdfName.BYTERANGE);
                long[] gaps = byteRange.AsLongArray();

                if (byteRange.Size != 4 || gaps[0] != 0)
                    throw new DocumentException("Single exclusion space supported");
                #endregion

                IList<Org.BouncyCastle.X509.X509Certificate> chainCer = new List<Org.BouncyCastle.X509.X509Certificate>();

                Org.BouncyCastle.X509.X509CertificateParser cp = new Org.BouncyCastle.X509.X509CertificateParser();
                foreach (X509Certificate2 x509 in chain)
                {
                    Org.BouncyCastle.X509.X509Certificate cert = cp.ReadCertificate(x509.RawData);
                    if (cert != null)
                        chainCer.Add(cert);
                }

                IRandomAccessSource readerSource = reader.SafeFile.CreateSourceView();

                var pk7 = new PdfPKCS7(null, chainCer.ToArray(), _hashAlgorithmName, false);
                pk7.SignDate = signDate;
                pk7.SetExternalDigest(signature, null, _signAlgo);

                // Rebuilds the attributes from hash as PreSign did, then wraps them with the chain
                // and the signature into DER-encoded CMS.
                var encodedSig = pk7.GetEncodedPKCS7(hash, null, null, null, CryptoStandard.CMS);

                // The gap includes both angle brackets, hence the minus 2, and each byte takes two
                // hex digits. For example, gaps [0, 1000, 17386, n] give 16384 digits, which is
                // 8192 bytes.
                int spaceAvailable = (int)(gaps[2] - gaps[1]) - 2;
                if ((spaceAvailable & 1) != 0)
                    throw new DocumentException("Gap is not a mutiple of 2");
                spaceAvailable /= 2;
                if (spaceAvailable < encodedSig.Length)
                    throw new DocumentException("Not enough space");

                MemoryStream result = new MemoryStream();

                // Copies everything up to and including the opening bracket, which is gaps[1] + 1
                // bytes.
                StreamUtil.CopyBytes(readerSource, 0, gaps[1] + 1, result);

                var paddingWithPrefixLength = new ByteBuffer(spaceAvailable * 2);

                foreach (byte bt in encodedSig)
                    paddingWithPrefixLength.AppendHex(bt);

                // Hex zeros fill the rest of the gap, so the file length and the ByteRange offsets
                // stay exactly as hashed.
                int padding = (spaceAvailable - encodedSig.Length) * 2;
                for (int i = 0; i < padding; i++)
                    paddingWithPrefixLength.Append((byte)'0');

                paddingWithPrefixLength.WriteTo(result);

                // Copies from the closing bracket, one byte before gaps[2], through the gaps[3]
                // tail bytes.
                StreamUtil.CopyBytes(readerSource, gaps[2] - 1, gaps[3] + 1, result);

                result.Close();
                paddingWithPrefixLength.Close();
                reader.Close();

                var pdfFile = new PDFSignedFile();
                pdfFile.Content = result.ToArray();

                return pdfFile;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Phase two has only the digest, so its byte length is used to recover the algorithm. This
        /// must match the algorithm chosen in phase one, and any unlisted length falls back to
        /// sha1.
        /// </summary>
        private string GetHashAlgorithmNameFromDigest(byte[] digest)
        {
            switch (digest.Length)
            {
                case 20: //sha1
                    return "sha1";
                case 32: //sha256
                    return "sha256";
                case 48: //sha384
                    return "sha384";
                case 64: //sha512
                    return "sha512";
                default: //sha1
                    return "sha1";
            }
        }
    }
}
