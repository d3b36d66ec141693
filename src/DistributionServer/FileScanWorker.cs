using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DAL;
using EPocalipse.IFilter;
using Renci.SshNet;
using XMLManager;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        /// <summary>
        /// Classifies the files of one GetSensitive call (ClassifyFile) with the profile's patterns, and keeps the records it writes until they are committed.
        /// </summary>
        private sealed partial class FileScanWorker
        {
            public DistributedClassification gv;
            public string FileServer = "";
            public Profile ObjProfile;
            public int ProfileID;
            public bool bIsFirst;
            public SshClient ObjSshClient;
            public List<Pattern> IRegexProfileCollection;
            public List<Pattern> IStringProfileCollection;
            public List<Pattern> ICaseStringProfileCollection;
            public int iLocalFileCount;
            public string strInterimFileContent = string.Empty;
            public Algorithm ObjAlgo = new Algorithm();

            /// <summary>
            /// The tag string of one file for the profile's patterns, as ClassifyFile computes it; throws when the file can't be read.
            /// </summary>
            public string GetTagsForFile(string FilePath)
            {
                FileInfo objFileInfo = new FileInfo(FilePath);
                string strExtention = objFileInfo.Extension.ToLower();
                ErrorDetail errorDetail = new ErrorDetail();
                // One counter per pattern across the three lists, filled by ReadData.
                int[] iMatchCount = new int[IRegexProfileCollection.Count() + IStringProfileCollection.Count() + ICaseStringProfileCollection.Count()];
                string strContent = "";
                if (strExtention == ".docx" || strExtention == ".docm")
                {
                    // These files are zip packages and only the named part is read. For
                    // spreadsheets that is the shared-string table alone.
                    strContent = gv.ParseData(objFileInfo, "word/document.xml", ref errorDetail);
                }
                else if (strExtention == ".xlsx" || strExtention == ".xlsm")
                {
                    strContent = gv.ParseDataXl(objFileInfo, "xl/sharedStrings.xml", ref errorDetail);
                }
                else if (strExtention == ".pptx" || strExtention == ".pptm")
                {
                    strContent = gv.ParsePPT(objFileInfo, ref errorDetail);
                }
                else if (strExtention == ".odt" || strExtention == ".ods" || strExtention == ".odp")
                {
                    strContent = gv.ParseDataOds(objFileInfo, "content.xml", ref errorDetail);
                }
                else if (strExtention == ".txt")
                {
                    strContent = File.ReadAllText(FilePath, Encoding.Default);
                }
                else if (strExtention == ".pdf")
                {
                    string strError = "";
                    // A PDF text error marks the file failed, but OCR and ReadData still run. The
                    // error is thrown only after matching.
                    gv.ObjScanPDF.GetTextFromPDF(File.ReadAllBytes(FilePath), ref strContent, ref strError, ref gv.m_bIsThreadRunning);
                    if (!string.IsNullOrEmpty(strError))
                    {
                        errorDetail.bIsSuccess = false;
                        errorDetail.strErrorMessage = "File can not be processed";
                    }
                    if (gv.m_bOCREnable)
                    {
                        using (FileStream ObjPdf = File.OpenRead(FilePath))
                        {
                            // OCR text goes after a newline so it doesn't join the last extracted
                            // word.
                            strContent = strContent + Environment.NewLine + gv.ProcessImageFiles(gv.ObjOCR.GetImageFromPDF(ObjPdf));
                        }
                    }
                }
                else if (gv.ImageFileExtention.Contains(strExtention, StringComparer.OrdinalIgnoreCase))
                {
                    strContent = gv.ObjOCR.OCRTesseract(FilePath, ref errorDetail);
                }
                else
                {
                    // Every other extension goes through the registered IFilter.
                    using (FilterReader ObjFilterReader = new FilterReader(FilePath))
                    {
                        strContent = ObjFilterReader.ReadToEnd();
                    }
                }
                gv.ReadData(strContent, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                // Throwing lets the caller count the file as failed.
                if (!errorDetail.bIsSuccess)
                {
                    throw new Exception(errorDetail.strErrorMessage);
                }
                List<string> tagList = new List<string>();
                List<string> patternTempList = new List<string>();
                string tag = string.Empty;
                // PrepareTaggingString runs for one file at a time. The same lock guards the
                // shared result text in the parallel scan.
                lock (gv.Locker_Tags)
                {
                    return gv.PrepareTaggingString(ObjProfile.Templates, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, iMatchCount, ref tagList, ref tag, ref patternTempList);
                }
            }
        }
    }
}
