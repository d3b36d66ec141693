using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DistributionServer
{
    /// <summary>
    /// Text of images by OCR (the tesseract program) and the images that documents hold.
    /// </summary>
    public class OCR : IDisposable
    {
        private static readonly string[] ImageExtentions = { ".png", ".jpg", ".jpeg", ".jpe", ".bmp", ".gif", ".tif", ".tiff" };

        /// <summary>
        /// The images of every page of the PDF.
        /// </summary>
        public List<Stream> GetImageFromPDF(Stream ObjPdf)
        {
            List<Stream> ObjImages = new List<Stream>();
            // Any failure while opening or reading ends the scan and returns the images gathered
            // so far, possibly none. This method never throws.
            try
            {
                using (PdfDocument ObjDocument = PdfDocument.Open(ObjPdf))
                {
                    foreach (IPdfImage ObjImage in ObjDocument.GetPages().SelectMany(p => p.GetImages()))
                    {
                        byte[] ImageData;
                        // If PdfPig cannot produce a PNG, the image's bytes are taken as stored in
                        // the PDF.
                        if (!ObjImage.TryGetPng(out ImageData))
                        {
                            ImageData = ObjImage.RawMemory.ToArray();
                        }
                        ObjImages.Add(new MemoryStream(ImageData));
                    }
                }
            }
            catch (Exception)
            {
            }
            return ObjImages;
        }

        public List<Stream> GetImageFromWords(Stream ObjDocument)
        {
            return GetImageFromPackage(ObjDocument);
        }

        public List<Stream> GetImageFromSlides(Stream ObjDocument)
        {
            return GetImageFromPackage(ObjDocument);
        }

        public List<Stream> GetImageFromCells(Stream ObjDocument)
        {
            return GetImageFromPackage(ObjDocument);
        }

        public List<Stream> GetImageFromXps(Stream ObjDocument)
        {
            return GetImageFromPackage(ObjDocument);
        }

        /// <summary>
        /// The image parts of an Office Open XML, OpenDocument or XPS package; none for a document that is not a package.
        /// </summary>
        private List<Stream> GetImageFromPackage(Stream ObjDocument)
        {
            List<Stream> ObjImages = new List<Stream>();
            try
            {
                // leaveOpen is true so the caller's stream stays usable after the archive is
                // disposed. A stream that is not a zip throws here and yields an empty list.
                using (ZipArchive ObjArchive = new ZipArchive(ObjDocument, ZipArchiveMode.Read, true))
                {
                    // Entries match by extension regardless of case, so an entry ending ".PNG" is
                    // taken like one ending ".png".
                    foreach (ZipArchiveEntry ObjEntry in ObjArchive.Entries.Where(e => ImageExtentions.Contains(Path.GetExtension(e.FullName), StringComparer.OrdinalIgnoreCase)))
                    {
                        MemoryStream ObjImage = new MemoryStream();
                        using (Stream ObjEntryStream = ObjEntry.Open())
                        {
                            ObjEntryStream.CopyTo(ObjImage);
                        }
                        // Rewound so that consumers read each image from its start.
                        ObjImage.Position = 0;
                        ObjImages.Add(ObjImage);
                    }
                }
            }
            catch (Exception)
            {
            }
            return ObjImages;
        }

        public string OCRTesseract(Stream ObjImage)
        {
            ErrorDetail ObjErrorDetail = new ErrorDetail();
            // For callers that need no error detail. Failures are recorded in a local and dropped.
            return OCRTesseract(ObjImage, ref ObjErrorDetail);
        }

        public string OCRTesseract(Stream ObjImage, ref ErrorDetail ObjErrorDetail)
        {
            string strText = "";
            // GetTempFileName creates an empty file at once. The finally block deletes it whether
            // the copy or the OCR succeeds or fails.
            string strImagePath = Path.GetTempFileName();
            try
            {
                using (FileStream ObjFile = File.Create(strImagePath))
                {
                    // CopyTo starts at the stream's current position, so the caller must rewind a
                    // stream it has already read.
                    ObjImage.CopyTo(ObjFile);
                }
                strText = OCRTesseract(strImagePath, ref ObjErrorDetail);
            }
            catch (Exception ex)
            {
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = ex.Message;
            }
            finally
            {
                File.Delete(strImagePath);
            }
            return strText;
        }

        /// <summary>
        /// The text that tesseract reads in the image file.
        /// </summary>
        public string OCRTesseract(string ImagePath, ref ErrorDetail ObjErrorDetail)
        {
            string strText = "";
            try
            {
                ProcessStartInfo ObjStartInfo = new ProcessStartInfo("tesseract");
                // The path is quoted so that spaces in temp paths survive. With "stdout" as the
                // output base, tesseract writes the text to standard output rather than to a file.
                ObjStartInfo.Arguments = "\"" + new FileInfo(ImagePath).FullName + "\" stdout";
                ObjStartInfo.UseShellExecute = false;
                ObjStartInfo.RedirectStandardOutput = true;
                ObjStartInfo.RedirectStandardError = true;
                // Decoded as UTF-8 so that non-ASCII text is not mangled.
                ObjStartInfo.StandardOutputEncoding = Encoding.UTF8;
                using (Process ObjProcess = Process.Start(ObjStartInfo))
                {
                    // Standard error is drained asynchronously while standard output is read
                    // synchronously. Reading both one after the other could block for good once
                    // tesseract fills the stderr pipe while this side still waits on stdout.
                    System.Threading.Tasks.Task<string> ObjErrorReader = ObjProcess.StandardError.ReadToEndAsync();
                    strText = ObjProcess.StandardOutput.ReadToEnd();
                    string strError = ObjErrorReader.Result;
                    // The process must have exited before ExitCode can be read. The text read so
                    // far is still returned when the exit code is non-zero.
                    ObjProcess.WaitForExit();
                    if (ObjProcess.ExitCode != 0)
                    {
                        ObjErrorDetail.bIsSuccess = false;
                        ObjErrorDetail.strErrorMessage = strError.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = ex.Message;
            }
            return strText;
        }

        public void Dispose()
        {
        }
    }
}
