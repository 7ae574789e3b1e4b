/*
 * Runs the two-phase signing of PdfSignature through files in the system temp folder. CreateHash
 * prepares the document and saves key.pdf and key.json (digest, certificate, date and field name),
 * then returns the hash to sign along with its key. InsertSignature(key, signature) later reloads
 * both files, embeds the signature and deletes them. SignFile runs both phases with a local RSA
 * key, while SignToolDefaultLocation stops after phase one and leaves the signing to the caller.
 * The same key must reach both calls, and the temp files must survive between them.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509.Extension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Diagnostics;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto;
using Core.SignServer.Common;

namespace Core.SignServer.LibPdf
{
    public class PdfSigner
    {
        /// <summary>
        /// Signs a file on disk in one call. Only the signer certificate is passed on as the chain,
        /// and the hash algorithm follows the certificate's signature algorithm.
        /// </summary>
        public static PDFSignedFile SignFile(string sourcePath, X509Certificate2 cert,
            SignatureInfo sigInfo, string signFieldName, DateTime signDate, string companyName)
        {
            var chain = Convert.ToBase64String(cert.RawData);

            var sigAlg = cert.SignatureAlgorithm.FriendlyName;

            var hashObject = CreateHash(sourcePath, chain, sigInfo, signFieldName, signDate, companyName, hashAlgorithm: sigAlg);
            var data = Convert.FromBase64String(hashObject.HashValue);
            byte[] signature = null;

            try
            {
                using RSA rsa = cert.GetRSAPrivateKey();

                // The hash is signed as the algorithm that made it.
                signature = rsa.SignHash(data, new HashAlgorithmName(hashObject.HashAlgorithm), RSASignaturePadding.Pkcs1);
            } catch (Exception e)
            {
                // Any failure in the first attempt restarts phase one with SHA-1, because the
                // saved digest and the signature must use the same algorithm. The old temp files
                // are deleted, a new key and hash are made, and the PrivateKey property signs with
                // the OID that CryptoConfig maps from the name.
                try
                {
                    File.Delete(GetTempFilePath(hashObject.RandomID, ".pdf"));
                    File.Delete(GetTempFilePath(hashObject.RandomID, ".json"));
                    sigAlg = "sha1";
                    hashObject = CreateHash(sourcePath, chain, sigInfo, signFieldName, signDate, companyName, hashAlgorithm: sigAlg);
                    data = Convert.FromBase64String(hashObject.HashValue);

                    signature = ((RSACryptoServiceProvider) cert.PrivateKey).SignHash(data, CryptoConfig.MapNameToOID(hashObject.HashAlgorithm));
                } catch (Exception e2)
                {
                    throw e2;
                }
            }

            //Result
            return InsertSignature(hashObject.RandomID, signature);
        }

        /// <summary>
        /// Same flow for content held in memory, but without the SHA-1 retry: a failure to get the
        /// key or to sign propagates to the caller.
        /// </summary>
        public static PDFSignedFile SignFile(byte[] content, X509Certificate2 cert,
            SignatureInfo sigInfo, string signFieldName, DateTime signDate, string companyName)
        {
            var chain = Convert.ToBase64String(cert.RawData);

            var sigAlg = cert.SignatureAlgorithm.FriendlyName;

            var hashObject = CreateHash(content, chain, sigInfo, signFieldName, signDate, companyName, hashAlgorithm: sigAlg);
            var data = Convert.FromBase64String(hashObject.HashValue);

            byte[] signature = null;

            //get private RSA key
            using RSA rsa = cert.GetRSAPrivateKey();
            // The hash is signed as the algorithm that made it.
            signature = rsa.SignHash(data, new HashAlgorithmName(hashObject.HashAlgorithm), RSASignaturePadding.Pkcs1);

            //Result
            return InsertSignature(hashObject.RandomID, signature);
        }

        /// <summary>
        /// Signs the last page in a 200 x 60 box at the lower-left corner and overwrites urlFile
        /// with the result. MST becomes the signature field name, so signing again with an MST
        /// already present as a field fails when the field is placed.
        /// </summary>
        public static void SignDefaultLocation(string urlFile, X509Certificate2 cert, string MST, string companyName)
        {
            PdfReader reader = new PdfReader(urlFile);
            // The page count is read only to target the last page; pages are numbered from 1.
            int pageNumber = reader.NumberOfPages;
            reader.Close();

            SignatureInfo info = new SignatureInfo
            {
                visibleX = 0,
                visibleY = 0,
                visibleWidth = 200,
                visibleHeight = 60,
                pageNum = pageNumber,
                reason = "Ký hợp đồng",
                location = "",
                signerLabel = "Ký bởi",
                signDateLabel = "Ký ngày"
            };

            var result = SignFile(urlFile, cert, info, MST, DateTime.Now, companyName);
            result.SaveToDisk(urlFile);
        }

        /// <summary>
        /// Runs phase one only, so the signing can happen elsewhere. Placement is the same as above
        /// but the box is 70 high. The returned HashObject carries the RandomID needed for
        /// InsertSignature and the source path. A null algorithm lets the certificate choose.
        /// </summary>
        public static HashObject SignToolDefaultLocation(string urlFile, string base64Cert, string MST, string companyName)
        {
            PdfReader reader = new PdfReader(urlFile);
            int pageNumber = reader.NumberOfPages;
            reader.Close();

            SignatureInfo info = new SignatureInfo
            {
                visibleX = 0,
                visibleY = 0,
                visibleWidth = 200,
                visibleHeight = 70,
                pageNum = pageNumber,
                reason = "Ký hợp đồng",
                location = "",
                signerLabel = "Ký bởi",
                signDateLabel = "Ký ngày"
            };

            var result = CreateHash(urlFile, base64Cert, info, MST, DateTime.Now, companyName, null);
            result.FilePath = urlFile;

            return result;
        }

        /// <summary>
        /// Runs phase one and saves what phase two needs. A supplied key is reused as the temp file
        /// name stem, so it must be unique for each signature; otherwise a new GUID is used. Only
        /// ForSign goes back to the caller, while ForSave stays in the JSON file.
        /// </summary>
        public static HashObject CreateHash(byte[] sourceContent, string base64Cert,
            SignatureInfo sigInfo, string signFieldName, DateTime signDate, string companyName, string hashAlgorithm = null, string key = "")
        {
            if (string.IsNullOrEmpty(key))
            {
                key = Guid.NewGuid().ToString();
            }
            string fileName = GetTempFilePath(key, ".pdf");

            PdfSignature pdfSignature = new PdfSignature(hashAlgorithm);

            X509Certificate2 cert;

            try
            {
                // A base64 or certificate parse error is reported with a fixed message.
                cert = new X509Certificate2(Convert.FromBase64String(base64Cert));
            } catch (Exception e)
            {
                throw new Exception("Base64 of certificate is not valid");
            }

            //Process create hash
            string hashAlgorithmName;
            Dictionary<string, byte[]> dict = pdfSignature.CreateHash(sourceContent, fileName, signFieldName, cert, sigInfo, signDate, companyName, out hashAlgorithmName);


            //Init result
            HashObject result = new HashObject
            {
                RandomID = key,
                HashValue = Convert.ToBase64String(dict["ForSign"]),
                HashAlgorithm = hashAlgorithmName
            };

            //Save info for next process
            try
            {
                string tempJson = GetTempFilePath(key, ".json");
                // The date is stored to the second as dd/MM/yyyy HH:mm:ss and read back with the
                // same format in InsertSignature, so fractional seconds are lost.
                string txtContent = Newtonsoft.Json.JsonConvert.SerializeObject(new SavedInfo
                {
                    base64Hash = Convert.ToBase64String(dict["ForSave"]),
                    base64Cert = base64Cert,
                    signDateString = signDate.ToString("dd/MM/yyyy HH:mm:ss"),
                    hashAlgorithmName = hashAlgorithmName,
                    signFieldName = signFieldName
                });

                System.IO.File.WriteAllText(tempJson, txtContent);
            } catch (Exception e)
            {
                throw new Exception("Cannot save signing info");
            }

            return result;
        }

        /// return data (hashArray, key) for create signature
        public static HashObject CreateHash(string sourcePath, string base64Cert,
            SignatureInfo sigInfo, string signFieldName, DateTime signDate, string companyName, string hashAlgorithm = null)
        {
            // A read failure becomes a generic exception; on success the byte overload runs with a
            // new key.
            byte[] sourceContent;

            try
            {
                sourceContent = File.ReadAllBytes(sourcePath);
            }
            catch (Exception e)
            {
                throw new Exception("Cannot read file from source path");
            }

            return CreateHash(sourceContent, base64Cert, sigInfo, signFieldName, signDate, companyName, hashAlgorithm);
        }

        /// return signed pdf byte array
        public static PDFSignedFile InsertSignature(string key, byte[] externalSignature)
        {
            //Get info from saved file
            string fileName = GetTempFilePath(key, ".pdf");
            // Both temp files from the CreateHash call that issued this key must still exist. If
            // either is missing or unreadable, an exception is thrown before any signing happens.
            string jsonPath = GetTempFilePath(key, ".json");

            DateTime signDate;
            byte[] hash;
            X509Certificate2 cert;
            SavedInfo info;

            try
            {
                info = Newtonsoft.Json.JsonConvert.DeserializeObject<SavedInfo>(System.IO.File.ReadAllText(jsonPath));
                hash = Convert.FromBase64String(info.base64Hash);
                signDate = DateTime.ParseExact(info.signDateString, "dd/MM/yyyy HH:mm:ss", null);
                cert = new X509Certificate2(Convert.FromBase64String(info.base64Cert));
            }
            catch (Exception e)
            {
                throw new Exception("Cannot read saved signing info. " + e.Message);
            }

            byte[] tempContent;

            try
            {
                tempContent = File.ReadAllBytes(fileName);
            }
            catch (Exception e)
            {
                throw new Exception("Cannot read temporary pdf file");
            }

            // No algorithm is given here: PdfSignature.InsertSignature derives it from the length
            // of the saved digest.
            PdfSignature pdfSignature = new PdfSignature();

            PDFSignedFile result = pdfSignature.InsertSignature(
                tempContent, hash, externalSignature, new List<X509Certificate2>() { cert }, signDate, info.signFieldName);

            //Delete file after using
            try
            {
                File.Delete(fileName);
                File.Delete(jsonPath);
            } catch (Exception e)
            {
                // The document is signed all the same; a temporary file left behind does not undo that.
            }

            return result;
        }

        /// <summary>
        /// Builds key + extension inside the temp folder. GetFullPath collapses any .. in the key,
        /// so a key such as ../x resolves outside the folder, fails the ordinal prefix check and
        /// throws ArgumentException. The trailing separator makes the prefix test reject sibling
        /// folders whose names only start with the temp folder's name.
        /// </summary>
        private static string GetTempFilePath(string key, string extension)
        {
            string tempDir = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath());
            if (!tempDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                tempDir += System.IO.Path.DirectorySeparatorChar;
            string fullPath = System.IO.Path.GetFullPath(tempDir + key + extension);
            if (!fullPath.StartsWith(tempDir, StringComparison.Ordinal))
                throw new ArgumentException("Invalid key", nameof(key));
            return fullPath;
        }
    }

    /// <summary>
    /// JSON record that CreateHash writes and InsertSignature reads. The property names are the
    /// JSON keys, so renaming one breaks files already written.
    /// </summary>
    public class SavedInfo
    {
        public string base64Hash { get; set; }
        public string base64Cert { get; set; }
        public string signDateString { get; set; }
        public string hashAlgorithmName { get; set; }
        public string signFieldName { get; set; }
    }

    /// <summary>
    /// Placement and text of the visible signature. Coordinates are PDF user-space units from the
    /// page's lower-left corner, and pageNum counts from 1. contact has no default and stays null.
    /// </summary>
    public class SignatureInfo
    {
        public SignatureInfo()
        {
            visibleX = 0;
            visibleY = 0;
            visibleWidth = 200;
            visibleHeight = 50;
            pageNum = 1;

            reason = "Ký chứng từ đính kèm";
            location = "";

            signerLabel = "Ký bởi";
            signDateLabel = "Ký ngày";
        }

        public string reason { get; set; }
        public string contact { get; set; }
        public string location { get; set; }

        public string signerLabel { get; set; }
        public string signDateLabel { get; set; }

        public int pageNum { get; set; }

        public int visibleX { get; set; }
        public int visibleY { get; set; }
        public int visibleWidth { get; set; }
        public int visibleHeight { get; set; }
    }
}
