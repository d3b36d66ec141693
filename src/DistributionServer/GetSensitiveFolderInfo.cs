/*
 * Scans each folder of a profile, tags every file through m_Engine, and records the result in the
 * file's alternate data streams. It gathers the tag records into an interim text that
 * SqlHelper.CommitToFile writes out in batches. Files are processed in parallel unless m_Extension
 * is ".txt", when the folder's file list goes to GetWindowsFilesInfoUsingParallel instead. On a
 * first run, files that threw in the parallel pass are collected in FailedFiles and revisited one
 * by one afterwards, with audit entries bulk-copied to the database. The interim text, its
 * counter, the size total and the failure rows are changed under the Locker_ objects, and
 * m_bIsThreadRunning is checked per folder and per file to stop early.
 */
using DAL;
using DocumentProcessor;

using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using XMLManager;
namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        /// <summary>
        /// Strips "Backup/" from the log folder path, then calls InitializeValues with bIsFirst.
        /// bIsFirst decides whether files that fail in the parallel pass are kept for a retry pass
        /// (true) or written as error rows at once (false). Any exception escaping the body is
        /// logged through WriteErrorLog rather than rethrown.
        /// </summary>
        public void GetSensitiveFolderInfo(XMLManager.Profile ObjProfile, string strFileServer, int iProfileID, bool bIsFirst = true)
        {
            this.FirstScanCompleted = true;
            m_LogFolderpath = m_LogFolderpath.Replace("Backup/","");
            InitializeValues(ObjProfile, bIsFirst);
            try
            {
                // Receives one line per tagged file from every folder and worker thread. It is
                // appended and flushed only under Locker_Tags, and it starts null, which string
                // concatenation treats as empty.
                string strInterimFileContent = null;

                m_ProfileID = iProfileID;
                // The profile id is handed to the engine's algorithm object before any file is
                // tagged.
                m_Engine.ObjAlgo.ProfileId = iProfileID.ToString();
                // The HashSet uses the default case-sensitive comparer, so exact duplicate folder
                // paths are scanned once, while paths differing only in case are scanned twice.
                foreach (string strFolderPath in new HashSet<string>(ObjProfile.FolderPath))
                {
                    if (m_bIsThreadRunning == true)
                    {

                        string strLogFileName = GetResultFilePath(0, "", ObjProfile.ProfileName);
                        // For ".txt" output each folder gets a fresh temp working folder under the
                        // base directory. Its name uses the profile name with spaces as
                        // underscores, plus the current day, month, year, minutes and seconds.
                        if (m_Extension == ".txt")
                        {
                            m_LogFolderpath = AppDomain.CurrentDomain.BaseDirectory + @"\WorkingFolder\Temp_" + ObjProfile.ProfileName.Replace(" ", "_") + "_" + DateTime.Now.ToString("ddMMyyyy_mmss") + "/";
                        }

                        // The limit passed to the listing is the larger of the folder's file count
                        // and m_MaxFileScanCount. Example: 500 files and a limit of 1000 gives
                        // 1000, while 1500 files gives 1500.
                        int iFileCount = m_IParser.GetFileCount(strFolderPath) > Convert.ToInt32(m_MaxFileScanCount) ? m_IParser.GetFileCount(strFolderPath) : Convert.ToInt32(m_MaxFileScanCount);


                        System.IO.FileInfo[] objDirectoryFileList = m_IParser.GetFilesListFromDirectory(strFolderPath, "", iFileCount);


                        if (m_Extension != ".txt")
                        {
                            // Worker threads are capped at the processor count.
                            var options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };

                            // Counts records appended since the last flush; it is shared by every
                            // worker and changed only under Locker_Tags.
                            int iLocalFileCount = 0;

                            // The executing assembly's file name chooses between "RC" rows with
                            // reclassify wording and "DS" rows with scan wording.
                            Assembly objExecutor = Assembly.GetExecutingAssembly();
                            Parallel.ForEach(objDirectoryFileList, options, objFileInfo =>
                            {
                                string FileServer = strFileServer;
                                try
                                {
                                    // Returning ends only this file's iteration. Each remaining
                                    // file also hits this check, atomically bumping iLoopCount and
                                    // writing the stop log.
                                    if (m_bIsThreadRunning == false)
                                    {
                                        System.Threading.Interlocked.Increment(ref iLoopCount);
                                        ErrorString = "Last scan stopped before completion ";
                                        WriteErrorLog("Stop Working ! ", "", m_LogFolderpath, false);
                                        return;
                                    }
                                    if (FileServer == "")
                                        FileServer = m_FileServer;
                                    FileServer = m_FileServer;

                                    // The file disappeared after listing. Reading IsReadOnly picks
                                    // the message: if it throws, an access-denied row is written
                                    // instead of a not-found row.
                                    if (File.Exists(objFileInfo.FullName) == false)
                                    {
                                        lock (Locker_FailedFilesCount)
                                        {
                                            try
                                            {
                                                bool readOnly = objFileInfo.IsReadOnly;

                                                if (objExecutor.Location.EndsWith("SysazoDDCExt.exe"))
                                                    InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Selected file could not be found.", DateTime.Now, "", FileServer, iProfileID);
                                                else
                                                    InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Selected file(s) could not be found.", DateTime.Now, "", FileServer, iProfileID);
                                            }
                                            catch (Exception ex1)
                                            {
                                                if (objExecutor.Location.EndsWith("SysazoDDCExt.exe"))
                                                    InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Access to the path is denied.", DateTime.Now, "", FileServer, iProfileID);
                                                else
                                                    InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Selected file(s) could not be access.", DateTime.Now, "", FileServer, iProfileID);
                                            }

                                        }
                                        return;
                                    }

                                    // The size is converted bytes to MB to GB and added to
                                    // dScannedFileInGB under a lock, because the double addition
                                    // is not atomic. Example: 104,857,600 bytes is 100 MB and adds
                                    // about 0.098 GB. An .mht file over 80 MB is rejected before
                                    // tagging.
                                    lock (Locker_FileSizeCount)
                                    {

                                        double fi = objFileInfo.Length / 1024f / 1024f;
                                        dScannedFileInGB = dScannedFileInGB + (fi / 1024);
                                        if (objFileInfo.Extension.Equals(".mht", StringComparison.OrdinalIgnoreCase) && fi > 80)
                                        {
                                            // mht Large file
                                            InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File too large to open.", DateTime.Now, "", FileServer, iProfileID);
                                            return;
                                        }
                                    }

                                    // The extension is compared with its leading dot, using
                                    // whatever comparer NotSupportedFileExtention has.
                                    if (NotSupportedFileExtention.Contains(objFileInfo.Extension))
                                    {
                                        lock (Locker_FailedFilesCount)
                                        {
                                            if (FileServer == "")
                                                FileServer = m_FileServer;
                                            FileServer = m_FileServer;
                                            InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File type is not supported.", DateTime.Now, "", FileServer, iProfileID);
                                        }
                                        return;
                                    }

                                    // A long-path prefix is turned into plain UNC form, e.g.
                                    // \\?\UNC\srv\share\a.txt becomes \\srv\share\a.txt. Splitting
                                    // on backslash gives "", "", "srv", …, so element 2 is the
                                    // server; it is used only while FileServer is still empty.
                                    string fileLogicalPath1 = objFileInfo.FullName.Replace(@"\\?\UNC\", @"\\");
                                    string logicalPathPrefix1 = "";
                                    string existingPathPrefix1 = "";

                                    if (FileServer == "" && fileLogicalPath1.Split('\\').Count() > 2)
                                        FileServer = fileLogicalPath1.Split('\\')[2];


                                    // For clustered components, the first share whose
                                    // ClusterLogicalPath prefixes the path, ignoring case, is cut
                                    // out. The re: loop then fixes the leading backslashes. An
                                    // empty remainder passes the All(char.IsLetter) test, so the
                                    // prefix and a backslash are put back and the loop runs again.
                                    if (m_ComponentType == "wincluster")
                                    {
                                        var file1 = m_IFSAShareInfo
                                            .Where(file =>
                                                    fileLogicalPath1.ToLower()
                                                        .StartsWith(file.ClusterLogicalPath.ToLower()));

                                        if (file1.Count() > 0)
                                        {
                                            existingPathPrefix1 = file1.First().ClusterLogicalPath;
                                            logicalPathPrefix1 = file1.First().ClusterLogicalPath;

                                            var index1 = fileLogicalPath1.IndexOf(existingPathPrefix1, StringComparison.OrdinalIgnoreCase);

                                            // Removal is skipped only when the whole path is
                                            // exactly two backslashes.
                                            if (fileLogicalPath1.ToLower() != @"\\".ToLower())
                                                fileLogicalPath1 = fileLogicalPath1.Remove(index1, existingPathPrefix1.Length);

                                            re:
                                            if (fileLogicalPath1.ToLower().StartsWith(@"\\\"))
                                                fileLogicalPath1 = fileLogicalPath1.Replace(@"\\\", @"\\");
                                            else if (fileLogicalPath1.ToLower().StartsWith(@"\\"))
                                                fileLogicalPath1 = fileLogicalPath1.Replace(@"\\", @"\\\");
                                            else if (fileLogicalPath1.ToLower().All(char.IsLetter))
                                            {
                                                fileLogicalPath1 = logicalPathPrefix1 + @"\" + fileLogicalPath1;
                                                goto re;
                                            }
                                            else if (fileLogicalPath1.ToLower() == @"\".ToLower())
                                            {
                                                fileLogicalPath1 = logicalPathPrefix1 + fileLogicalPath1;
                                                goto re;
                                            }
                                        }
                                    }

                                    // A path still starting with "?" has "?\UNC\" swapped for a
                                    // double backslash, e.g. ?\UNC\srv\x becomes \\srv\x.
                                    if (fileLogicalPath1.StartsWith("?"))
                                        fileLogicalPath1 = fileLogicalPath1.Replace("?\\UNC\\", "\\\\");

                                    //*********** Get ChkSum(Tags) *************
                                    string strTags = m_Engine.GetTagsForFile(objFileInfo.FullName);

                                    // With no tags, the path is queued in m_DeleteRecord and the
                                    // scan streams are removed. The lp_comp stream is removed only
                                    // when the existing lp_ddc stream contains "<mv>".
                                    if (strTags.Length < 10)
                                    {
                                        strTags = "";
                                        m_DeleteRecord.Add(fileLogicalPath1);
                                        if (PInvokeWin32Api.ReadAlternateStream(objFileInfo.FullName, "lp_ddc").Contains("<mv>"))
                                            m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "lp_comp");
                                        m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "lp_ddc");
                                        m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "pi");
                                        m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "DATE_SIZE");
                                        m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "ct");
                                    }
                                    else
                                    {
                                        var filterSelectedPath = PInvokeWin32Api.ReadAlternateStream(objFileInfo.FullName, "lp_ddc");
                                        var LmdtFormat = objFileInfo.LastWriteTime.ToString("s");
                                        // Combines the profile checksum, the last write time in
                                        // sortable "s" form and the size in bytes into the
                                        // DATE_SIZE stream value.
                                        string LastModifiedDateTimeSizeInString = "<PCHK>" + ObjProfile.ProfileChecksum + "</PCHK><DATE>" + LmdtFormat + "</DATE><SIZE>" + objFileInfo.Length.ToString() + "</SIZE>";

                                        // Writes the tags, profile id, date/size value and current
                                        // time to the lp_ddc, pi, DATE_SIZE and ct streams, in
                                        // that order.
                                        bool bCheckSum = m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "lp_ddc", strTags);

                                        m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "pi", iProfileID.ToString());
                                        m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "DATE_SIZE", LastModifiedDateTimeSizeInString);

                                        var ct = DateTime.Now.ToString("s");
                                        m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "ct", ct);
                                        // InsertFailedData receives m_TempFailedDT and
                                        // m_CopyDataTable by reference, so it may replace either
                                        // table.
                                        InsertFailedData(objFileInfo, strTags, bIsFirst, ref m_TempFailedDT, ref m_CopyDataTable, null);


                                        string strDate = string.Format("{0:yyyy_MM_dd_HH_mm_ss_tt}", objFileInfo.LastWriteTime);
                                        DateTime LastWriteTimeUtc = objFileInfo.LastWriteTimeUtc;
                                        DateTime LastAccessTimeUtc = objFileInfo.LastAccessTimeUtc;
                                        // Access time is raised to the write time when older, so
                                        // the recorded access never precedes the last
                                        // modification.
                                        if (DateTime.Compare(LastAccessTimeUtc, LastWriteTimeUtc) < 0)
                                            LastAccessTimeUtc = LastWriteTimeUtc;
                                        string LastAccessTime = string.Empty;
                                        LastAccessTime = string.Format("{0:yyyy_MM_dd_HH_mm_ss_tt}", LastAccessTimeUtc);

                                        // The record's "<ps>" tag is replaced by one that also
                                        // carries the logical path, both times, the server and the
                                        // profile id. If strTags has no "<ps>", Replace changes
                                        // nothing and the record goes in without these fields.
                                        string fileContent = string.Format("<ps><fs_fp>{0}</fs_fp><fd_lmdt>{1}</fd_lmdt><fd_lat>{2}</fd_lat><fd_srv>{3}</fd_srv><pr>{4}</pr><OCR>1</OCR>", fileLogicalPath1, strDate, LastAccessTime, FileServer, iProfileID);

                                        lock (Locker_Tags)
                                        {
                                            strInterimFileContent = strInterimFileContent + strTags.Replace("<ps>", fileContent) + Environment.NewLine;
                                            iLocalFileCount++;
                                        }

                                    }

                                    // Runs for every file, including untagged ones. The flush
                                    // happens inside Locker_Tags, so no worker appends while the
                                    // text is committed and cleared. With OCR the batch goes out
                                    // once more than 10 records are pending, otherwise more than
                                    // 100, so on the 11th or 101st. The profile checksum
                                    // procedure, a forced garbage collection and
                                    // DeleteInsensitiveFile follow each commit.
                                    lock (Locker_Tags)
                                    {
                                        if (m_bOCREnable)
                                        {
                                            if (iLocalFileCount != 0)
                                                if (iLocalFileCount > 10)
                                                {

                                                    WriteErrorLog("Insert Data in Waiting List (GetSensitiveFolder) : ", "", m_LogFolderpath, false);
                                                    iLocalFileCount = 0;
                                                    var commitResult = SqlHelper.CommitToFile(strInterimFileContent, m_Extension, m_ProfileName);
                                                    strInterimFileContent = string.Empty;
                                                    SqlHelper.ExecuteProcedure("sp_DDC_UpdateProfileChecksum", new { Profile_Checksum = ObjProfile.ProfileChecksum, ProfileID = ObjProfile.ProfileID, ProfileName = ObjProfile.ProfileName });
                                                    GC.Collect();
                                                    GC.WaitForPendingFinalizers();
                                                    DeleteInsensitiveFile();

                                                }
                                        }
                                        else
                                        {
                                            if (iLocalFileCount != 0)
                                                if (iLocalFileCount > 100)
                                                {

                                                    WriteErrorLog("Insert Data in Waiting List (GetSensitiveFolder 001) : ", "", m_LogFolderpath, false);
                                                    iLocalFileCount = 0;
                                                    var commitResult = SqlHelper.CommitToFile(strInterimFileContent, m_Extension, m_ProfileName);
                                                    strInterimFileContent = string.Empty;
                                                    SqlHelper.ExecuteProcedure("sp_DDC_UpdateProfileChecksum", new { Profile_Checksum = ObjProfile.ProfileChecksum, ProfileID = ObjProfile.ProfileID, ProfileName = ObjProfile.ProfileName });
                                                    GC.Collect();
                                                    GC.WaitForPendingFinalizers();
                                                    DeleteInsensitiveFile();

                                                }
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {

                                    // Exceptions whose message contains "Stop was called after
                                    // Break was called" are dropped. Otherwise, on a first run the
                                    // file goes into FailedFiles once for the retry pass; on later
                                    // runs a row is written at once.
                                    if (!ex.Message.Contains("Stop was called after Break was called"))
                                    {
                                        if (bIsFirst)
                                        {
                                            lock (Locker_FailedFilesCount)
                                            {
                                                if (!FailedFiles.Contains(objFileInfo))
                                                    FailedFiles.Add(objFileInfo);
                                            }
                                        }
                                        else
                                        {
                                            lock (Locker_FailedFilesCount)
                                            {
                                                if (FileServer == "")
                                                    FileServer = m_FileServer;
                                                FileServer = m_FileServer;
                                                // On later runs the server is taken from the path's
                                                // third segment whenever the path has more than two
                                                // segments, replacing m_FileServer.
                                                string fileLogicalPath = objFileInfo.FullName.Replace(@"\\?\UNC\", @"\\");
                                                if (fileLogicalPath.Split('\\').Count() > 2)
                                                    FileServer = fileLogicalPath.Split('\\')[2];
                                                // For ".rdc", the cluster path is mapped to the
                                                // logical path. Example: \\node\s1\a.doc, with
                                                // ClusterLogicalPath \\node\s1 and LogicalPath
                                                // \\virt\s1, becomes \\virt\s1\a.doc. If no share
                                                // matches, First() throws inside the empty catch and
                                                // the UNC path stays unchanged.
                                                if (m_Extension == ".rdc")
                                                {

                                                    string strFileLogicalPath = objFileInfo.FullName.Replace(@"\\?\UNC\", @"\\");
                                                    var file1 = m_IFSAShareInfo
                                                        .Where(file =>
                                                                strFileLogicalPath.ToLower()
                                                                    .StartsWith(file.ClusterLogicalPath.ToLower()));

                                                    try
                                                    {
                                                        var SharePath = file1.First().ClusterLogicalPath;
                                                        var LogicalPath = file1.First().LogicalPath;
                                                        var index = strFileLogicalPath.IndexOf(SharePath, StringComparison.OrdinalIgnoreCase);
                                                        strFileLogicalPath = strFileLogicalPath.Remove(index, SharePath.Length);
                                                        strFileLogicalPath = strFileLogicalPath.Insert(index, LogicalPath);
                                                    }
                                                    catch { }

                                                    if (ex.Message.Contains("Access to the path "))
                                                    {
                                                        // Clustered components log the original full name;
                                                        // others log the mapped logical path.
                                                        if (m_ComponentType == "wincluster")
                                                            InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Access to the path is denied.", DateTime.Now, "", FileServer, iProfileID);
                                                        else
                                                            InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, strFileLogicalPath, "Could not reclassify file. Access to the path is denied.", DateTime.Now, "", FileServer, iProfileID);
                                                    }
                                                    else
                                                    {
                                                        if (m_ComponentType == "wincluster")
                                                            InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. " + ex.Message, DateTime.Now, "", FileServer, iProfileID);
                                                        else
                                                            InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, strFileLogicalPath, "Could not reclassify file. " + ex.Message, DateTime.Now, "", FileServer, iProfileID);
                                                    }

                                                }
                                                else
                                                {
                                                    // For other extensions a "DS" row is written: an
                                                    // "Access to the path" message is shortened to a
                                                    // fixed text, any other message is stored as is.
                                                    if (ex.Message.Contains("Access to the path"))
                                                        InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Access to the path is denied.", DateTime.Now, "", FileServer, iProfileID);
                                                    else
                                                        InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, ex.Message, DateTime.Now, "", FileServer, iProfileID);

                                                }
                                            }
                                        }
                                    }

                                }

                            });
                        }
                        else
                            GetWindowsFilesInfoUsingParallel(ObjProfile, ObjProfile.PInvokeWin32Api, objDirectoryFileList, iProfileID, strFolderPath, bIsFirst);
                    }
                    else
                    {
                        // A stop between folders ends the folder loop, but the final commit and
                        // retry steps below still run.
                        iLoopCount++;
                        ErrorString = "Last scan stopped before completion ";
                        WriteErrorLog("Stop Working 002! ", "", m_LogFolderpath, false);
                        break;
                    }


                }

                string strLogFileName2 = GetResultFilePath(0, "", ObjProfile.ProfileName);
                // Commits whatever records are still pending after the last folder, then
                // InsertFilesIntoOCRDataBase runs.
                SqlHelper.CommitToFile(strInterimFileContent, m_Extension, m_ProfileName);
                InsertFilesIntoOCRDataBase();
                strInterimFileContent = string.Empty;

                SqlHelper.ExecuteProcedure("sp_DDC_UpdateProfileChecksum", new { Profile_Checksum = ObjProfile.ProfileChecksum, ProfileID = ObjProfile.ProfileID, ProfileName = ObjProfile.ProfileName });
                GC.Collect();
                GC.WaitForPendingFinalizers();

                // On a first run, files listed in m_ProfileFailedDeleteFile are dropped from
                // FailedFiles by FullName. That list is then emptied whatever bIsFirst is.
                if (m_ProfileFailedDeleteFile.Count > 0 && bIsFirst == true)
                {
                    this.FailedFiles = this.FailedFiles.Where(x => m_ProfileFailedDeleteFile.All(y => x.FullName != y.FullName)).ToList<System.IO.FileInfo>();
                }

                m_ProfileFailedDeleteFile.Clear();

                // The retry pass is sequential and runs only on a first run with at least one
                // collected failure. It repeats the parallel pass's checks, but uses continue
                // where that pass uses return.
                if (bIsFirst)
                {
                    if (FailedFiles.Count > 0)
                    {
                        int iPrevLocalFileCount = 0;
                        int iLocalFileCount = 0;
                        Assembly objExecutor = Assembly.GetExecutingAssembly();
                        string FileServer = m_FileServer;
                        List<System.IO.FileInfo> ToRemove = new List<System.IO.FileInfo>();
                        // Holds the normalised name from the previous iteration, so audit entries
                        // are flushed when it changes.
                        string strLastDir = string.Empty;

                        foreach (var objFileInfo in FailedFiles)
                        {
                            try
                            {
                                lock (Locker_FailedFilesCount)
                                {
                                    iPrevLocalFileCount = getSkipCount(UpCountInsertedForFailedData);
                                }


                                // A stop ends the retry loop; the audit flush and the cleanup
                                // after it still run.
                                if (!m_bIsThreadRunning)
                                {
                                    iLoopCount++;
                                    ErrorString = "Last scan stopped before completion ";
                                    WriteErrorLog("Stop Working ! ", "", m_LogFolderpath, false);
                                    break;
                                }
                                if (FileServer == "")
                                    FileServer = m_FileServer;
                                FileServer = m_FileServer;
                                if (File.Exists(objFileInfo.FullName) == false)
                                {
                                    lock (Locker_FailedFilesCount)
                                    {
                                        try
                                        {
                                            bool readOnly = objFileInfo.IsReadOnly;

                                            if (objExecutor.Location.EndsWith("SysazoDDCExt.exe"))
                                                InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Selected file could not be found.", DateTime.Now, "", FileServer, iProfileID);
                                            else
                                                InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Selected file(s) could not be found.", DateTime.Now, "", FileServer, iProfileID);
                                        }
                                        catch (Exception ex)
                                        {
                                            if (objExecutor.Location.EndsWith("SysazoDDCExt.exe"))
                                                InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Could not reclassify file. Access to the path is denied.", DateTime.Now, "", FileServer, iProfileID);
                                            else
                                                InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Selected file(s) could not be access.", DateTime.Now, "", FileServer, iProfileID);
                                        }

                                    }
                                    // Files handled here, whatever the outcome, are added to
                                    // ToRemove.
                                    ToRemove.Add(objFileInfo);
                                    continue;
                                }

                                lock (Locker_FileSizeCount)
                                {

                                    double fi = objFileInfo.Length / 1024f / 1024f;
                                    dScannedFileInGB = dScannedFileInGB + (fi / 1024);
                                    if (objFileInfo.Extension.Equals(".mht", StringComparison.OrdinalIgnoreCase) && fi > 80)
                                    {
                                        // mht Large file
                                        InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File too large to open.", DateTime.Now, "", FileServer, iProfileID);
                                        ToRemove.Add(objFileInfo);
                                        continue;
                                    }
                                }


                                if (NotSupportedFileExtention.Contains(objFileInfo.Extension))
                                {
                                    lock (Locker_FailedFilesCount)
                                    {
                                        if (FileServer == "")
                                            FileServer = m_FileServer;
                                        FileServer = m_FileServer;
                                        InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File type is not supported.", DateTime.Now, "", FileServer, iProfileID);
                                    }
                                    ToRemove.Add(objFileInfo);
                                    continue;
                                }

                                string FileLogicalPath = objFileInfo.FullName.Replace(@"\\?\UNC\", @"\\");
                                string logicalPathPrefix = "";
                                string existingPathPrefix = "";

                                if (FileServer == "" && FileLogicalPath.Split('\\').Count() > 2)
                                    FileServer = FileLogicalPath.Split('\\')[2];


                                if (m_ComponentType == "wincluster")
                                {
                                    var file1 = m_IFSAShareInfo
                                        .Where(file =>
                                                FileLogicalPath.ToLower()
                                                    .StartsWith(file.ClusterLogicalPath.ToLower()));

                                    if (file1.Count() > 0)
                                    {
                                        existingPathPrefix = file1.First().ClusterLogicalPath;
                                        logicalPathPrefix = file1.First().ClusterLogicalPath;

                                        var index = FileLogicalPath.IndexOf(existingPathPrefix, StringComparison.OrdinalIgnoreCase);

                                        if (FileLogicalPath.ToLower() != @"\\".ToLower())
                                            FileLogicalPath = FileLogicalPath.Remove(index, existingPathPrefix.Length);

                                        re:
                                        if (FileLogicalPath.ToLower().StartsWith(@"\\\"))
                                            FileLogicalPath = FileLogicalPath.Replace(@"\\\", @"\\");
                                        else if (FileLogicalPath.ToLower().StartsWith(@"\\"))
                                            FileLogicalPath = FileLogicalPath.Replace(@"\\", @"\\\");
                                        else if (FileLogicalPath.ToLower().All(char.IsLetter))
                                        {
                                            FileLogicalPath = logicalPathPrefix + @"\" + FileLogicalPath;
                                            goto re;
                                        }
                                        else if (FileLogicalPath.ToLower() == @"\".ToLower())
                                        {
                                            FileLogicalPath = logicalPathPrefix + FileLogicalPath;
                                            goto re;
                                        }
                                    }
                                }

                                //*********** Get ChkSum(Tags) *************
                                string strTags = m_Engine.GetTagsForFile(objFileInfo.FullName);

                                if (strTags.Length < 10)
                                {
                                    strTags = "";
                                    m_DeleteRecord.Add(FileLogicalPath);
                                    if (PInvokeWin32Api.ReadAlternateStream(objFileInfo.FullName, "lp_ddc").Contains("<mv>"))
                                        m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "lp_comp");
                                    m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "lp_ddc");
                                    m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "pi");
                                    m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "DATE_SIZE");
                                    m_PInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "ct");
                                    ToRemove.Add(objFileInfo);
                                }
                                else
                                {

                                    var filterSelectedPath = PInvokeWin32Api.ReadAlternateStream(objFileInfo.FullName, "lp_ddc");
                                    #region new profile matches exact profile code
                                    // The lp_ddc stream content is compared with the profile's
                                    // folder paths, ignoring case. With no equal folder a "DS" row
                                    // is written and processing continues; otherwise the copy
                                    // takes the profile's spelling of the path.
                                    var filterSelectedPath_Copy = PInvokeWin32Api.ReadAlternateStream(objFileInfo.FullName, "lp_ddc");

                                    string filterSelectedPath_Exact = (from d in ObjProfile.FolderPath where d.ToLower() == (filterSelectedPath_Copy.ToLower()) select d).FirstOrDefault();

                                    if (filterSelectedPath_Exact == null)
                                    {
                                        lock (Locker_FailedFilesCount)
                                        {
                                            if (FileServer == "")
                                                FileServer = m_FileServer;
                                            FileServer = m_FileServer;
                                            InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Failed to Create Checksum Because Only File or Folder Can Tag and not Share Path.", DateTime.Now, "", FileServer, iProfileID);
                                        }

                                    }
                                    else
                                        filterSelectedPath_Copy = filterSelectedPath_Exact;


                                    // For "windows" and "file" components, the first share whose
                                    // SharePath prefixes the path is cut out. The re: loop puts
                                    // back that share's LogicalPath when the remainder is empty or
                                    // letters only.
                                    if (m_ComponentType == "windows" || m_ComponentType == "file")
                                    {
                                        var file = m_IFSAShareInfo
                                        .Where(file1 =>
                                                FileLogicalPath.ToLower()
                                                    .StartsWith(file1.SharePath.ToLower()));
                                        if (file.Count() > 0)
                                        {
                                            var existingPathPrefix1 = file.First().SharePath;
                                            var logicalPathPrefix1 = file.First().LogicalPath;

                                            var index = FileLogicalPath.IndexOf(existingPathPrefix1, StringComparison.OrdinalIgnoreCase);

                                            if (FileLogicalPath.ToLower() != @"\\".ToLower())
                                                FileLogicalPath = FileLogicalPath.Remove(index, existingPathPrefix1.Length);

                                            re:
                                            if (FileLogicalPath.ToLower().StartsWith(@"\\\"))
                                                FileLogicalPath = FileLogicalPath.Replace(@"\\\", @"\\");
                                            else if (FileLogicalPath.ToLower().StartsWith(@"\\"))
                                                FileLogicalPath = FileLogicalPath.Replace(@"\\", @"\\\");
                                            else if (FileLogicalPath.ToLower().All(char.IsLetter))
                                            {
                                                FileLogicalPath = logicalPathPrefix1 + @"\" + FileLogicalPath;
                                                goto re;
                                            }
                                            else if (FileLogicalPath.ToLower() == @"\".ToLower())
                                            {
                                                FileLogicalPath = logicalPathPrefix1 + FileLogicalPath;
                                                goto re;
                                            }
                                        }
                                    }

                                    // For clustered components, strFileLogicalPath maps SharePath
                                    // to LogicalPath the same way as the ".rdc" case. A share
                                    // match is required, or First() throws into the empty catch.
                                    // FileLogicalPath then goes through the ClusterLogicalPath
                                    // strip once more.
                                    if (m_ComponentType == "wincluster")
                                    {
                                        string strFileLogicalPath = objFileInfo.FullName.Replace(@"\\?\UNC\", @"\\");
                                        var file = m_IFSAShareInfo
                                               .Where(share =>
                                                 strFileLogicalPath.ToLower()
                                                       .StartsWith(share.SharePath.ToLower()));


                                        try
                                        {
                                            var SharePath = file.First().SharePath;
                                            var LogicalPath = file.First().LogicalPath;
                                            var index = strFileLogicalPath.IndexOf(SharePath, StringComparison.OrdinalIgnoreCase);
                                            strFileLogicalPath = strFileLogicalPath.Remove(index, SharePath.Length);
                                            strFileLogicalPath = strFileLogicalPath.Insert(index, LogicalPath);
                                        }
                                        catch { }


                                        var file1 = m_IFSAShareInfo
                                                .Where(share =>
                                                        FileLogicalPath.ToLower()
                                                            .StartsWith(share.ClusterLogicalPath.ToLower()));

                                        if (file1.Count() > 0)
                                        {
                                            var existingPathPrefix1 = file1.First().ClusterLogicalPath;
                                            var logicalPathPrefix1 = file1.First().ClusterLogicalPath;


                                            var index = FileLogicalPath.IndexOf(existingPathPrefix1, StringComparison.OrdinalIgnoreCase);

                                            if (FileLogicalPath.ToLower() != @"\\".ToLower())
                                                FileLogicalPath = FileLogicalPath.Remove(index, existingPathPrefix1.Length);
                                            re:
                                            if (FileLogicalPath.ToLower().StartsWith(@"\\\"))
                                                FileLogicalPath = FileLogicalPath.Replace(@"\\\", @"\\");
                                            else if (FileLogicalPath.ToLower().StartsWith(@"\\"))
                                                FileLogicalPath = FileLogicalPath.Replace(@"\\", @"\\\");
                                            else if (FileLogicalPath.ToLower().All(char.IsLetter))
                                            {
                                                FileLogicalPath = logicalPathPrefix1 + @"\" + FileLogicalPath;
                                                goto re;
                                            }
                                            else if (FileLogicalPath.ToLower() == @"\".ToLower())
                                            {
                                                FileLogicalPath = logicalPathPrefix1 + FileLogicalPath;
                                                goto re;
                                            }
                                        }
                                    }
                                    #endregion new profile matches exact profile code

                                    var LmdtFormat = objFileInfo.LastWriteTime.ToString("s");
                                    string LastModifiedDateTimeSizeInString = "<PCHK>" + ObjProfile.ProfileChecksum + "</PCHK><DATE>" + LmdtFormat + "</DATE><SIZE>" + objFileInfo.Length.ToString() + "</SIZE>";

                                    // The same four streams are written as in the parallel pass.
                                    bool bCheckSum = m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "lp_ddc", strTags);
                                    m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "pi", iProfileID.ToString());
                                    m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "DATE_SIZE", LastModifiedDateTimeSizeInString);

                                    var ct = DateTime.Now.ToString("s");
                                    m_PInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "ct", ct);
                                    // Every file retagged in this pass is still logged with a
                                    // "File Failed to Open." row.
                                    InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "File Failed to Open.", DateTime.Now, "", FileServer, iProfileID);

                                    // The full name is put in plain UNC form and always ends with
                                    // a backslash, so fn is a per-file key compared with
                                    // strLastDir.
                                    var fn = objFileInfo.FullName;
                                    if (fn.StartsWith(@"\\?\UNC\"))
                                        fn = fn.Replace(@"\\?\UNC\", @"\\");
                                    if (!fn.EndsWith(@"\"))
                                        fn = fn + @"\";

                                    if (fn != strLastDir)
                                    {
                                        // When fn differs from the previous one, pending audit
                                        // rows are copied to a DataTable and bulk-written to
                                        // tbl_DDC_AuditLogs. Columns are mapped by position, since
                                        // no mappings are set. The list is cleared only after a
                                        // successful write.
                                        if (m_AuditLogList.ToList().Count > 0)
                                        {
                                            DataTable m_tempdt = new DataTable("AuditData");
                                            m_tempdt = m_AuditLogList.CopyToDataTable();

                                            using (SqlBulkCopy sqlbulk = new SqlBulkCopy(m_ConfigDBCon))
                                            {
                                                //Perform the bulkcopy
                                                sqlbulk.DestinationTableName = "tbl_DDC_AuditLogs";

                                                sqlbulk.WriteToServer(m_tempdt);
                                            }

                                            m_AuditLogList.Clear();
                                        }
                                    }
                                    strLastDir = fn;
                                    ToRemove.Add(objFileInfo);
                                    iLocalFileCount++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed retry adds the file back to FailedFiles only if it is
                                // not already there.
                                if (!ex.Message.Contains("Stop was called after Break was called"))
                                {
                                    lock (Locker_FailedFilesCount)
                                    {
                                        if (!FailedFiles.Contains(objFileInfo))
                                            FailedFiles.Add(objFileInfo);
                                    }
                                }

                            }


                        }

                        // Flushes any audit rows left after the last retry, or after a stop.
                        if (m_AuditLogList.ToList().Count > 0)
                        {
                            DataTable m_tempdt = new DataTable("AuditData");
                            m_tempdt = m_AuditLogList.CopyToDataTable();

                            using (SqlBulkCopy sqlbulk = new SqlBulkCopy(m_ConfigDBCon))
                            {
                                //Perform the bulkcopy
                                sqlbulk.DestinationTableName = "tbl_DDC_AuditLogs";

                                sqlbulk.WriteToServer(m_tempdt);
                            }

                            m_AuditLogList.Clear();
                        }
                    }

                }
                // When the body completes, the checksum is updated once more and both failure
                // collections are emptied, so no failures carry into the next call. If an
                // exception reaches the outer catch, this clearing is skipped.
                SqlHelper.ExecuteProcedure("sp_DDC_UpdateProfileChecksum", new { Profile_Checksum = ObjProfile.ProfileChecksum, ProfileID = ObjProfile.ProfileID, ProfileName = ObjProfile.ProfileName });
                FailedFiles.Clear();
                m_ProfileFailedCount.Clear();


            }
            catch (Exception ex)
            {
                // Errors are only logged; the caller sees a normal return.
                string strLogFileName2 = GetResultFilePath(0, "", ObjProfile.ProfileName);
                WriteErrorLog("Error in GetSensitiveFolderInfo: " + ex.Message, "", m_LogFolderpath, false);

            }


        }

    }
}
