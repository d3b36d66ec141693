using System;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DDEngine
{
    /// <summary>
    /// Text of PDF files, read with PdfPig.
    /// </summary>
    public class DDCRead : IDisposable
    {
        /// <summary>
        /// The text of every page into Text, the error into Error when the PDF can't be read; stops when bIsThreadRunning is false.
        /// </summary>
        public bool GetTextFromPDF(byte[] PdfData, ref string Text, ref string Error, ref bool bIsThreadRunning)
        {
            bool bIsSuccess = false;
            try
            {
                StringBuilder ObjText = new StringBuilder();
                using (PdfDocument ObjDocument = PdfDocument.Open(PdfData))
                {
                    foreach (Page ObjPage in ObjDocument.GetPages())
                    {
                        // The flag is read through the ref once per page, so a caller clearing its
                        // variable stops the read at the next page. The pages read so far are
                        // still returned, with true.
                        if (!bIsThreadRunning)
                        {
                            break;
                        }
                        // Words are joined by single spaces, one line per page; the page layout is
                        // not kept.
                        ObjText.AppendLine(string.Join(" ", ObjPage.GetWords().Select(w => w.Text)));
                    }
                }
                Text = ObjText.ToString();
                bIsSuccess = true;
            }
            catch (Exception ex)
            {
                // On failure Text keeps whatever the caller passed in.
                Error = ex.Message;
            }
            return bIsSuccess;
        }

        /// <summary>
        /// The class holds no state, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
