using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using DistributionServer;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using XMLManager;
using Xunit;

namespace SysazoDDC.Tests
{
    public class OcrTests
    {
        /// <summary>
        /// The tag the "Secret" text pattern gives a file with one match at risk level 1.
        /// </summary>
        private const string strTags = "<ps><p><n>Secret</n><rl>1</rl><c>1</c><mv>1</mv></p></ps>";

        /// <summary>
        /// A PNG of the text, large black letters on white.
        /// </summary>
        private static byte[] Picture(string Text)
        {
            // 900×160 at 48 points leaves letters large enough for OCR to read.
            using (Bitmap ObjBitmap = new Bitmap(900, 160))
            using (Graphics ObjGraphics = Graphics.FromImage(ObjBitmap))
            using (Font ObjFont = new Font(FontFamily.GenericSansSerif, 48))
            using (MemoryStream ObjStream = new MemoryStream())
            {
                ObjGraphics.Clear(Color.White);
                ObjGraphics.DrawString(Text, ObjFont, Brushes.Black, 20, 40);
                ObjBitmap.Save(ObjStream, ImageFormat.Png);
                return ObjStream.ToArray();
            }
        }

        /// <summary>
        /// A one-page PDF with the text in its text layer, or with only the picture.
        /// </summary>
        private static byte[] Pdf(string Text, byte[] Png)
        {
            PdfDocumentBuilder ObjBuilder = new PdfDocumentBuilder();
            // PdfPig places content in points from the bottom left, so y 700 is near the top of an
            // A4 page.
            PdfPageBuilder ObjPage = ObjBuilder.AddPage(PageSize.A4);
            if (Text != null)
            {
                ObjPage.AddText(Text, 14, new PdfPoint(50, 700), ObjBuilder.AddStandard14Font(Standard14Font.Helvetica));
            }
            if (Png != null)
            {
                // The rectangle is 450×80 points, the same 5.625 ratio as the 900×160 picture, so
                // the text is not distorted.
                ObjPage.AddPng(Png, new PdfRectangle(50, 500, 500, 580));
            }
            return ObjBuilder.Build();
        }

        /// <summary>
        /// A document package of one XML part and one image part.
        /// </summary>
        private static void Package(string FilePath, string Part, string Xml, string Media, byte[] Image)
        {
            // Zip writes the package with its XML part. The archive is then reopened in Update
            // mode to add the image entry.
            TestProfile.Zip(FilePath, Part, Xml);
            using (ZipArchive ObjArchive = ZipFile.Open(FilePath, ZipArchiveMode.Update))
            using (Stream ObjEntry = ObjArchive.CreateEntry(Media).Open())
            {
                ObjEntry.Write(Image, 0, Image.Length);
            }
        }

        [Fact]
        public void ScanReadsPdfTextAndRecordsCorruptPdf()
        {
            // Starts like a PDF but has no body, so reading it must fail and be logged as a
            // failure.
            string strShare = TestProfile.NewShare("ocrpdf", "bad.pdf", "%PDF-1.4 not a document");
            File.WriteAllBytes(strShare + "/text.pdf", Pdf("Project CONFIDENTIAL 4711", null));
            // Holds only a picture; without OCR its text is never read (checked below).
            File.WriteAllBytes(strShare + "/image.pdf", Pdf(null, Picture("CONFIDENTIAL 4711")));
            Profile ObjProfile = TestProfile.New("OcrPdf", new[] { "ocrpdf" }, TestProfile.Text("Secret", "CONFIDENTIAL"));

            new DistributedClassification().StartDistributedServer(ObjProfile, 7);

            Assert.Equal(strTags, TestProfile.Stream(strShare + "/text.pdf", "lp_ddc"));
            Assert.Contains("text.pdf</fp>", TestProfile.Records("OcrPdf"));
            Assert.Equal("", TestProfile.Stream(strShare + "/image.pdf", "lp_ddc"));
            Assert.Equal("", TestProfile.Stream(strShare + "/bad.pdf", "lp_ddc"));
            Assert.Contains(TestProfile.Failures("OcrPdf"), r => r.EndsWith("bad.pdf | File can not be processed"));
        }

        [Fact]
        public void ScanWithOcrReadsTextOfPictures()
        {
            string strShare = TestProfile.NewShare("ocrscan");
            byte[] Png = Picture("CONFIDENTIAL 4711");
            File.WriteAllBytes(strShare + "/scan.png", Png);
            // A picture with no text must yield neither a tag nor a record, even with OCR on.
            File.WriteAllBytes(strShare + "/blank.png", Picture(""));
            File.WriteAllBytes(strShare + "/image.pdf", Pdf(null, Png));
            Package(strShare + "/memo.docx", "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>memo</w:t></w:r></w:p></w:body></w:document>", "word/media/image1.png", Png);
            Package(strShare + "/deck.pptx", "ppt/slides/slide1.xml", "<p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:t>deck</a:t></p:sld>", "ppt/media/image1.png", Png);
            Profile ObjProfile = TestProfile.New("OcrScan", new[] { "ocrscan" }, TestProfile.Text("Secret", "CONFIDENTIAL"));
            // This switch is the only difference from the previous test, where image.pdf stayed
            // untagged.
            ObjProfile.FileMask.OCREnabled = 1;

            new DistributedClassification().StartDistributedServer(ObjProfile, 7);

            foreach (string strName in new[] { "scan.png", "image.pdf", "memo.docx", "deck.pptx" })
            {
                Assert.Equal(strTags, TestProfile.Stream(strShare + "/" + strName, "lp_ddc"));
                Assert.Contains(strName + "</fp>", TestProfile.Records("OcrScan"));
            }
            Assert.Equal("", TestProfile.Stream(strShare + "/blank.png", "lp_ddc"));
            Assert.DoesNotContain("blank.png", TestProfile.Records("OcrScan"));
        }

        [Fact]
        public void ImagesOfDocuments()
        {
            string strFolder = TestProfile.NewShare("ocrdocs");
            byte[] Png = Picture("CONFIDENTIAL");
            // The document part holds no text, so any match can only come from the image.
            Package(strFolder + "/memo.docx", "word/document.xml", "<w:document/>", "word/media/image1.png", Png);
            OCR ObjOCR = new OCR();

            using (FileStream ObjDocx = File.OpenRead(strFolder + "/memo.docx"))
            {
                // The embedded image comes back byte for byte as a MemoryStream.
                Assert.Equal(Png, ((MemoryStream)Assert.Single(ObjOCR.GetImageFromWords(ObjDocx))).ToArray());
            }
            // RTF is not a zip package, and it gives an empty list rather than an exception.
            Assert.Empty(ObjOCR.GetImageFromWords(new MemoryStream(System.Text.Encoding.ASCII.GetBytes("{\\rtf1 plain}"))));
            // A PDF with only a text layer holds no images.
            Assert.Empty(ObjOCR.GetImageFromPDF(new MemoryStream(Pdf("CONFIDENTIAL", null))));
        }
    }
}
