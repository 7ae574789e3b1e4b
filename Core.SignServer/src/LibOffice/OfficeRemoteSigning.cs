/*
 * Signs an Office package in two phases, with the private key held elsewhere. HashFile and PreSign
 * walk the parts reached from the officeDocument relationships and build the signature XML through
 * OfficeServerSigning.CreateSignatureXml. Its callback keeps the SHA-256 digest of the canonical
 * SignedInfo and returns an empty value, so that digest can be signed remotely as an rsa-sha256
 * hash. SignFile and PostSign rebuild the same SignedInfo from the unchanged file and the same
 * digestAlg, let the callback return the remote signature, and save the signature part. A change
 * to the file between the two phases, or a different digestAlg, changes the part digests, and the
 * signature no longer matches. Every failure is rethrown with a prefix and the original as inner
 * exception.
 */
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
    public class OfficeRemoteSigning
    {
        // Calculate hash of the document (to send to remote signing server)
        public static Dictionary<string, byte[]> PreSign(string filePath, IList<X509Certificate2> chain, string signPlaceId = null, string digestAlg = "")
        {
            try
            {
                // Opened read-only, because PreSign only reads part streams and never saves the
                // XML it builds.
                using (Package package = Package.Open(filePath, FileMode.Open, FileAccess.Read))
                {
                    List<Uri> partsToSign = new List<Uri>();
                    List<PackageRelationshipSelector> relationshipsToSign = new List<PackageRelationshipSelector>();

                    // PostSign repeats the same walk, so both phases reference the same parts in
                    // the same order.
                    foreach (PackageRelationship relationship in package.GetRelationshipsByType(Utils.RT_OfficeDocument))
                    {
                        Utils.AddSignableItems(relationship, partsToSign, relationshipsToSign);
                    }

                    var result = new Dictionary<string, byte[]>();
                    // The digest of the canonical SignedInfo over every part (SHA-256, for its
                    // rsa-sha256 SignatureMethod); digestAlg picks the part digests, as on the server.
                    OfficeServerSigning.CreateSignatureXml(package, partsToSign, relationshipsToSign, chain[0], Utils.SignatureID, OfficeServerSigning.ManifestHashAlgorithm(digestAlg), signPlaceId, signedInfo =>
                    {
                        // CreateSignatureXml calls the callback once with the canonical SignedInfo
                        // bytes, and the digest is stored under the key "hash".
                        result.Add("hash", SHA256.HashData(signedInfo));
                        // The empty value only fills the SignatureValue of an XML that is thrown
                        // away.
                        return new byte[0];
                    });
                    return result;
                }
            }
            catch (Exception ex)
            {
                // This also covers an empty chain, which fails at chain[0], and a missing or
                // non-package file.
                throw new Exception("PreSign failed: " + ex.Message, ex);
            }
        }

        // Attach signature to the document (after signing hash on remote server)
        public static bool PostSign(string filePath, byte[] signature, IList<X509Certificate2> chain, string signPlaceId = null, string digestAlg = "")
        {
            try
            {
                // Opened for writing because the signature part and its relationship go into this
                // same file, and they are saved when the package is disposed.
                using (Package package = Package.Open(filePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    List<Uri> partsToSign = new List<Uri>();
                    List<PackageRelationshipSelector> relationshipsToSign = new List<PackageRelationshipSelector>();
                    foreach (PackageRelationship relationship in package.GetRelationshipsByType(Utils.RT_OfficeDocument))
                    {
                        Utils.AddSignableItems(relationship, partsToSign, relationshipsToSign);
                    }

                    // The SignedInfo that PreSign hashed, with the remote signer's signature as its value.
                    XmlDocument signatureXml = OfficeServerSigning.CreateSignatureXml(package, partsToSign, relationshipsToSign, chain[0], Utils.SignatureID, OfficeServerSigning.ManifestHashAlgorithm(digestAlg), signPlaceId, signedInfo => signature);
                    // Any earlier signature part is replaced rather than kept beside this one.
                    OfficeServerSigning.SaveSignature(package, signatureXml);
                }
                // Success is reported as true, and failures only as exceptions.
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("PostSign failed: " + ex.Message, ex);
            }
        }

        // Sign file using HashObject (with remote signature)
        public static bool SignFile(object hashObject, string certBase64, string signatureBase64, string digestAlg)
        {
            try
            {
                // Decoding comes first, so a malformed base64 signature fails before the package
                // is opened.
                byte[] signature = Convert.FromBase64String(signatureBase64);

                // Anything that is not a HashObject casts to null and is rejected the same way as
                // an empty path.
                HashObject hashObj = hashObject as HashObject;
                if (hashObj == null || string.IsNullOrEmpty(hashObj.FilePath))
                {
                    throw new ArgumentException("Invalid hashObject or FilePath is null");
                }

                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certBase64));
                List<X509Certificate2> chain = new List<X509Certificate2> { cert };

                // A null signPlaceId adds no Office object. That object lies outside SignedInfo,
                // so leaving it out does not change what was hashed.
                return PostSign(hashObj.FilePath, signature, chain, null, digestAlg);
            }
            catch (Exception ex)
            {
                throw new Exception("SignFile failed: " + ex.Message, ex);
            }
        }

        // Hash file and optionally save to XML
        public static HashObject HashFile(string certBase64, string filePath, string signPlaceId, string pathFileXml, string digestAlg)
        {
            try
            {
                // The certificate only fills KeyInfo and the optional XML, and a malformed base64
                // or DER value fails here.
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certBase64));
                List<X509Certificate2> chain = new List<X509Certificate2> { cert };

                // The digest depends on digestAlg, which picks the part digests, but not on the
                // certificate, which goes only into KeyInfo.
                var result = PreSign(filePath, chain, signPlaceId, digestAlg);
                HashObject hashObj = new HashObject
                {
                    FilePath = filePath,
                    HashValue = result.ContainsKey("hash") ? Convert.ToBase64String(result["hash"]) : null
                };

                // Optional: Save to XML
                if (!string.IsNullOrEmpty(pathFileXml) && hashObj.HashValue != null)
                {
                    // The base64 digest is decoded back to raw bytes, and SaveHashToXml encodes it
                    // again.
                    byte[] hashBytes = Convert.FromBase64String(hashObj.HashValue);
                    SaveHashToXml(pathFileXml, hashBytes, cert, digestAlg);
                }

                return hashObj;
            }
            catch (Exception ex)
            {
                throw new Exception("HashFile failed: " + ex.Message, ex);
            }
        }

        // Optional: Save HashObject and certificate info to XML
        private static void SaveHashToXml(string xmlPath, byte[] hash, X509Certificate2 cert, string digestAlg)
        {
            try
            {
                // Builds SignatureInfo with Hash (base64 digest), Algorithm (digestAlg as passed,
                // possibly empty) and Certificate (base64 DER).
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("SignatureInfo");

                XmlElement hashElem = doc.CreateElement("Hash");
                hashElem.InnerText = Convert.ToBase64String(hash);
                root.AppendChild(hashElem);

                XmlElement algElem = doc.CreateElement("Algorithm");
                algElem.InnerText = digestAlg;
                root.AppendChild(algElem);

                XmlElement certElem = doc.CreateElement("Certificate");
                certElem.InnerText = Convert.ToBase64String(cert.RawData);
                root.AppendChild(certElem);

                doc.AppendChild(root);
                // Save replaces any file already at xmlPath. An error here is swallowed, so
                // HashFile still returns its HashObject.
                doc.Save(xmlPath);
            }
            catch (Exception)
            {
                // Ignore errors (optional output)
            }
        }
    }
}
