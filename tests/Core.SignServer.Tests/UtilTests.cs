/*
 * Checks the certificate date check and three small helpers: random strings, file reading and
 * saving signed content to disk.
 */
using Core.SignServer.Common;
using Core.SignServer.Util;
using Xunit;

namespace Core.SignServer.Tests
{
    public class UtilTests
    {
        [Fact]
        public void CheckDate_RefusesAnExpiredAndANotYetValidCertificate()
        {
            var checker = new CertificateChecker(Files.Certificate(DateTime.Now.AddYears(-2), DateTime.Now.AddYears(-1)));
            Assert.Equal("Chứng thư số hết hạn, liên hệ để được hỗ trợ.", Assert.Throws<Exception>(() => checker.CheckDate(DateTime.Now)).Message);

            // SetCert swaps the certificate on the same checker.
            checker.SetCert(Files.Certificate(DateTime.Now.AddDays(10), DateTime.Now.AddYears(1)));
            Assert.Equal("Chứng thư số chưa được sử dụng, liên hệ để được hỗ trợ.", Assert.Throws<Exception>(() => checker.CheckDate(DateTime.Now)).Message);

            // The new certificate starts ten days ahead, so a check at eleven days passes without
            // throwing.
            checker.CheckDate(DateTime.Now.AddDays(11));
        }

        [Fact]
        public void RandomString_FileToByteArray_AndSaveToDisk()
        {
            string random = Utils.RandomString(200);
            Assert.Equal(200, random.Length);
            Assert.All(random, c => Assert.InRange(c, 'A', 'Z'));

            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 9, 9, 9, 9 });
            // The file already holds four bytes. Reading back exactly three shows that SaveToDisk
            // replaces the whole file rather than writing over its start.
            new PDFSignedFile { Content = new byte[] { 1, 2, 3 } }.SaveToDisk(path);
            Assert.Equal(new byte[] { 1, 2, 3 }, Utils.FileToByteArray(path));
        }
    }
}
