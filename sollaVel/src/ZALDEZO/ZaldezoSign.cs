/*
 * Builds and signs the XML submissions. GetHoSoZALDEZO and GetHoSoDKLD turn caller data into
 * object graphs and return them serialized as UTF-8 XML bytes, and TaoGiaoDichToKhai builds the
 * matching backtick-separated metadata line. Sign_Enveloped_BH signs a loaded document in one step
 * with a certificate's private key. The v2 path works in two steps: CreateDigest builds the
 * Signature element through ZaldezoSigner and returns the hash of its SignedInfo along with the
 * document text. insertSignature later writes a caller-supplied value into that text's last
 * SignatureValue. The static privateKey is shared by every CreateDigest call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using sollaVel.Utils;
using System.Security.Cryptography.Pkcs;
using System.Xml.Serialization;

namespace sollaVel.ZALDEZO
{
    public class ZaldezoSign
    {

        #region Ký hồ sơ kê khai
        /// <summary>
        /// Signs the whole document with an enveloped XML-DSig signature and places it inside the
        /// node nodeStart/nodeKy. The signed text comes back through xmlSigned, the return value is
        /// an empty string on success, and any exception is rethrown. xmlSigned already holds the
        /// unsigned text if a later step throws.
        /// </summary>
        public static string Sign_Enveloped_BH(XmlDocument document, ref string xmlSigned, X509Certificate2 cert, string nodeKy, string sigId, string sigIdProperty, string nodeStart)
        {
            try
            {

                XmlElement signaturePropertiesElement = null;

                //Gan gia tri mac dinh cho xmlSigned
                xmlSigned = document.OuterXml;

                // The certificate must carry an RSA private key. Without one, privKey is null and
                // ComputeSignature throws.
                RSA privKey = cert.GetRSAPrivateKey();

                document.PreserveWhitespace = true;

                // append nodeKy
                var xpathSignature = String.Format("{0}/{1}", nodeStart, nodeKy);

                XmlNode nodeSignature = GetXmlNode(document, "", xpathSignature);
                // When the target node is missing, it is created with no namespace and appended
                // under the first match of nodeStart. If nodeStart matches nothing, AppendChild is
                // called on null, and that exception is rethrown.
                if (nodeSignature == null)
                {
                    nodeSignature = document.CreateNode(XmlNodeType.Element, nodeKy, null);
                    document.SelectSingleNode(nodeStart).AppendChild(nodeSignature);
                }

                SignedXml signedXml = new SignedXml(document)
                {
                    SigningKey = privKey
                };

                Signature signature = signedXml.Signature;

                signature.Id = sigId;

                Reference reference = new Reference();

                // An empty Uri references the whole document. The enveloped transform removes the
                // Signature element before digesting, so appending the Signature inside the
                // document after ComputeSignature leaves the signed content unchanged.
                reference.Uri = "";

                XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
                reference.AddTransform(env);
                signature.SignedInfo.AddReference(reference);

                // KeyInfo carries the RSA public key value together with the certificate and its
                // subject name, so the key can be read from the signature itself.
                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new RSAKeyValue(privKey));

                KeyInfoX509Data keyInfoData = new KeyInfoX509Data(cert);

                keyInfoData.AddSubjectName(cert.Subject);

                keyInfo.AddClause(keyInfoData);

                signature.KeyInfo = keyInfo;

                // The SignatureProperties block records the signing time in UTC. The format is
                // date, a literal T, time, then a literal Z. The block is added to the Signature
                // as an Object element.
                signaturePropertiesElement = document.CreateElement("SignatureProperties");

                signaturePropertiesElement.SetAttribute("Id", sigIdProperty);

                DataObject dataObject = new DataObject();

                XmlElement signingTimeElement = document.CreateElement("SigningTime", "http://example.org/#signatureProperties");

                signingTimeElement.InnerText = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");

                XmlElement signaturePropertyElement = document.CreateElement("SignatureProperty");

                // Points at the Signature Id. It must match the sigId given to signature.Id
                // above.
                signaturePropertyElement.SetAttribute("Target", "#" + sigId);

                signaturePropertyElement.AppendChild(signingTimeElement);

                signaturePropertiesElement.AppendChild(signaturePropertyElement);

                // SelectNodes(".") returns a node list holding only signaturePropertiesElement,
                // which is the form DataObject.Data takes.
                dataObject.Data = signaturePropertiesElement.SelectNodes(".");

                signature.AddObject(dataObject);

                // The reference digest and signature value are computed here over SignedInfo, so
                // every reference must be added before this call. GetXml then emits the complete
                // Signature element, including KeyInfo and the Object.
                signedXml.ComputeSignature();

                XmlElement xmlDigitalSignature = signedXml.GetXml();

                nodeSignature.AppendChild(xmlDigitalSignature);

                // Read again after appending, so that xmlSigned now contains the Signature.
                xmlSigned = document.OuterXml;

                return "";

            }
            catch (Exception ex)
            {

                throw ex;
            }


        }


        /// <summary>
        /// Binds the prefix HoSo to the namespace name and puts that prefix on every path step.
        /// Example: "Hoso/CKy_Dvi" first becomes "HoSo:Hoso/CKy_Dvi", and the Replace then gives
        /// "HoSo:Hoso/HoSo:CKy_Dvi". When the path has a leading "/", only the Replace adds the
        /// prefixes, giving "/HoSo:Hoso/HoSo:CKy_Dvi".
        /// </summary>
        private static XmlNode GetXmlNode(XmlDocument xDoc, string name, string xPath)
        {
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(xDoc.NameTable);
            nsMgr.AddNamespace("HoSo", name);

            if (!xPath.StartsWith("/"))
            {
                xPath = "HoSo:" + xPath;
            }

            return xDoc.SelectSingleNode(xPath.Replace("/", "/HoSo:"), nsMgr);
        }

        /// <summary>
        /// fileLog is the file name CreateDigest passes to ErrorLog.WriteToErrorLog when a tag is
        /// missing or a step throws.
        /// </summary>
        public static string fileLog = "velraRia_ErrorLog.txt";
        public static string fileLogDebug = "velraRia_DebugLog.txt";
        /// <summary>
        /// Field separator for the TaoGiaoDichToKhai line. Field values must not contain it, or
        /// splitting the line shifts every later field index.
        /// </summary>
        public static string SPLIT_CONTENT_MESSAGE_CHAR = "`";
        public static string NEWLINE_SPLIT_CHAR = "^";

        /// <summary>
        /// Maps ThongTinToChuc into the NoiDung graph and wraps it in a Hoso root with an empty
        /// CKy_Dvi. It then serializes the result with CompressFile.GenerateXML and returns UTF-8
        /// bytes. Any exception yields null instead of being thrown; this includes a null
        /// thongTinToChuc, which fails at the first member read.
        /// </summary>
        public static byte[] GetHoSoZALDEZO(List<BaoHiemDienTuThongTinHoSoFileToKhai> dsToKhai, ThongTinToChuc thongTinToChuc)
        {
            try
            {
                NoiDung noiDung = new NoiDung();

                // The provider code and name are fixed here. TaoGiaoDichToKhai uses the same code
                // "00050" in the file name it builds.
                BaoHiemDienTuThongTinZALDEZO bhxhZaldeZo = new BaoHiemDienTuThongTinZALDEZO
                {
                    MaZALDEZO = "00050",
                    TenZALDEZO = "Công ty Dịch vụ Mẫu",
                };
                noiDung.ThongTinZALDEZO = bhxhZaldeZo;

                BaoHiemDienTuThongTinDonVi donVi = new BaoHiemDienTuThongTinDonVi
                {
                    TenDoiTuong = thongTinToChuc.ten_to_chuc,
                    MaSoBHXH = thongTinToChuc.ma_don_vi,
                    LoaiDoiTuong = "1",
                    MaSoThue = thongTinToChuc.tax_code,
                    NguoiKy = thongTinToChuc.ten_nguoi_ky,
                    DienThoai = thongTinToChuc.dien_thoai,
                    CoQuanQuanLy = thongTinToChuc.ma_cqql
                };
                noiDung.ThongTinDonVi = donVi;

                // dsToKhai is assigned as is, not copied. A null list leaves ToKhais null.
                BaoHiemDienTuThongTinHoSo hoso = new BaoHiemDienTuThongTinHoSo
                {
                    TenThuTuc = thongTinToChuc.ten_thu_tuc,
                    MaThuTuc = thongTinToChuc.ma_thu_tuc,
                    KyKeKhai = thongTinToChuc.ky_ke_khai,
                    NgayLap = thongTinToChuc.ngay_lap,
                    SoLuongFile = thongTinToChuc.so_luong_file,
                    QuyTrinhISO = "",
                    ToKhais = dsToKhai
                };
                noiDung.ThongTinHoSo = hoso;

                Hoso hosoZaldezo = new Hoso();
                hosoZaldezo.CKy_Dvi = "";
                hosoZaldezo.NoiDung = noiDung;

                string xml = CompressFile.GenerateXML(hosoZaldezo);
                return Encoding.UTF8.GetBytes(xml);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Concatenates 18 fields, indexed 0 to 17, each followed by a backtick except the last.
        /// Splitting on the backtick therefore gives exactly 18 parts when no value contains one.
        /// Null members become empty fields. Fields 1 and 2 are always empty, and field 6 is always
        /// "0000".
        /// </summary>
        public static string TaoGiaoDichToKhai(ThongTinToChuc thongTinToChuc)
        {
            string metaData = string.Empty;
            metaData += thongTinToChuc.key + SPLIT_CONTENT_MESSAGE_CHAR; //0. key
            metaData += SPLIT_CONTENT_MESSAGE_CHAR; //1. GDGoc
            metaData += SPLIT_CONTENT_MESSAGE_CHAR; //2. GDCapNhat
            metaData += thongTinToChuc.ma_thu_tuc + SPLIT_CONTENT_MESSAGE_CHAR; //3. ma quy trinh
            metaData += thongTinToChuc.ten_thu_tuc + SPLIT_CONTENT_MESSAGE_CHAR; //4. ten quy trinh
            metaData += thongTinToChuc.ky_ke_khai + SPLIT_CONTENT_MESSAGE_CHAR; //5. ky ke khai
            metaData += "0000" + SPLIT_CONTENT_MESSAGE_CHAR; //6. phuong an
            metaData += thongTinToChuc.so_luong_file + SPLIT_CONTENT_MESSAGE_CHAR; //7. so luong file noi dung ho so
            // Example: key "K1" and ma_thu_tuc "T2" give "00050_K1_T2.xml". A null key gives
            // "00050__T2.xml".
            metaData += string.Format("{0}_{1}_{2}.xml", "00050", thongTinToChuc.key, thongTinToChuc.ma_thu_tuc) + SPLIT_CONTENT_MESSAGE_CHAR; //8. ten file ho so
            metaData += thongTinToChuc.username + SPLIT_CONTENT_MESSAGE_CHAR; //9. ma giao dich
            metaData += thongTinToChuc.to_chuc_id + SPLIT_CONTENT_MESSAGE_CHAR; //10. username ZALDEZO va ID Cua To Chuc
            metaData += thongTinToChuc.ten_to_chuc + SPLIT_CONTENT_MESSAGE_CHAR; //11. ten to chuc
            // Local time formatted with the current culture, so the text layout depends on machine
            // settings.
            metaData += DateTime.Now.ToString() + SPLIT_CONTENT_MESSAGE_CHAR; //12. thoi gian gui ZALDEZO
            // Field 13 is the fixed text ".xml", not a path built from other values.
            metaData += ".xml" + SPLIT_CONTENT_MESSAGE_CHAR; //13. duong dan luu ho so
            metaData += thongTinToChuc.ma_don_vi + SPLIT_CONTENT_MESSAGE_CHAR; //14. ma so bhxh cua to chuc
            metaData += thongTinToChuc.tax_code + SPLIT_CONTENT_MESSAGE_CHAR; //15. ma so thue cua to chuc
            metaData += thongTinToChuc.ma_cqql + SPLIT_CONTENT_MESSAGE_CHAR; //16. ma cqql
            metaData += thongTinToChuc.email; //17. Email NKK

            return metaData;
        }


        #endregion


        #region Ký hồ sơ đăng ký lao động
        /// <summary>
        /// Copies the caller's NoiDungDKLD into a NoiDungDK field by field, attaches dsToKhai, and
        /// serializes a HosoDKLD root. It returns UTF-8 bytes, or null on any exception, such as a
        /// null noiDungDKLD.
        /// </summary>
        public static byte[] GetHoSoDKLD(List<FileToKhai> dsToKhai, NoiDungDKLD noiDungDKLD)
        {
            try
            {
                NoiDungDK noiDung = new NoiDungDK();
                noiDung.TenCoQuan = noiDungDKLD.TenCoQuan;
                noiDung.MaCoQuan = noiDungDKLD.MaCoQuan;
                noiDung.LoaiDoiTuong = noiDungDKLD.LoaiDoiTuong;
                noiDung.TenDoiTuong = noiDungDKLD.TenDoiTuong;
                noiDung.MaSoThue = noiDungDKLD.MaSoThue;
                noiDung.MaSoBHXH = noiDungDKLD.MaSoBHXH;
                noiDung.DienThoai = noiDungDKLD.DienThoai;
                noiDung.Email = noiDungDKLD.Email;
                noiDung.NguoiLienHe = noiDungDKLD.NguoiLienHe;
                noiDung.DiaChi = noiDungDKLD.DiaChi;
                noiDung.DiaChiLienHe = noiDungDKLD.DiaChiLienHe;
                noiDung.DienThoaiLienHe = noiDungDKLD.DienThoaiLienHe;
                noiDung.NgayLap = noiDungDKLD.NgayLap;
                noiDung.NgayDangKy = noiDungDKLD.NgayDangKy;
                noiDung.MaZaldeZo = noiDungDKLD.MaZaldeZo;
                noiDung.TenZaldeZo = noiDungDKLD.TenZaldeZo;
                noiDung.PTNhanKetQua = noiDungDKLD.PTNhanKetQua;
                noiDung.ToKhais = dsToKhai;

                HosoDKLD hosoZaldezo = new HosoDKLD();
                hosoZaldezo.CKy_Dvi = "";
                hosoZaldezo.NoiDung = noiDung;

                string xml = CompressFile.GenerateXML(hosoZaldezo);
                // Renames HosoDKLD to Hoso wherever that text appears, both in the root tags and
                // in any element value containing the string.
                xml = xml.Replace("HosoDKLD", "Hoso");

                return Encoding.UTF8.GetBytes(xml);
            }
            catch (Exception)
            {
                return null;
            }
        }


        #endregion

        #region =============== v2 Ký Xml ===============

        //Assume RSA Private key key
        private static RSACryptoServiceProvider privateKey = null;
        //Public key certificate from a X.509 certificate
        private static CmsSigner signer = null;

        /// <summary>
        /// First step of two-step signing. It builds the Signature inside signatureTag, hashes its
        /// SignedInfo with digestAlg, and sets xmlSigned to the updated document text. It returns
        /// null, leaving xmlSigned unchanged, when a tag is missing, when no SignedInfo exists, or
        /// when any step throws. An unknown digestAlg also returns null, but only after xmlSigned
        /// has been set.
        /// </summary>
        public static byte[] CreateDigest(XmlDocument xmlDocument, ref string xmlSigned, X509Certificate[] chain, string digestAlg, string signingTime, string dataTag, string signatureTag)
        {
            // The key is created on the first call and reused by every later call in the process.
            // It is a fresh 1024-bit RSA key and is not taken from chain.
            if (privateKey == null)
            {


                privateKey = new RSACryptoServiceProvider(1024);
            }
            string dataId = null;

            // The tag checks run only when dataTag is given. With an empty dataTag, dataId stays
            // null and signatureTag is not checked here.
            if (!String.IsNullOrEmpty(dataTag))
            {
                if (xmlDocument.GetElementsByTagName(dataTag) == null || xmlDocument.GetElementsByTagName(dataTag).Count == 0)
                {
                    ErrorLog.WriteToErrorLog(fileLog, "Sign XML Fail: Not found DataTag", "", "Loi ", "");
                    return null;
                }


                if (xmlDocument.GetElementsByTagName(signatureTag) == null || xmlDocument.GetElementsByTagName(signatureTag).Count == 0)
                {
                    ErrorLog.WriteToErrorLog(fileLog, "Sign XML Fail: Not found nodeSign", "", "Loi ", "");
                    return null;
                }

                // Only the first element named dataTag is referenced. Its existing Id is kept when
                // it has a non-blank one.
                XmlNode dataNode = xmlDocument.GetElementsByTagName(dataTag).Item(0);

                dataId = ((XmlElement)dataNode).GetAttribute("Id");

                // When the data element has no Id, it is given one from a new GUID, behind "_" since an
                // Id must not start with a digit, so the Reference can point to it. This changes the
                // document.
                if (dataId == null || dataId.Trim().Length == 0)
                {
                    dataId = "_" + Guid.NewGuid().ToString();
                    ((XmlElement)dataNode).SetAttribute("Id", dataId);
                }
            }

            try
            {
                // chain[0] is the certificate handed to the signer. An empty chain throws here,
                // which ends in the catch and returns null.
                ZaldezoSigner zaldezoSigner = new ZaldezoSigner(privateKey, chain[0]);

                // The returned SignedXml is discarded, and the rest of the method reads the
                // Signature back from xmlDocument.
                zaldezoSigner.getSignatureV2(xmlDocument, signatureTag, signingTime, dataId, digestAlg);

                // These calls run before xmlSigned is captured, so the returned text includes
                // their edits to X509Certificate, SignatureValue, Signature and
                // SignatureProperties.
                SignXmlSynchronous.replace(xmlDocument, "X509Certificate", "\\s+", "");
                SignXmlSynchronous.replace(xmlDocument, "SignatureValue", "\\s+", "");

                SignXmlSynchronous.addId(xmlDocument, "Signature", "sigid");

                SignXmlSynchronous.addXmlns(xmlDocument, "SignatureProperties", "");
                XmlNodeList nodeList = xmlDocument.GetElementsByTagName("SignedInfo");
                if (nodeList.Count != 0)
                {
                    // Count - 1 hashes the last SignedInfo in document order.
                    byte[] digest = GetDigest(nodeList.Item(nodeList.Count - 1), digestAlg);
                    xmlSigned = xmlDocument.OuterXml;
                    return digest;
                }


            }
            catch (Exception e)
            {
                ErrorLog.WriteToErrorLog(fileLog, e.Message, e.StackTrace, "Loi ", "");
            }
            return null;
        }

        /// <summary>
        /// Ham thuc hien thuat toan bam don vi thong diep
        /// </summary>
        /// <returns>Tra ve gia tri da duoc bam</returns>
        private static byte[] GetDigest(XmlNode signedInfoNode, string digestAlgorithm)
        {
            // The SignedInfo is copied into its own document and canonicalized with inclusive C14N
            // without comments. The xsd and xsi namespace declarations are then inserted into its
            // opening tag by text replacement, and the text is hashed as UTF-8. The Replace only
            // acts when the canonical start tag is exactly that string; otherwise the text is
            // hashed unchanged.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(signedInfoNode.OuterXml);

            // Hash the SignedInfo element
            XmlDsigC14NTransform canMethod = new XmlDsigC14NTransform();
            canMethod.LoadInput(doc);
            StreamReader reader = new StreamReader(
                (Stream)canMethod.GetOutput(typeof(Stream)));
            string hashingData = reader.ReadToEnd();
            hashingData = hashingData.Replace("<SignedInfo xmlns=\"http://www.w3.org/2000/09/xmldsig#\">", "<SignedInfo xmlns=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");

            return hashData(Encoding.UTF8.GetBytes(hashingData), digestAlgorithm);

        }
        /// <summary>
        /// Ham bam don vi thong diep
        /// </summary>
        /// <param name="originalData">Don vi thong diep</param>
        /// <param name="algorithm">SHA1 hoac SHA256</param>
        /// <returns>Tra ve gia tri da duoc bam</returns>
        private static byte[] hashData(byte[] originalData, string algorithm)
        {
            // Any algorithm other than the two CONST values leaves hashedData null, and
            // CreateDigest returns that null as its result.
            byte[] hashedData = null;
            if (CONST.HASH_ALGORITHM_SHA1.Equals(algorithm))
            {
                SHA1Managed sha1 = new SHA1Managed();
                hashedData = sha1.ComputeHash(originalData);
            }
            else if (CONST.HASH_ALGORITHM_SHA256.Equals(algorithm))
            {
                SHA256Managed sha256 = new SHA256Managed();
                hashedData = sha256.ComputeHash(originalData);
            }
            return hashedData;
        }

        /// <summary>
        /// Second step of two-step signing. It writes signHash as the text of the last Signature
        /// element's direct SignatureValue child and returns the whole document as UTF-8 bytes. It
        /// throws when there is no Signature element, and returns null when that Signature has no
        /// SignatureValue child.
        /// </summary>
        public static byte[] insertSignature(string xmlSigned, string signHash)
        {
            XmlDocument xmlDocument = new XmlDocument();
            // Whitespace is kept on load, so the document text stays as CreateDigest produced it,
            // apart from the inserted value.
            xmlDocument.PreserveWhitespace = true;
            xmlDocument.LoadXml(xmlSigned);
            XmlNodeList nodes = xmlDocument.GetElementsByTagName("Signature");
            if (nodes.Count == 0)
            {
                throw new Exception("Cannot find Signature element");
            }
            XmlNodeList childNodes = nodes.Item(nodes.Count - 1).ChildNodes;
            XmlNode signatureValueNode = null;
            for (int i = 0; i < childNodes.Count; i++)
            {
                XmlNode node = childNodes.Item(i);
                // Name includes any namespace prefix, so a child written as ds:SignatureValue
                // would not match here.
                if ("SignatureValue".Equals(node.Name))
                {
                    signatureValueNode = node;
                    break;
                }
            }
            if (signatureValueNode != null)
            {
                signatureValueNode.InnerText = signHash;
                // The document's InnerXml covers its whole content, including any XML declaration.
                return Encoding.UTF8.GetBytes(xmlDocument.InnerXml);
            }
            return null;
        }
        /// <summary>
        /// Builds a certificate from base64 text. Invalid base64 or invalid certificate data is
        /// reported on the console and yields null.
        /// </summary>
        public static X509Certificate GetX509Cert(string certBase64)
        {
            try
            {
                X509Certificate x509Cert = new X509Certificate(Convert.FromBase64String(certBase64));
                return x509Cert;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error get Chain cert: " + e.Message);
                return null;
            }

        }

        #endregion
    }

    /// <summary>
    /// Wraps the key and certificate. Each call creates a new ZaldezoSignerCustom for the given
    /// document.
    /// </summary>
    public class ZaldezoSigner
    {
        private RSACryptoServiceProvider privateKey;
        private X509Certificate certificate;
        /// <summary>
        /// Holds the ZaldezoSignerCustom from the latest call; each getSignature or getSignatureV2
        /// call replaces it.
        /// </summary>
        private ZaldezoSignerCustom signer;
        public ZaldezoSigner(RSACryptoServiceProvider privateKey, X509Certificate certificate)
        {
            this.privateKey = privateKey;
            this.certificate = certificate;
        }

        public SignedXml getSignature(XmlDocument document, string digestAlgorithm)
        {
            signer = new ZaldezoSignerCustom(document, privateKey, certificate, digestAlgorithm);

            return signer.signDocument();
        }
        /// <summary>
        /// Passes the signature tag name, signing time and referenced element Id on to
        /// signDocumentV2. CreateDigest calls this with a null dataId when no dataTag is given.
        /// </summary>
        public SignedXml getSignatureV2(XmlDocument document, string signTagName, string signingTime, string dataId, string digestAlgorithm)
        {
            signer = new ZaldezoSignerCustom(document, privateKey, certificate, digestAlgorithm);

            return signer.signDocumentV2(signTagName, signingTime, dataId);
        }
    }
}
