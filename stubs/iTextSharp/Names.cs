// Stand-in for the iText 5 spellings of members that iTextSharp.LGPLv2.Core has under .NET names;
// each hands on to the package's own member. PdfSignature.cs imports this namespace.
using iTextSharp.text;
using iTextSharp.text.io;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;

namespace com.itextpdf.text.pdf.security
{
    public static class ITextSharp5Names
    {
        extension(PdfName)
        {
            public static PdfName ADOBE_PPKLITE => PdfName.AdobePpklite;
            public static PdfName ADBE_PKCS7_DETACHED => PdfName.AdbePkcs7Detached;
            public static PdfName BYTERANGE => PdfName.Byterange;
        }

        extension(BaseColor)
        {
            public static BaseColor RED => BaseColor.Red;
            public static BaseColor BLACK => BaseColor.Black;
        }

        extension(CryptoStandard)
        {
            public static CryptoStandard CMS => CryptoStandard.Cms;
        }

        extension(ColumnText)
        {
            public static float FitText(Font font, string text, Rectangle rect, float maxFontSize, int runDirection)
            {
                return PdfSignatureAppearance.FitText(font, text, rect, maxFontSize, runDirection);
            }
        }

        extension(PdfTemplate template)
        {
            public void SetRGBColorStroke(int red, int green, int blue)
            {
                template.SetRgbColorStroke(red, green, blue);
            }
        }

        extension(PdfArray array)
        {
            public long[] AsLongArray()
            {
                return array.ArrayList.Select(item => ((PdfNumber)item).LongValue).ToArray();
            }
        }

        extension(RandomAccessFileOrArray file)
        {
            public IRandomAccessSource CreateSourceView()
            {
                // Read whole, so that no handle on the file outlives the reader.
                var view = new RandomAccessFileOrArray(file);
                view.ReOpen();
                // The whole file is held in memory here, whereas iText 5's source view reads from
                // the file as it is needed.
                byte[] bytes = new byte[view.Length];
                view.ReadFully(bytes);
                view.Close();
                return new ArraySource(bytes);
            }
        }
    }
}
