/*
 * Shared helpers for signing Office packages: fixed signature and object IDs, digest-method URIs,
 * the officeDocument relationship type, a recursive walk that collects parts and relationships to
 * sign, an Office object built from an XML template, a random uppercase string, and a whole-file
 * read. The walk fills two caller-owned lists that OfficeServerSigning.CreateSignatureXml then
 * turns into References.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Core.SignServer.Common
{
    public class Utils
    {
        public static readonly string SignatureID = "idPackageSignature";
        public static readonly string ManifestHashAlgorithmSha1 = "http://www.w3.org/2000/09/xmldsig#sha1";
        public static readonly string ManifestHashAlgorithmSha256 = "http://www.w3.org/2001/04/xmlenc#sha256";
        public static readonly string OfficeObjectID = "idOfficeObject";
        public static readonly string RT_OfficeDocument = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";

        /// <summary>
        /// Adds a selector for this relationship by its Id. For an internal target it also adds the
        /// target part's URI and recurses into that part's relationships, while an external target
        /// adds only the selector.
        /// </summary>
        public static void AddSignableItems(PackageRelationship relationship, List<Uri> partsToSign, List<PackageRelationshipSelector> relationshipsToSign)
        {
            PackageRelationshipSelector relationshipSelector = new PackageRelationshipSelector(relationship.SourceUri, PackageRelationshipSelectorType.Id, relationship.Id);
            relationshipsToSign.Add(relationshipSelector);

            if (relationship.TargetMode == TargetMode.Internal)
            {
                PackagePart part = relationship.Package.GetPart(PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri));
                // Checking partsToSign first stops cycles and keeps a part that is reached twice
                // from being added or walked again.
                if (!partsToSign.Contains(part.Uri))
                {
                    partsToSign.Add(part.Uri);
                    foreach (PackageRelationship childRelationship in part.GetRelationships())
                    {
                        AddSignableItems(childRelationship, partsToSign, relationshipsToSign);
                    }
                }
            }
        }

        public static DataObject CreateOfficeObject(string signatureID, string manifestHashAlgorithm, string signPlaceId, string pathXml)
        {
            XmlDocument officeObject = new XmlDocument();
            XmlDocument xml = new XmlDocument();
            xml.Load(pathXml);

            // The template is a format string where {0} takes the signature ID, {1} the digest URI
            // and {2} the place ID; a template that uses {2} throws FormatException when
            // signPlaceId is blank.
            if (string.IsNullOrWhiteSpace(signPlaceId))
            {
                officeObject.LoadXml(string.Format(xml.OuterXml, signatureID, manifestHashAlgorithm));
            }
            else
            {
                officeObject.LoadXml(string.Format(xml.OuterXml, signatureID, manifestHashAlgorithm, signPlaceId));
            }

            DataObject dataObject = new DataObject();
            dataObject.LoadXml(officeObject.DocumentElement);
            dataObject.Id = OfficeObjectID;

            return dataObject;
        }

        public static string RandomString(int sizeOfString)
        {
            var stringBuilder = new StringBuilder();
            char c;

            for (int i = 0; i < sizeOfString; i++)
            {
                // GetInt32 excludes its upper bound, so each character is in 'A'..'Z' (65 to 90);
                // a size of 0 or less gives an empty string.
                c = Convert.ToChar(RandomNumberGenerator.GetInt32(65, 91));
                stringBuilder.Append(c);
            }

            return stringBuilder.ToString();
        }

        public static byte[] FileToByteArray(string fileName)
        {
            byte[] result = null;

            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);

            // The size comes from FileInfo, so one ReadBytes call reads the whole file; the int
            // cast limits it to files under 2 GB.
            long numbytes = new FileInfo(fileName).Length;
            result = br.ReadBytes((int)numbytes);

            fs.Close();
            br.Close();

            return result;
        }
    }
}
