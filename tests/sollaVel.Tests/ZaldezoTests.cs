/*
 * Builds insurance dossier XML and signs it, then checks the signature with SignedXml. A dossier
 * is signed in one of three ways: in a single call with the certificate, in two steps where a
 * digest is signed outside the library and its value is inserted afterwards, or through
 * ZaldezoSigner with a given RSA key. Each signed result is re-parsed with whitespace preserved
 * and verified against the test certificate, and tampering with the content must make verification
 * fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using sollaVel.ZALDEZO;
using Xunit;

namespace sollaVel.Tests
{
    public class ZaldezoTests
    {
        /// <summary>
        /// Shared organization data. TaoGiaoDichToKhai joins these fields with backticks, and key
        /// K1, procedure 600 and the code 00050 combine into the file name 00050_K1_600.xml.
        /// </summary>
        private static readonly ThongTinToChuc ToChuc = new ThongTinToChuc
        {
            ten_to_chuc = "Công ty Ví dụ", ma_don_vi = "TA1234", tax_code = "0101234567", ten_nguoi_ky = "Nguyễn Văn A",
            dien_thoai = "0900000000", ngay_lap = "14/12/2026", so_luong_file = "1", ma_cqql = "01", ma_thu_tuc = "600",
            ten_thu_tuc = "Báo tăng lao động", ky_ke_khai = "12/2026", key = "K1", to_chuc_id = "42", email = "a@example.org", username = "user1"
        };

        private static XmlDocument Dossier()
        {
            var files = new List<BaoHiemDienTuThongTinHoSoFileToKhai>
            {
                new BaoHiemDienTuThongTinHoSoFileToKhai { MaToKhai = "TK1", TenFile = "tk1.xml", LoaiFile = "xml", DoDaiFile = "3", NoiDungFile = "PHg+" }
            };
            var document = new XmlDocument { PreserveWhitespace = true };
            // GetString keeps a leading byte-order mark as a character, and LoadXml would not
            // accept it, so it is trimmed off. PreserveWhitespace keeps the text exactly as built,
            // because signature digests depend on it.
            document.LoadXml(Encoding.UTF8.GetString(ZaldezoSign.GetHoSoZALDEZO(files, ToChuc)).TrimStart('\uFEFF'));
            return document;
        }

        private static XmlDocument Load(string xml)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            return document;
        }

        private static bool Verifies(XmlDocument signed)
        {
            // The last Signature element is checked, so that is the one verified if more than one
            // is present.
            var nodes = signed.GetElementsByTagName("Signature");
            var signedXml = new SignedXml(signed);
            signedXml.LoadXml((XmlElement)nodes[nodes.Count - 1]);
            // Passing true checks only the signature value, without validating the certificate
            // chain.
            return signedXml.CheckSignature(Signer.Cert, true);
        }

        [Fact]
        public void Dossiers_BuildTheDeclarationXmlAndTheMetadataLine()
        {
            var dossier = Dossier();
            Assert.Equal("Hoso", dossier.DocumentElement.Name);
            Assert.Equal("00050", dossier.SelectSingleNode("/Hoso/NoiDung/ThongTinZALDEZO/MaZALDEZO").InnerText);
            Assert.Equal("Công ty Ví dụ", dossier.SelectSingleNode("/Hoso/NoiDung/ThongTinDonVi/TenDoiTuong").InnerText);
            Assert.Equal("TK1", dossier.SelectSingleNode("/Hoso/NoiDung/ThongTinHoSo/ToKhais/FileToKhai/MaToKhai").InnerText);
            Assert.NotNull(dossier.SelectSingleNode("/Hoso/CKy_Dvi"));

            var labour = new XmlDocument();
            labour.LoadXml(Encoding.UTF8.GetString(ZaldezoSign.GetHoSoDKLD(new List<FileToKhai> { new FileToKhai { MaToKhai = "D02" } },
                new NoiDungDKLD { TenCoQuan = "BHXH Quận 1", MaSoThue = "0101234567" })).TrimStart('\uFEFF'));
            Assert.Equal("Hoso", labour.DocumentElement.Name);
            Assert.Equal("BHXH Quận 1", labour.SelectSingleNode("/Hoso/NoiDung/TenCoQuan").InnerText);
            Assert.Equal("D02", labour.SelectSingleNode("/Hoso/NoiDung/ToKhais/FileToKhai/MaToKhai").InnerText);

            string[] fields = ZaldezoSign.TaoGiaoDichToKhai(ToChuc).Split('`');
            // The metadata line has 18 fields; field 12 is not asserted, so only the fields on
            // either side of it are compared.
            Assert.Equal(18, fields.Length);
            Assert.Equal(new[] { "K1", "", "", "600", "Báo tăng lao động", "12/2026", "0000", "1", "00050_K1_600.xml", "user1", "42", "Công ty Ví dụ" }, fields.Take(12));
            Assert.Equal(new[] { ".xml", "TA1234", "0101234567", "01", "a@example.org" }, fields.Skip(13));
        }

        [Fact]
        public void SignEnvelopedBH_SignsTheWholeDossierUnderTheSignatureNode()
        {
            string xmlSigned = null;

            // An empty string means success; the signed text comes back through the ref argument.
            Assert.Equal("", ZaldezoSign.Sign_Enveloped_BH(Dossier(), ref xmlSigned, Signer.Cert, "CKy_Dvi", "sigid", "proid", "Hoso"));

            var signed = Load(xmlSigned);
            Assert.Equal("sigid", ((XmlElement)signed.SelectSingleNode("/Hoso/CKy_Dvi/*[local-name()='Signature']")).GetAttribute("Id"));
            Assert.True(Verifies(signed));
            // Changing content under NoiDung breaks verification, which shows that the signature
            // covers the dossier body.
            signed.SelectSingleNode("/Hoso/NoiDung/ThongTinDonVi/TenDoiTuong").InnerText = "Công ty Khác";
            Assert.False(Verifies(signed));
        }

        [Theory]
        [InlineData("SHA256")]
        [InlineData("SHA1")]
        public void TwoStep_DigestSignedElsewhereAndInserted_Verifies(string digestAlgorithm)
        {
            string xmlSigned = null;
            var dossier = Dossier();

            // CreateDigest returns the hash to sign and leaves an unsigned signature skeleton in
            // xmlSigned. The hash is signed here with RSA, using the OID for the chosen algorithm,
            // and insertSignature fills the base64 value into the skeleton.
            byte[] digest = ZaldezoSign.CreateDigest(dossier, ref xmlSigned, new X509Certificate[] { Signer.Cert }, digestAlgorithm, "2026-12-14T10:00:00Z", "NoiDung", "CKy_Dvi");
            var key = (RSACryptoServiceProvider)Signer.Cert.PrivateKey;
            string signature = Convert.ToBase64String(key.SignHash(digest, CryptoConfig.MapNameToOID(digestAlgorithm)));
            var signed = Load(Encoding.UTF8.GetString(ZaldezoSign.insertSignature(xmlSigned, signature)));

            Assert.True(Verifies(signed));
            // The signature carries Id sigid even though this path passes no Id.
            Assert.NotNull(signed.SelectSingleNode("/Hoso/CKy_Dvi/*[local-name()='Signature'][@Id='sigid']"));
            Assert.Equal("2026-12-14T10:00:00Z", signed.GetElementsByTagName("SigningTime")[0].InnerText);
        }

        [Fact]
        public void TwoStep_WithoutTheDataTag_ReturnsNullAndLogs()
        {
            string xmlSigned = null;
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ZaldezoSign.fileLog);
            // The log is deleted so that the message found belongs to this call.
            File.Delete(log);

            // A data tag that is absent yields null instead of a digest.
            Assert.Null(ZaldezoSign.CreateDigest(Dossier(), ref xmlSigned, new X509Certificate[] { Signer.Cert }, "SHA256", "2026-12-14T10:00:00Z", "KhongCo", "CKy_Dvi"));

            Assert.Contains("Sign XML Fail: Not found DataTag", File.ReadAllText(log));
            // Assert.Throws requires exactly Exception, not a subclass, when there is no signature
            // skeleton to fill.
            Assert.Throws<Exception>(() => ZaldezoSign.insertSignature("<Hoso/>", "AA=="));
        }

        [Fact]
        public void GetSignature_SignsTheWholeDocumentWithTheKeyGiven()
        {
            var dossier = Dossier();

            new ZaldezoSigner((RSACryptoServiceProvider)Signer.Cert.PrivateKey, Signer.Cert).getSignature(dossier, "SHA256");

            // getSignature changes the document in place, so its OuterXml is re-parsed and
            // verified.
            Assert.True(Verifies(Load(dossier.OuterXml)));
        }
    }
}
