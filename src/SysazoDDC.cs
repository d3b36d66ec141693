/*
 * Classifies one file inside a parallel loop: it screens the file, extracts its text by file type,
 * counts pattern matches, and tags or untags the file. Text from the format parsers, OCR or an
 * IFilter reader goes into gv.ReadData, which fills one counter per profile pattern;
 * gv.PrepareTaggingString turns those counters into a tag string. Tags are written as named
 * alternate streams or, for Linux, as extended attributes through the SSH client. Shared gv state
 * is guarded by its named lock objects. A record line per tagged file is buffered and flushed in
 * batches through SqlHelper.CommitToFile.
 */
using DAL;
using DDEngine;
using EPocalipse.IFilter;
using Renci.SshNet;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using XMLManager;
namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        private sealed partial class FileScanWorker
        {
            /// <summary>
            /// Runs once per file from a Parallel loop, and state lets it break or stop that loop.
            /// Nothing is returned. Every outcome is a side effect: tags written to or removed from
            /// the file, a line in the worker's record buffer, or an entry in gv's log, row table
            /// or failed-file list.
            /// </summary>
            public void ClassifyFile(FileInfo objFileInfo, ParallelLoopState state)
            {
                // All locals are declared up front so the outer catch can reuse
                // strFileLogicalPath, sharePath, localpath and index. The Where lambdas read
                // whatever value their variable holds when they are evaluated.
                // strLinuxFileLogicalPath starts empty and gets a value only in the Linux branch
                // below.
                var tag = default(string); var strFileLogicalPath = default(string); IEnumerable<FSAShareInfo> share0 = null; string sharePath = default(string); string localpath = default(string); int index = default(int); IEnumerable<FSAShareInfo> linuxfile = default(IEnumerable<FSAShareInfo>); IEnumerable<FSAShareInfo> share1 = default(IEnumerable<FSAShareInfo>); string sharePath1 = default(string); string localpath1 = default(string); int index1 = default(int); var strLinuxFileLogicalPath = ""; var strData = default(string); var strData1 = default(string); var strData2 = default(string); var strData3 = default(string); var strData4 = default(string); string strPdfError = default(string); string strFileContent = default(string); var stream = default(Stream); var str1 = default(string); var strPdfImageText = default(string); var strLine = default(string); var listStreams = default(List<Stream>); var fileStream = default(FileStream); string strImageText = default(string); var fileStream1 = default(FileStream); var stream1 = default(Stream); var fileStream2 = default(FileStream); var list = default(List<Stream>); var fileStream3 = default(FileStream); var fileStream4 = default(FileStream); var fileStream5 = default(FileStream); var fileStream6 = default(FileStream); var fileStream7 = default(FileStream);
                try
                {
                    tag = string.Empty;
                    List<string> tagList = new List<string>();
                    List<string> patternTempList = new List<string>();
                    try
                    {
                        // Only this start-of-file log entry is written under Locker_FileLog. Any
                        // exception from it is swallowed, so a logging failure cannot stop the
                        // file from being classified.
                        lock (gv.Locker_FileLog)
                        {
                            gv.WriteErrorLog("Start File Name : " + objFileInfo.FullName, "", gv.m_LogFolderpath, false, false);
                        }
                    }
                    catch
                    {
                    }
                    // A false m_bIsThreadRunning means the scan was asked to stop. Break only
                    // keeps later iterations from starting, so this call still goes on and
                    // classifies the current file. iLoopCount is shared by all workers and is
                    // raised atomically.
                    if (!gv.m_bIsThreadRunning)
                    {
                        Interlocked.Increment(ref gv.iLoopCount);
                        gv.ErrorString = "Last scan stopped before completion ";
                        gv.WriteErrorLog("Stop Working ! ", "", gv.m_LogFolderpath, false, false);
                        state.Break();
                        // The eleventh call that sees the stop flag resets the counter and calls
                        // Stop. Stop after Break on the same loop throws an
                        // InvalidOperationException whose message the outer catch recognises and
                        // ignores, so that file ends without a row.
                        if (gv.iLoopCount > 10)
                        {
                            gv.iLoopCount = 0;
                            state.Stop();
                        }
                    }
                    // The file disappeared between enumeration and this call. The row is written
                    // under Locker_FailedFilesCount, and the method returns in every case.
                    // FileServer ends up as gv.m_FileServer whichever way the empty check goes.
                    if (!File.Exists(objFileInfo.FullName))
                    {
                        lock (gv.Locker_FailedFilesCount)
                        {
                            if (FileServer == "")
                            {
                                FileServer = gv.m_FileServer;
                            }
                            FileServer = gv.m_FileServer;
                            // The running executable picks the row kind. If its location ends with
                            // SysazoDDCExt.exe, an "RC" row with reclassify wording is written.
                            // Otherwise a "DS" row is written.
                            Assembly executingAssembly = Assembly.GetExecutingAssembly();
                            try
                            {
                                // Reading IsReadOnly re-queries the file's attributes, and the
                                // value itself is not used. If that read throws, the catch records
                                // an access-denied message instead of the not-found one.
                                bool isReadOnly = objFileInfo.IsReadOnly;
                                if (executingAssembly.Location.EndsWith("SysazoDDCExt.exe"))
                                {
                                    gv.InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Selected file could not be found.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                }
                                else
                                {
                                    gv.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Selected file(s) could not be found.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                }
                            }
                            catch (Exception ex)
                            {
                                if (executingAssembly.Location.EndsWith("SysazoDDCExt.exe"))
                                {
                                    gv.InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Access to the path is denied.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                }
                                else
                                {
                                    gv.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Selected file(s) could not be access.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                }
                                return;
                            }
                        }
                        return;
                    }
                    // The size is added to the shared scanned total under Locker_FileSizeCount
                    // before any other filter, so files rejected later still count. Example: a
                    // 104,857,600-byte file gives 100 MB and adds 100/1024 ≈ 0.098 to
                    // dScannedFileInGB. As an .mht it is over the 80 MB limit and is reported as
                    // too large.
                    lock (gv.Locker_FileSizeCount)
                    {
                        double dFileSizeInMB = objFileInfo.Length / 1024f / 1024f;
                        gv.dScannedFileInGB = gv.dScannedFileInGB + dFileSizeInMB / 1024;
                        if (objFileInfo.Extension.Equals(".mht", StringComparison.OrdinalIgnoreCase) && dFileSizeInMB > 80)
                        {
                            gv.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File too large to open.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                            return;
                        }
                    }
                    // NotSupportedFileExtention grows while the scan runs. When an IFilter lookup
                    // fails for an extension in the catch further down, that extension is added.
                    // Later files of the same type then stop here without another attempt.
                    if (gv.NotSupportedFileExtention.Contains(objFileInfo.Extension))
                    {
                        lock (gv.Locker_FailedFilesCount)
                        {
                            if (FileServer == "")
                            {
                                FileServer = gv.m_FileServer;
                            }
                            FileServer = gv.m_FileServer;
                            gv.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File type is not supported.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                        }
                        return;
                    }
                    // For Linux components the path is turned into the share's logical path, which
                    // names the file for the extended-attribute calls. The \\?\UNC\ prefix is
                    // collapsed to \\. Example: \\?\UNC\srv\data\a.txt becomes \\srv\data\a.txt.
                    if (gv.m_ComponentType == "linux")
                    {
                        strLinuxFileLogicalPath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");
                        // The first configured share whose SharePath is a case-insensitive prefix
                        // of the path is used. The matching part is cut out, and that share's
                        // LogicalPath is inserted at the same index. Example: with SharePath
                        // \\srv\data and LogicalPath /export/data, \\srv\data\a.txt becomes
                        // /export/data\a.txt.
                        share0 = gv.m_IFSAShareInfo.Where(file => strLinuxFileLogicalPath.ToLower().StartsWith(file.SharePath.ToLower()));
                        try
                        {
                            // First throws when no share matches, and the empty catch then leaves
                            // the path unmapped so classification goes on. Where is lazy, so each
                            // First call re-runs the filter. Both calls run before the path
                            // variable they read is rewritten.
                            sharePath = share0.First().SharePath;
                            localpath = share0.First().LogicalPath;
                            index = strLinuxFileLogicalPath.IndexOf(sharePath, StringComparison.OrdinalIgnoreCase);
                            strLinuxFileLogicalPath = strLinuxFileLogicalPath.Remove(index, sharePath.Length);
                            strLinuxFileLogicalPath = strLinuxFileLogicalPath.Insert(index, localpath);
                        }
                        catch
                        {
                        }
                        // When the change check returns false, the method ends with nothing
                        // written and the file keeps whatever tags it already had. The Linux
                        // variant also receives the SSH client and the mapped logical path.
                        if (!gv.checkNewOrModifiedInLinux(ObjProfile, objFileInfo, ObjProfile.ProfileChecksum.ToString(), bIsFirst, FileServer, ProfileID, ObjSshClient, strLinuxFileLogicalPath))
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (!gv.checkNewOrModified(ObjProfile, objFileInfo, ObjProfile.ProfileChecksum.ToString(), bIsFirst, FileServer, ProfileID))
                        {
                            return;
                        }
                    }
                    // The timestamps are captured before any content is read. They are written
                    // back after tagging, and the write time also goes into the DATE_SIZE value.
                    DateTime lastWriteTime = objFileInfo.LastWriteTime;
                    DateTime lastAccessTime = objFileInfo.LastAccessTime;
                    ErrorDetail errorDetail = new ErrorDetail();
                    // Holds one counter per pattern, sized to the total of the three pattern
                    // collections. Every ReadData call below adds into this same array, so text
                    // scanned in several chunks or from several sources adds up to one set of
                    // totals.
                    int[] iMatchCount = new int[(this.IRegexProfileCollection.Count() + this.IStringProfileCollection.Count() + this.ICaseStringProfileCollection.Count())];
                    // These formats are read from their XML parts: word/document.xml for Word
                    // files, xl/sharedStrings.xml for Excel files, slides through ParsePPT, and
                    // content.xml for OpenDocument files. Word and PowerPoint files of length zero
                    // are skipped and leave every counter at zero. The Excel branch has no such
                    // length check.
                    if ((objFileInfo.Extension.Equals(".docx", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".pptx", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".odt", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".ods", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".odp", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".pptm", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".docm", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".xlsm", StringComparison.OrdinalIgnoreCase)))
                    {
                        if ((objFileInfo.Extension.Equals(".docx", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".docm", StringComparison.OrdinalIgnoreCase)))
                        {
                            if (objFileInfo.Length > 0)
                            {
                                strData = gv.ParseData(objFileInfo, "word/document.xml", ref errorDetail);
                                gv.ReadData(strData, this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                            }
                        }
                        else
                        {
                            if ((objFileInfo.Extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".xlsm", StringComparison.OrdinalIgnoreCase)))
                            {
                                strData1 = gv.ParseDataXl(objFileInfo, "xl/sharedStrings.xml", ref errorDetail);
                                gv.ReadData(strData1, this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                            }
                            else
                            {
                                if ((objFileInfo.Extension.Equals(".pptx", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".pptm", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (objFileInfo.Length > 0)
                                    {
                                        strData2 = gv.ParsePPT(objFileInfo, ref errorDetail);
                                        gv.ReadData(strData2, this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                                    }
                                }
                                else
                                {
                                    if ((objFileInfo.Extension.Equals(".ods", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".odp", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".odt", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        strData3 = gv.ParseDataOds(objFileInfo, "content.xml", ref errorDetail);
                                        gv.ReadData(strData3, this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                                    }
                                    else
                                    {
                                        if (!gv.m_bOCREnable)
                                        {
                                            gv.ParseData(objFileInfo.FullName, "content.xml", this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Plain text under 105,730,000 bytes is read in one piece using the system
                        // default code page. Larger files are read line by line and scanned each
                        // time the accumulated text passes 105,730,000 characters, which bounds
                        // how much text is held at once. Example: a 300 MB file is scanned in a
                        // few chunks, and the remainder is scanned after the last line.
                        if (objFileInfo.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase))
                        {
                            strData4 = "";
                            if (objFileInfo.Length < 105730000)
                            {
                                fileStream = File.Open(objFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                try
                                {
                                    stream = new BufferedStream(fileStream);
                                    try
                                    {
                                        // Disposing the reader also disposes the buffered stream
                                        // and the file stream beneath it. The outer finally blocks
                                        // dispose them again, which has no further effect on a
                                        // stream.
                                        StreamReader streamReader = new StreamReader(stream, Encoding.Default);
                                        try
                                        {
                                            strData4 = streamReader.ReadToEnd();
                                        }
                                        finally
                                        {
                                            streamReader?.Dispose();
                                        }
                                    }
                                    finally
                                    {
                                        stream?.Dispose();
                                    }
                                }
                                finally
                                {
                                    fileStream?.Dispose();
                                }
                                gv.ReadData(strData4, this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                            }
                            else
                            {
                                fileStream1 = File.Open(objFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                try
                                {
                                    stream1 = new BufferedStream(fileStream1);
                                    try
                                    {
                                        // This reader uses StreamReader's default encoding
                                        // handling rather than Encoding.Default. The same bytes
                                        // can therefore decode differently here than in the
                                        // small-file branch.
                                        StreamReader streamReader1 = new StreamReader(stream1);
                                        try
                                        {
                                            strLine = "";
                                            while ((strLine = streamReader1.ReadLine()) != null)
                                            {
                                                // Environment.NewLine is appended to each line, so
                                                // line endings are uniform before scanning. The
                                                // length check runs after appending, so a chunk can
                                                // pass the limit by up to one line.
                                                strData4 = strData4 + strLine + Environment.NewLine;
                                                if (strData4.Length <= 105730000)
                                                {
                                                    continue;
                                                }
                                                gv.ReadData(strData4, this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                                                strData4 = "";
                                            }
                                            // The text left after the last full chunk is scanned
                                            // here. An empty remainder is skipped.
                                            if (strData4 != "")
                                            {
                                                gv.ReadData(strData4, this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                                            }
                                        }
                                        finally
                                        {
                                            streamReader1?.Dispose();
                                        }
                                    }
                                    finally
                                    {
                                        stream1?.Dispose();
                                    }
                                }
                                finally
                                {
                                    fileStream1?.Dispose();
                                }
                            }
                        }
                        else
                        {
                            // PDF text is pulled from the whole file loaded into memory. Any error
                            // text from the parser marks the file as failed with a generic
                            // message. The OCR step below can still turn that into a partial
                            // result.
                            if (objFileInfo.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                            {
                                strPdfError = "";
                                str1 = "";
                                strPdfImageText = "";
                                // m_bIsThreadRunning is passed by reference, so the parser works
                                // with the live shared stop flag rather than a copy of it.
                                gv.ObjScanPDF.GetTextFromPDF(File.ReadAllBytes(objFileInfo.FullName), ref str1, ref strPdfError, ref gv.m_bIsThreadRunning);
                                if (!string.IsNullOrEmpty(strPdfError))
                                {
                                    errorDetail.bIsSuccess = false;
                                    errorDetail.strErrorMessage = "File can not be processed";
                                }
                                // With OCR on and .pdf in the OCR extension list, the embedded
                                // images are extracted and run through ProcessImageFiles. If the
                                // text parse failed but some page text came out, the message
                                // becomes the partial-classification text, which the check after
                                // extraction turns into a success.
                                if (gv.m_bOCREnable)
                                {
                                    if (gv.OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                                    {
                                        listStreams = new List<Stream>();
                                        fileStream = File.OpenRead(objFileInfo.FullName);
                                        try
                                        {
                                            listStreams = gv.ObjOCR.GetImageFromPDF(fileStream);
                                        }
                                        finally
                                        {
                                            fileStream?.Dispose();
                                        }
                                        gv.WriteErrorLog(string.Concat("GetImageFromPDF : Total Image Count ", listStreams.Count().ToString()), "", gv.m_LogFolderpath, false, false);
                                        strPdfImageText = gv.ProcessImageFiles(listStreams);
                                        gv.WriteErrorLog(" PDF All Image file reading completed", "", gv.m_LogFolderpath, false, false);
                                        listStreams = null;
                                    }
                                    if ((!errorDetail.bIsSuccess && str1 != ""))
                                    {
                                        errorDetail.strErrorMessage = "One or more content failed, File is partially classified.";
                                    }
                                }
                                // Page text and image text are joined with a newline so words from
                                // the two sources do not run together. With OCR off, the image
                                // part is empty.
                                str1 = string.Concat(str1, Environment.NewLine, strPdfImageText);
                                gv.ReadData(str1, this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                            }
                            else
                            {
                                // Image files are OCR'd from a stream first. If the result is
                                // empty, OCR is retried from the file path with a fresh
                                // ErrorDetail, so an error from the first attempt does not outlive
                                // a successful retry.
                                if (gv.ImageFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                                {
                                    strImageText = "";
                                    fileStream1 = File.OpenRead(objFileInfo.FullName);
                                    try
                                    {
                                        strImageText = gv.ObjOCR.OCRTesseract(fileStream1, ref errorDetail);
                                    }
                                    finally
                                    {
                                        fileStream1?.Dispose();
                                    }
                                    if (string.IsNullOrEmpty(strImageText))
                                    {
                                        errorDetail = new ErrorDetail();
                                        strImageText = gv.ObjOCR.OCRTesseract(objFileInfo.FullName, ref errorDetail);
                                    }
                                    gv.ReadData(strImageText, this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                                }
                                else
                                {
                                    // Every other type goes through an IFilter reader. The whole
                                    // extraction, OCR included, runs inside Locker_Tags. Only one
                                    // worker at a time reads such files, and no worker can be in
                                    // the tagging section while it does.
                                    try
                                    {
                                        lock (gv.Locker_Tags)
                                        {
                                            if (gv.m_bOCREnable)
                                            {
                                                strFileContent = "";
                                                str1 = "";
                                                // Close and Dispose are called inside the try, and
                                                // Dispose again in finally. The finally call is what
                                                // releases the reader when ReadToEnd throws.
                                                FilterReader filterReader = new FilterReader(objFileInfo.FullName);
                                                try
                                                {
                                                    strFileContent = filterReader.ReadToEnd();
                                                    filterReader.Close();
                                                    filterReader.Dispose();
                                                }
                                                finally
                                                {
                                                    filterReader?.Dispose();
                                                }
                                                // The image extractor is chosen by extension. .doc,
                                                // .odg, .ott, .rtf, .xml and any other OCR-listed
                                                // type use GetImageFromWords; .ppt uses
                                                // GetImageFromSlides; .xls uses GetImageFromCells;
                                                // .xps uses GetImageFromXps. Each file stream is
                                                // closed as soon as the image list is returned.
                                                if (gv.OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                                                {
                                                    gv.WriteErrorLog("Get All Images From File   ", "", gv.m_LogFolderpath, false, false);
                                                    list = new List<Stream>();
                                                    if ((objFileInfo.Extension.Equals(".doc", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".odg", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".ott", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".rtf", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".xml", StringComparison.OrdinalIgnoreCase)))
                                                    {
                                                        fileStream2 = File.OpenRead(objFileInfo.FullName);
                                                        try
                                                        {
                                                            list = gv.ObjOCR.GetImageFromWords(fileStream2);
                                                        }
                                                        finally
                                                        {
                                                            fileStream2?.Dispose();
                                                        }
                                                    }
                                                    else if (objFileInfo.Extension.Equals(".ppt", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        fileStream3 = File.OpenRead(objFileInfo.FullName);
                                                        try
                                                        {
                                                            list = gv.ObjOCR.GetImageFromSlides(fileStream3);
                                                        }
                                                        finally
                                                        {
                                                            fileStream3?.Dispose();
                                                        }
                                                    }
                                                    else if (objFileInfo.Extension.Equals(".xls", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        fileStream4 = File.OpenRead(objFileInfo.FullName);
                                                        try
                                                        {
                                                            list = gv.ObjOCR.GetImageFromCells(fileStream4);
                                                        }
                                                        finally
                                                        {
                                                            fileStream4?.Dispose();
                                                        }
                                                    }
                                                    else if (objFileInfo.Extension.Equals(".xps", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        fileStream5 = File.OpenRead(objFileInfo.FullName);
                                                        try
                                                        {
                                                            list = gv.ObjOCR.GetImageFromXps(fileStream5);
                                                        }
                                                        finally
                                                        {
                                                            fileStream5?.Dispose();
                                                        }
                                                    }
                                                    else
                                                    {
                                                        fileStream6 = File.OpenRead(objFileInfo.FullName);
                                                        try
                                                        {
                                                            list = gv.ObjOCR.GetImageFromWords(fileStream6);
                                                        }
                                                        finally
                                                        {
                                                            fileStream6?.Dispose();
                                                        }
                                                    }
                                                    gv.WriteErrorLog(string.Concat("All Image Count  ", list.Count()), "", gv.m_LogFolderpath, false, false);
                                                    str1 = gv.ProcessImageFiles(list);
                                                    gv.WriteErrorLog("All Image file reading completed", "", gv.m_LogFolderpath, false, false);
                                                    list = null;
                                                    // If extraction reported an error but the IFilter
                                                    // text is not empty, the file is marked as partially
                                                    // classified rather than failed.
                                                    if ((!errorDetail.bIsSuccess && strFileContent != ""))
                                                    {
                                                        errorDetail.strErrorMessage = "One or more content failed, File is partially classified.";
                                                    }
                                                }
                                                // IFilter text and OCR text are joined with a
                                                // newline and scanned in one ReadData call, so both
                                                // feed the same counters.
                                                strFileContent = string.Concat(strFileContent, Environment.NewLine, str1);
                                                gv.ReadData(strFileContent, this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                                            }
                                            else
                                            {
                                                // Without OCR, the IFilter text is scanned directly
                                                // and never held in a local.
                                                FilterReader filterReader1 = new FilterReader(objFileInfo.FullName);
                                                try
                                                {
                                                    gv.ReadData(filterReader1.ReadToEnd(), this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                                                    filterReader1.Close();
                                                    filterReader1.Dispose();
                                                }
                                                finally
                                                {
                                                    filterReader1?.Dispose();
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A message naming a missing filter means this type cannot
                                        // be read as text. If the file still exists, the failure
                                        // is recorded as an unsupported type and the extension is
                                        // blocked for the rest of the run. If OCR is on, image
                                        // text is then tried as the only content source.
                                        if (ex.Message.Contains("No IFilter defined for"))
                                        {
                                            if (File.Exists(objFileInfo.FullName))
                                            {
                                                errorDetail.bIsSuccess = false;
                                                errorDetail.strErrorMessage = ex.Message;
                                                // Once added here, later files with this extension
                                                // are turned away by the early unsupported-type
                                                // check near the top.
                                                gv.NotSupportedFileExtention.Add(objFileInfo.Extension);
                                                lock (gv.Locker_FailedFilesCount)
                                                {
                                                    if (FileServer == "")
                                                    {
                                                        FileServer = gv.m_FileServer;
                                                    }
                                                    FileServer = gv.m_FileServer;
                                                    // The inner test looks for the same text followed by
                                                    // a space. Only a message without that trailing
                                                    // space gets the raw exception text as its row
                                                    // message.
                                                    if (ex.Message.Contains("No IFilter defined for "))
                                                    {
                                                        gv.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File type is not supported.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                                    }
                                                    else
                                                    {
                                                        gv.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, ex.Message, DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                                    }
                                                }
                                                lock (gv.Locker_Tags)
                                                {
                                                    // str1 is cleared so that only OCR text from images
                                                    // is scanned, since the IFilter produced nothing.
                                                    // bIsSuccess stays false here. Unless ReadData
                                                    // changes it, the file ends in the failure branch,
                                                    // where the missing-filter message keeps it from
                                                    // being reported a second time.
                                                    string str7 = "";
                                                    str1 = "";
                                                    if (gv.m_bOCREnable)
                                                    {
                                                        gv.WriteErrorLog("No Filter Define Get All Images From File   ", "", gv.m_LogFolderpath, false, false);
                                                        if (gv.OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                                                        {
                                                            listStreams = new List<Stream>();
                                                            if ((objFileInfo.Extension.Equals(".doc", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".odg", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".ott", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".rtf", StringComparison.OrdinalIgnoreCase) || objFileInfo.Extension.Equals(".xml", StringComparison.OrdinalIgnoreCase)))
                                                            {
                                                                fileStream7 = File.OpenRead(objFileInfo.FullName);
                                                                try
                                                                {
                                                                    listStreams = gv.ObjOCR.GetImageFromWords(fileStream7);
                                                                }
                                                                finally
                                                                {
                                                                    fileStream7?.Dispose();
                                                                }
                                                            }
                                                            else if (objFileInfo.Extension.Equals(".ppt", StringComparison.OrdinalIgnoreCase))
                                                            {
                                                                fileStream = File.OpenRead(objFileInfo.FullName);
                                                                try
                                                                {
                                                                    listStreams = gv.ObjOCR.GetImageFromSlides(fileStream);
                                                                }
                                                                finally
                                                                {
                                                                    fileStream?.Dispose();
                                                                }
                                                            }
                                                            else if (objFileInfo.Extension.Equals(".xls", StringComparison.OrdinalIgnoreCase))
                                                            {
                                                                fileStream = File.OpenRead(objFileInfo.FullName);
                                                                try
                                                                {
                                                                    listStreams = gv.ObjOCR.GetImageFromCells(fileStream);
                                                                }
                                                                finally
                                                                {
                                                                    fileStream?.Dispose();
                                                                }
                                                            }
                                                            else
                                                            {
                                                                fileStream1 = File.OpenRead(objFileInfo.FullName);
                                                                try
                                                                {
                                                                    listStreams = gv.ObjOCR.GetImageFromWords(fileStream1);
                                                                }
                                                                finally
                                                                {
                                                                    fileStream1?.Dispose();
                                                                }
                                                            }
                                                            gv.WriteErrorLog(string.Concat("No Filter Define All Image Count  ", listStreams.Count()), "", gv.m_LogFolderpath, false, false);
                                                            str7 = gv.ProcessImageFiles(listStreams);
                                                            gv.WriteErrorLog("No Filter Define All Image file reading completed", "", gv.m_LogFolderpath, false, false);
                                                            listStreams = null;
                                                        }
                                                        str1 = string.Concat(str1, Environment.NewLine, str7);
                                                        gv.ReadData(str1, this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, ref iMatchCount, ref errorDetail);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The file disappeared while it was being read. It
                                                // is recorded as not found, and the method returns
                                                // before any tagging.
                                                errorDetail.bIsSuccess = false;
                                                errorDetail.strErrorMessage = "File not found " + objFileInfo.FullName;
                                                lock (gv.Locker_FailedFilesCount)
                                                {
                                                    if (FileServer == "")
                                                    {
                                                        FileServer = gv.m_FileServer;
                                                    }
                                                    FileServer = gv.m_FileServer;
                                                    gv.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File not found.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                                }
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            // An unknown-format error from the reader counts as a
                                            // partial classification, which the OCR check after
                                            // extraction promotes to success. Any other message
                                            // leaves the file failed with that text.
                                            if (ex.Message == "Unsupported file format: Unknown")
                                            {
                                                errorDetail.bIsSuccess = false;
                                                errorDetail.strErrorMessage = "One or more content failed, File is partially classified.";
                                            }
                                            else
                                            {
                                                errorDetail.bIsSuccess = false;
                                                errorDetail.strErrorMessage = ex.Message;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // With OCR on, a partial result is treated as success so whatever text was
                    // read still gets tagged. With OCR off, it stays a failure.
                    if ((gv.m_bOCREnable && errorDetail.strErrorMessage == "One or more content failed, File is partially classified."))
                    {
                        errorDetail.bIsSuccess = true;
                    }
                    if (errorDetail.bIsSuccess)
                    {
                        // The whole success path runs under Locker_Tags: counting the file,
                        // building the logical path, writing or removing tags, appending to the
                        // buffer and possibly flushing it. These steps never interleave between
                        // workers.
                        lock (gv.Locker_Tags)
                        {
                            {
                                this.iLocalFileCount = this.iLocalFileCount + 1;
                                // The logical path is rebuilt from the full name using the same
                                // share mapping as the Linux step. "windows" uses one copy of the
                                // mapping, and "linux" and "unix" use another. Any other component
                                // type keeps the UNC-collapsed path.
                                strFileLogicalPath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");
                                if ((gv.m_ComponentType == "windows"))
                                {
                                    share1 = gv.m_IFSAShareInfo.Where(file => strFileLogicalPath.ToLower().StartsWith(file.SharePath.ToLower()));
                                    try
                                    {
                                        sharePath1 = share1.First().SharePath;
                                        localpath1 = share1.First().LogicalPath;
                                        index1 = strFileLogicalPath.IndexOf(sharePath1, StringComparison.OrdinalIgnoreCase);
                                        strFileLogicalPath = strFileLogicalPath.Remove(index1, sharePath1.Length);
                                        strFileLogicalPath = strFileLogicalPath.Insert(index1, localpath1);
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                }
                                else
                                {
                                    if ((gv.m_ComponentType == "linux" || gv.m_ComponentType == "unix"))
                                    {
                                        linuxfile = gv.m_IFSAShareInfo.Where(file => strFileLogicalPath.ToLower().StartsWith(file.SharePath.ToLower()));
                                        try
                                        {
                                            string sharePath2 = linuxfile.First().SharePath;
                                            string localpath2 = linuxfile.First().LogicalPath;
                                            int num1 = strFileLogicalPath.IndexOf(sharePath2, StringComparison.OrdinalIgnoreCase);
                                            strFileLogicalPath = strFileLogicalPath.Remove(num1, sharePath2.Length);
                                            strFileLogicalPath = strFileLogicalPath.Insert(num1, localpath2);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                // A path that still begins with "?" has its ?\UNC\ part rewritten
                                // to \\. Example: ?\UNC\srv\data\a.txt becomes \\srv\data\a.txt.
                                if (strFileLogicalPath.StartsWith("?"))
                                {
                                    strFileLogicalPath = strFileLogicalPath.Replace("?\\UNC\\", "\\\\");
                                }
                                // PrepareTaggingString builds the tag string from the counters and
                                // the profile templates, and fills tag (stored as lp_comp) and
                                // patternTempList by reference. Fewer than 10 characters is
                                // treated as no match: the path is queued in m_DeleteRecord, and
                                // the stored tag streams or attributes are removed.
                                string strTags = gv.PrepareTaggingString(ObjProfile.Templates, this.IRegexProfileCollection, this.IStringProfileCollection, this.ICaseStringProfileCollection, iMatchCount, ref tagList, ref tag, ref patternTempList);
                                if (strTags.Length < 10)
                                {
                                    strTags = "";
                                    gv.m_DeleteRecord.Add(strFileLogicalPath);
                                    if (gv.m_ComponentType == "linux")
                                    {
                                        // lp_ddc is read before it is deleted because lp_comp is
                                        // removed only when the stored lp_ddc contains <mv>. This
                                        // branch uses the path mapped at the start of the method,
                                        // and only the "linux" component type takes it. "unix"
                                        // goes to the alternate-stream branch.
                                        if (gv.m_LinuxExtAttribute.GetAttribute(ObjSshClient, strLinuxFileLogicalPath, "lp_ddc").Contains("<mv>"))
                                        {
                                            gv.m_LinuxExtAttribute.DeleteAttribute(ObjSshClient, strLinuxFileLogicalPath, "lp_comp");
                                        }
                                        gv.m_LinuxExtAttribute.DeleteAttribute(ObjSshClient, strLinuxFileLogicalPath, "lp_ddc");
                                        gv.m_LinuxExtAttribute.DeleteAttribute(ObjSshClient, strLinuxFileLogicalPath, "pi");
                                        gv.m_LinuxExtAttribute.DeleteAttribute(ObjSshClient, strLinuxFileLogicalPath, "DATE_SIZE");
                                        gv.m_LinuxExtAttribute.DeleteAttribute(ObjSshClient, strLinuxFileLogicalPath, "ct");
                                    }
                                    else
                                    {
                                        if (PInvokeWin32Api.ReadAlternateStream(objFileInfo.FullName, "lp_ddc").Contains("<mv>"))
                                        {
                                            gv.m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "lp_comp");
                                        }
                                        gv.m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "lp_ddc");
                                        gv.m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "pi");
                                        gv.m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "DATE_SIZE");
                                        gv.m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "ct");
                                    }
                                }
                                else
                                {
                                    // strTemplateTags keeps the full tag string. The version with
                                    // template tags stripped by removeTempTag is what goes into
                                    // lp_ddc. The full one is restored right after lp_comp is
                                    // written, so the row and the record line below carry it.
                                    string strTemplateTags = strTags;
                                    strTags = gv.removeTempTag(strTags);
                                    // Builds MM/dd/yyyy HH:mm:ss from the captured write time.
                                    // DATE_SIZE then reads <PCHK>checksum</PCHK><DATE>that
                                    // time</DATE><SIZE>length in bytes</SIZE>. Example: a
                                    // 2048-byte file ends in <SIZE>2048</SIZE>.
                                    string[] strArrays = new string[] { lastWriteTime.ToString("MM"), "/", lastWriteTime.ToString("dd"), "/", lastWriteTime.ToString("yyyy"), " ", lastWriteTime.ToString("HH"), ":", lastWriteTime.ToString("mm"), ":", lastWriteTime.ToString("ss") };
                                    string strLastWriteTime = string.Concat(strArrays);
                                    strArrays = new string[] { "<PCHK>", ObjProfile.ProfileChecksum.ToString(), "</PCHK><DATE>", strLastWriteTime, "</DATE><SIZE>", null, null };
                                    long length = objFileInfo.Length;
                                    strArrays[5] = length.ToString();
                                    strArrays[6] = "</SIZE>";
                                    string strDateSize = string.Concat(strArrays);
                                    // now is also used for the lmdt field of the record further
                                    // down, so the ct value and that field come from one clock
                                    // reading.
                                    DateTime now = DateTime.Now;
                                    strArrays = new string[] { now.ToString("MM"), "/", now.ToString("dd"), "/", now.ToString("yyyy"), " ", now.ToString("HH"), ":", now.ToString("mm"), ":", now.ToString("ss") };
                                    string strClassifiedTime = string.Concat(strArrays);
                                    // Both platforms write the same five keys in the same order:
                                    // lp_ddc, pi holding the profile id, DATE_SIZE, lp_comp and
                                    // ct.
                                    if (gv.m_ComponentType == "linux")
                                    {
                                        gv.m_LinuxExtAttribute.SetAttribute(ObjSshClient, strLinuxFileLogicalPath, "lp_ddc", strTags);
                                        gv.m_LinuxExtAttribute.SetAttribute(ObjSshClient, strLinuxFileLogicalPath, "pi", ProfileID.ToString());
                                        gv.m_LinuxExtAttribute.SetAttribute(ObjSshClient, strLinuxFileLogicalPath, "DATE_SIZE", strDateSize);
                                        gv.m_LinuxExtAttribute.SetAttribute(ObjSshClient, strLinuxFileLogicalPath, "lp_comp", tag);
                                        strTags = strTemplateTags;
                                        gv.m_LinuxExtAttribute.SetAttribute(ObjSshClient, strLinuxFileLogicalPath, "ct", strClassifiedTime);
                                    }
                                    else
                                    {
                                        gv.m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "lp_ddc", strTags);
                                        gv.m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "pi", ProfileID.ToString());
                                        gv.m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "DATE_SIZE", strDateSize);
                                        gv.m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "lp_comp", tag);
                                        strTags = strTemplateTags;
                                        gv.m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "ct", strClassifiedTime);
                                    }

                                    iMatchCount = new int[this.IRegexProfileCollection.Count()];
                                    // The write and access times captured before reading are put
                                    // back after the tags are written. This keeps the file's write
                                    // time equal to the DATE value just stored in DATE_SIZE.
                                    File.SetLastWriteTime(objFileInfo.FullName, lastWriteTime);
                                    File.SetLastAccessTime(objFileInfo.FullName, lastAccessTime);

                                    // With OCR on, a partial result is first logged as its own
                                    // row. The detail is then reset to a plain success before
                                    // InsertFailedData sees it.
                                    if (gv.m_bOCREnable)
                                    {
                                        if (errorDetail.strErrorMessage == "One or more content failed, File is partially classified.")
                                        {
                                            gv.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, errorDetail.strErrorMessage, DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                        }
                                        errorDetail.bIsSuccess = true;
                                        errorDetail.strErrorMessage = "";
                                    }
                                    // InsertFailedData receives the full tag string and the
                                    // bIsFirst flag, and gets the shared temp and copy tables by
                                    // reference.
                                    gv.InsertFailedData(objFileInfo, strTags, this.bIsFirst, ref gv.m_TempFailedDT, ref gv.m_CopyDataTable, errorDetail);
                                    // strLastWriteDate holds the classification time in the form
                                    // yyyy_MM_dd_HH_mm_ss_tt. tt is the current culture's AM/PM
                                    // designator and can be empty even though the hour is already
                                    // 24-hour.
                                    string str11 = "{0}_{1}_{2}_{3}_{4}_{5}_{6}";
                                    object[] objArray = new object[] { now.ToString("yyyy"), now.ToString("MM"), now.ToString("dd"), now.ToString("HH"), now.ToString("mm"), now.ToString("ss"), now.ToString("tt") };
                                    string strLastWriteDate = string.Format(str11, objArray);
                                    // The access time goes into the record in UTC. It is raised to
                                    // the file's UTC write time when it is earlier, so the record
                                    // never shows an access before the last write. The write time
                                    // read here is the one restored above.
                                    DateTime lastAccessTime1 = lastAccessTime.ToUniversalTime();
                                    DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(objFileInfo.FullName);
                                    if (DateTime.Compare(lastAccessTime1, lastWriteTimeUtc) < 0)
                                    {
                                        lastAccessTime1 = lastWriteTimeUtc;
                                    }
                                    string strLastAccessDate = string.Empty;
                                    str11 = "{0}_{1}_{2}_{3}_{4}_{5}_{6}";
                                    objArray = new object[] { lastAccessTime1.ToString("yyyy"), lastAccessTime1.ToString("MM"), lastAccessTime1.ToString("dd"), lastAccessTime1.ToString("HH"), lastAccessTime1.ToString("mm"), lastAccessTime1.ToString("ss"), lastAccessTime1.ToString("tt") };
                                    strLastAccessDate = string.Format(str11, objArray);
                                    // The header starts with <ps>, and each <ps> in the tag string
                                    // is replaced by it, so the tag string supplies the rest of
                                    // each record. fp is the logical path, lmdt the classification
                                    // time, lat the access time, srv the file server and pr the
                                    // profile id.
                                    str11 = "<ps><fp>{0}</fp><lmdt>{1}</lmdt><lat>{2}</lat><srv>{3}</srv><pr>{4}</pr>";
                                    objArray = new object[] { strFileLogicalPath, strLastWriteDate, strLastAccessDate, FileServer, ProfileID };
                                    string strRecordHeader = string.Format(str11, objArray);
                                    // Pattern names appear in the tag string with their spaces
                                    // removed, and this loop puts the original names back.
                                    // Example: a pattern "card number" appears as >cardnumber< and
                                    // is rewritten to >card number<.
                                    for (int idx = 0; idx < patternTempList.Count(); idx++)
                                    {
                                        string str15 = patternTempList[idx].Replace(" ", "");
                                        string item = patternTempList[idx];
                                        strTags = strTags.Replace(string.Concat(">", str15, "<"), string.Concat(">", item, "<"));
                                    }
                                    // One line per tagged file is appended to the worker's buffer,
                                    // where it stays until the batch threshold below is crossed.
                                    this.strInterimFileContent = string.Concat(this.strInterimFileContent, strTags.Replace("<ps>", strRecordHeader), Environment.NewLine);
                                }
                            }

                            // The buffer is written through CommitToFile once the counter passes
                            // 10 with OCR on or 100 with OCR off, that is, on the 11th or 101st
                            // file. The counter and buffer are then reset, a full garbage
                            // collection is forced, and DeleteInsensitiveFile runs. Untagged files
                            // count too, because the counter rises before the tag check.
                            if (gv.m_bOCREnable)
                            {
                                if (this.iLocalFileCount > 10)
                                {
                                    gv.WriteErrorLog("Insert Data in Waiting List (GetSensitive) : ", "", gv.m_LogFolderpath, false, false);
                                    this.iLocalFileCount = 0;
                                    SqlHelper.CommitToFile(this.strInterimFileContent, gv.m_Extension, gv.m_ProfileName);
                                    this.strInterimFileContent = string.Empty;
                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();
                                    gv.DeleteInsensitiveFile();
                                }
                            }
                            else
                            {
                                if (this.iLocalFileCount > 100)
                                {
                                    gv.WriteErrorLog("Insert Data in Waiting List(GetSensitive 1) : ", "", gv.m_LogFolderpath, false, false);
                                    this.iLocalFileCount = 0;
                                    SqlHelper.CommitToFile(this.strInterimFileContent, gv.m_Extension, gv.m_ProfileName);
                                    this.strInterimFileContent = string.Empty;
                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();
                                    gv.DeleteInsensitiveFile();
                                }
                            }
                        }
                    }
                    else
                    {
                        // Missing-filter failures are skipped here because a row was already
                        // written for them. When bIsFirst is set, the file is only added to
                        // FailedFiles, and only if that FileInfo is not already listed. Otherwise
                        // a row is written.
                        if (!errorDetail.strErrorMessage.Contains("No IFilter defined for"))
                        {
                            if (this.bIsFirst)
                            {
                                lock (gv.Locker_FailedFilesCount)
                                {
                                    if (!gv.FailedFiles.Contains(objFileInfo))
                                    {
                                        gv.FailedFiles.Add(objFileInfo);
                                    }
                                }
                            }
                            else
                            {
                                lock (gv.Locker_FailedFilesCount)
                                {
                                    // The server is the third backslash-separated part of the UNC
                                    // path. Example: \\srv\data\a.txt splits into "", "", "srv",
                                    // …, so FileServer becomes srv. FileServer is a member, so the
                                    // value stays for later files handled by this worker.
                                    string strUncPath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");
                                    if (strUncPath.Split(new char[] { '\\' }).Count() > 2)
                                    {
                                        FileServer = strUncPath.Split(new char[] { '\\' })[2];
                                    }
                                    // Encoding errors are reported with a generic failure message
                                    // instead of the raw exception text.
                                    if (errorDetail.strErrorMessage.StartsWith("Invalid character in the given encoding"))
                                    {
                                        errorDetail.strErrorMessage = "File is failed to be classified.";
                                    }
                                    gv.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, errorDetail.strErrorMessage, DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                }
                            }
                        }
                    }
                    // Logged only when the try finishes without an exception and without an early
                    // return.
                    gv.WriteErrorLog(string.Concat("End File Name : ", objFileInfo.FullName, Environment.NewLine), "", gv.m_LogFolderpath, false, false);
                }
                catch (Exception ex)
                {
                    // Any exception not handled closer in ends here. The one raised by Stop after
                    // Break is ignored, and that file gets no row. When bIsFirst is set the file
                    // is only added to FailedFiles; otherwise a row is written with a message
                    // chosen from the exception.
                    if (!ex.Message.Contains("Stop was called after Break was called"))
                    {
                        if (this.bIsFirst)
                        {
                            lock (gv.Locker_FailedFilesCount)
                            {
                                if (!gv.FailedFiles.Contains(objFileInfo))
                                {
                                    gv.FailedFiles.Add(objFileInfo);
                                }
                                return;
                            }
                        }
                        lock (gv.Locker_FailedFilesCount)
                        {
                            string strUncPath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");
                            if (strUncPath.Split(new char[] { '\\' }).Count() > 2)
                            {
                                FileServer = strUncPath.Split(new char[] { '\\' })[2];
                            }
                            // When gv.m_Extension is .rdc, "RC" rows are written. The path is
                            // mapped to its logical form as in the success path, except for
                            // "wincluster", which keeps the full name. An access-denied message
                            // becomes a fixed text, and other messages get the reclassify wording
                            // in front.
                            if ((gv.m_Extension == ".rdc"))
                            {
                                strFileLogicalPath = objFileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");
                                IEnumerable<FSAShareInfo> share = gv.m_IFSAShareInfo.Where(file => strFileLogicalPath.ToLower().StartsWith(file.SharePath.ToLower()));
                                try
                                {
                                    sharePath = share.First().SharePath;
                                    localpath = share.First().LogicalPath;
                                    index = strFileLogicalPath.IndexOf(sharePath, StringComparison.OrdinalIgnoreCase);
                                    strFileLogicalPath = strFileLogicalPath.Remove(index, sharePath.Length);
                                    strFileLogicalPath = strFileLogicalPath.Insert(index, localpath);
                                }
                                catch
                                {
                                }
                                if (ex.Message.Contains("Access to the path "))
                                {
                                    if (gv.m_ComponentType == "wincluster")
                                    {
                                        gv.InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Access to the path is denied.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                    }
                                    else
                                    {
                                        gv.InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, strFileLogicalPath, "Could not reclassify file. Access to the path is denied.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                    }
                                }
                                else
                                {
                                    if (gv.m_ComponentType == "wincluster")
                                    {
                                        gv.InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. " + ex.Message, DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                    }
                                    else
                                    {
                                        gv.InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, strFileLogicalPath, "Could not reclassify file. " + ex.Message, DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                    }
                                }
                            }
                            else
                            {
                                // Otherwise a "DS" row is written carrying either the fixed
                                // access-denied text or the exception message unchanged.
                                if (ex.Message.Contains("Access to the path"))
                                {
                                    gv.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Access to the path is denied.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                }
                                else
                                {
                                    gv.InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, ex.Message, DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
