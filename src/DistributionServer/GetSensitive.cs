/*
 * Maps share paths to the local paths behind them on their file servers, and runs the per-profile
 * scan of files and folders. Windows UNC paths are resolved through WMI Win32_Share queries, and
 * Unix share paths through the preloaded m_UnixShareInfo list. Both scan methods run the files
 * through Parallel.ForEach with up to THREADCOUNT threads, gather each file's output into one
 * string, commit it once with SqlHelper.CommitToFile and then call DeleteInsensitiveFile.
 * checkNewOrModified and its Linux twin report whether a file's stored signature still matches its
 * profile checksum, write time and size. The InsertFailedData overloads move failure rows from
 * m_FailedDataTable through m_TempFailedDataTable into the main database or SQLite, and the image
 * helpers turn a folder of pictures into memory streams and join their OCR text.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Reflection;
using System.Security.Principal;
using DataAccessLayer;
using Renci.SshNet;
using XMLManager;
using System.Management;
using System.Net.NetworkInformation;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Concurrent;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        /// <summary>
        /// Resolves a UNC path to the local folder behind the share by asking the server over WMI
        /// for the share's path, then appending the remaining segments. For example, \\srv\data\a\b
        /// splits into srv, data, a, b; if share data reports D:\Data, the result is D:\Data\a\b.
        /// The first failure retries once, with bIsFirst set so the retry cannot recurse again. A
        /// second failure returns the path with the leading double backslash removed, followed by
        /// ": " and the exception message, so callers get a string and never an exception.
        /// </summary>
        public string GetLogicalPathFromSharePath(string UNCPath, string DomainNameWithUserName, string Password, bool bIsFirst = false, bool bIsLocal = false)
        {
            string path = string.Empty;

            try
            {
                if (!bIsLocal)
                {
                    // Removes every double backslash, not just the leading one, so the split below
                    // yields server, share, then subfolders.
                    UNCPath = UNCPath.Replace("\\\\", "");
                    string[] NetworkCredentialName = UNCPath.Split(new char[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries);

                    // With only a server and no share there is nothing to query, so the stripped
                    // path is returned as it is.
                    if (NetworkCredentialName.Length < 2)
                    {
                        return UNCPath;
                    }

                    ConnectionOptions options = new ConnectionOptions();
                    options.Username = DomainNameWithUserName;
                    options.Password = Password;
                    ManagementScope scope = new ManagementScope("\\\\" + NetworkCredentialName[0] + "\\root\\cimv2", options);
                    // Single quotes in the share name are backslash-escaped so the WQL string
                    // literal stays closed.
                    SelectQuery query = new SelectQuery("Select * From Win32_Share Where Name = '" + NetworkCredentialName[1].Replace("'", "\\'") + "'");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                    // If several shares match, the last one enumerated wins. If none match, path
                    // stays empty, and the loop below then builds a rooted-less result such as
                    // \a\b.
                    foreach (ManagementObject wmi_HD in searcher.Get())
                    {
                        path = wmi_HD["path"].ToString();
                    }

                    if (NetworkCredentialName.Length > 2)
                    {
                        for (int i = 2; i < NetworkCredentialName.Length; i++)
                        {
                            // Adds a separator only when the path does not already end in one, so
                            // a share rooted at a drive such as C:\ becomes C:\a and not C:\\a.
                            path = path.EndsWith("\\") ? path + NetworkCredentialName[i] : path + "\\" + NetworkCredentialName[i];
                        }
                    }
                }
                else
                {
                    // Same steps as the remote branch, but the connection carries no credentials,
                    // because WMI rejects credentials on a local connection.
                    UNCPath = UNCPath.Replace("\\\\", "");
                    string[] NetworkCredentialName = UNCPath.Split(new char[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries);

                    if (NetworkCredentialName.Length < 2)
                    {
                        return UNCPath;
                    }

                    ManagementScope scope = new ManagementScope("\\\\" + NetworkCredentialName[0] + "\\root\\cimv2");
                    SelectQuery query = new SelectQuery("Select * From Win32_Share Where Name = '" + NetworkCredentialName[1].Replace("'", "\\'") + "'");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                    foreach (ManagementObject wmi_HD in searcher.Get())
                    {
                        path = wmi_HD["path"].ToString();
                    }

                    if (NetworkCredentialName.Length > 2)
                    {
                        for (int i = 2; i < NetworkCredentialName.Length; i++)
                        {
                            path = path.EndsWith("\\") ? path + NetworkCredentialName[i] : path + "\\" + NetworkCredentialName[i];
                        }
                    }
                }

                return path;
            }
            catch (Exception ex)
            {
                // Only the first failure retries. The recursive call passes the already-stripped
                // UNCPath, which splits into the same segments.
                if (!bIsFirst)
                {
                    // WMI raises this message when credentials are given for the local machine, so
                    // the retry switches to the credential-less branch.
                    if(ex.Message.Contains("User credentials cannot be used for local connections"))
                    {
                        bIsLocal = true;
                        return GetLogicalPathFromSharePath(UNCPath, "", "", true, bIsLocal);
                    }
                    else
                    {
                        // Any other error retries with the bare user name, the text after the last
                        // backslash, for example svc from CORP\svc.
                        string UserName = DomainNameWithUserName.Split('\\').Last();
                        return GetLogicalPathFromSharePath(UNCPath, UserName, Password, true, false);
                    }
                }
                else
                    return (UNCPath +": "+ ex.Message);
            }
        }

        /// <summary>
        /// Maps a Unix share path to its logical path by finding the first m_UnixShareInfo entry
        /// whose SharePath occurs anywhere in the given path. The remainder after that share prefix
        /// is then appended. Any exception is swallowed, and whatever LogicalPath holds at that
        /// point is returned.
        /// </summary>
        public string GetLogicalPathFromSharePathInLinuxAndUnix(string SharePath)
        {
            string LogicalPath = string.Empty;

            try
            {
                // Find returns the first match in list order, so when one configured share path is
                // contained in another, the one listed first decides the result.
                UnixShareInfo ObjUnixShareInfo = m_UnixShareInfo.Find(x => SharePath.Contains(x.SharePath));

                if (ObjUnixShareInfo != null)
                    LogicalPath = ObjUnixShareInfo.LogicalPath;

                string SubData = SharePath.Replace(ObjUnixShareInfo.SharePath, "");

                // The remainder is appended only when it is longer than two characters, so a
                // leftover of one or two characters, such as a trailing slash, is dropped.
                if (!string.IsNullOrEmpty(SubData) && SubData.Length > 2)
                    LogicalPath += SubData;
            }
            catch (Exception)
            {
            }

            return LogicalPath;
        }

        // Linux, Unix, Windows Files
        public void GetSensitive(Profile ObjProfile, IEnumerable<FileInfo> Files, List<XMLManager.Pattern> IRegexProfileCollection, List<XMLManager.Pattern> IStringProfileCollection, List<XMLManager.Pattern> ICaseStringProfileCollection, string FileServer = "", int ProfileID = 0, bool bIsFirst = true)
        {
            // Accumulates the classification output of every file in this batch. It is written to
            // disk once, after all threads have finished.
            string strInterimFileContent = string.Empty;
            int iLocalFileCount = 0;
            // The FileServer argument is always replaced by the instance's m_FileServer.
            FileServer = m_FileServer;

            // Linux
            SshClient ObjSshClient = null;
            if (m_ComponentType == "linux")
            {
                // A single SSH connection is opened per call and handed to the worker, so all
                // parallel ClassifyFile calls share it.
                ObjSshClient = m_LinuxExtAttribute.LinuxSSHConnection(m_LinuxIP, m_LinuxUserWithDomainName, m_LinuxPassword);
            }

            WriteErrorLog("Thread Count : " + THREADCOUNT, "", m_LogFolderpath);

            try
            {
                // One worker instance is shared by every thread. It carries this object as gv plus
                // the profile and pattern lists, and it builds up the interim content that is read
                // back after the loop.
                FileScanWorker ObjWorker = new FileScanWorker { gv = this, FileServer = FileServer, ObjProfile = ObjProfile, ProfileID = ProfileID, bIsFirst = bIsFirst, ObjSshClient = ObjSshClient,
                    IRegexProfileCollection = IRegexProfileCollection, IStringProfileCollection = IStringProfileCollection, ICaseStringProfileCollection = ICaseStringProfileCollection,
                    iLocalFileCount = iLocalFileCount, strInterimFileContent = strInterimFileContent };
                // Parallel.ForEach returns only after every file has been handled or the loop has
                // been stopped through state. Only then is the worker's collected output complete.
                Parallel.ForEach(Files, new ParallelOptions { MaxDegreeOfParallelism = THREADCOUNT }, (objFileInfo, state) =>
                {
                    ObjWorker.ClassifyFile(objFileInfo, state);
                });
                strInterimFileContent = ObjWorker.strInterimFileContent;

                if (!string.IsNullOrEmpty(strInterimFileContent))
                {
                    // The whole batch is written in one call, using the instance's extension and
                    // profile name. Clearing the string before GC.Collect lets the large buffer be
                    // reclaimed.
                    SqlHelper.CommitToFile(strInterimFileContent, m_Extension, m_ProfileName);

                    strInterimFileContent = string.Empty;
                    GC.Collect();
                }

                // Runs after the commit, so insensitive-file cleanup sees the results of the batch
                // just written.
                DeleteInsensitiveFile();

                WriteErrorLog("Profile Name : " + m_ProfileName + " Total Classified Files Counts : " + m_ScannedFilesCount + "  Total Failed Files Count : " + m_FailedFilesCount + " Total Size : " + dScannedFileInGB + " GB", "", m_LogFolderpath);
            }
            catch (Exception Ex)
            {
                // Parallel.ForEach wraps thread failures in an AggregateException, whose message
                // starts with this text. Only that case records a failure row, which is keyed to
                // the directory of the last file in the sequence.
                if(Ex.Message.StartsWith("One or more errors occurred"))
                {
                    lock (Locker_FailedFilesCount)
                    {
                        InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, Files.Last().DirectoryName, Ex.Message, DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                    }
                }

                WriteErrorLog("Get GetSensitive Function : ", Ex.Message, m_LogFolderpath);
            }
        }

        // Folder Related
        public void GetSensitiveFolder(Profile ObjProfile, IEnumerable<FileInfo> Files, List<XMLManager.Pattern> IRegexProfileCollection, List<XMLManager.Pattern> IStringProfileCollection, List<XMLManager.Pattern> ICaseStringProfileCollection, string FileServer = "", int ProfileID = 0, bool bIsFirst = true)
        {
            // Shared by all loop threads, so every append below is done under
            // Locker_ScannedFilesCount.
            string strInterimFileContent = string.Empty;
            int iLocalFileCount = 0;
            FileServer = m_FileServer;
            Assembly objExecutor = Assembly.GetExecutingAssembly();

            try
            {
                Parallel.ForEach(Files, new ParallelOptions { MaxDegreeOfParallelism = THREADCOUNT }, (objFileInfo, state) =>
                {
                    // Attribute Code
                    // Check File is Modified or Not and Send Bit To SysazoDDC.exe for Insert Remove Attribute
                    bool bNeedToModify = checkNewOrModified(ObjProfile, objFileInfo, ObjProfile.ProfileChecksum, bIsFirst, FileServer, ProfileID);

                    // Read Content
                    string Content = "<REF>" + objFileInfo.FullName + "</REF>" + SqlHelper.ScanFolder(objFileInfo.CreationTime, objFileInfo.Name, objFileInfo.FullName, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, bIsFirst, ObjProfile, FileServer);

                    // String concatenation is not atomic, so without this lock parallel threads
                    // could drop each other's content or miscount files.
                    lock (Locker_ScannedFilesCount)
                    {
                        strInterimFileContent += Content;
                        iLocalFileCount += 1;
                    }
                });

                if (!string.IsNullOrEmpty(strInterimFileContent))
                {
                    // As in GetSensitive, the batch is committed once, and DeleteInsensitiveFile
                    // runs only after that commit.
                    SqlHelper.CommitToFile(strInterimFileContent, m_Extension, m_ProfileName);

                    strInterimFileContent = string.Empty;
                    GC.Collect();
                }

                DeleteInsensitiveFile();
            }
            catch (Exception Ex)
            {
                if(Ex.Message.StartsWith("One or more errors occurred"))
                {
                    lock (Locker_FailedFilesCount)
                    {
                        InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, Files.Last().DirectoryName, Ex.Message, DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                    }
                }

                WriteErrorLog("Get GetSensitive Function : ", Ex.Message, m_LogFolderpath);
            }
        }

        /// <summary>
        /// Runs OCR on each image stream with up to five threads and joins the texts, each preceded
        /// by a newline. The texts are joined in completion order, which can differ from list
        /// order. If anything throws, whatever text was gathered so far is returned.
        /// </summary>
        private string ProcessImageFiles(List<Stream> ObjImageCollection)
        {
            string recText = "";

            var SmallData = new StringBuilder();

            try
            {
                WriteErrorLog("Total Image Count " + ObjImageCollection.Count(), "", m_LogFolderpath);

                WriteErrorLog("Start ->  All Image Content Reading Start With " + 5 + " Thread " , "", m_LogFolderpath);
                
                Parallel.ForEach(ObjImageCollection, new ParallelOptions { MaxDegreeOfParallelism = 5 }, (objFileStream, state) =>
                {
                    string ImageText = ObjOCR.OCRTesseract(objFileStream);

                    // StringBuilder is not thread-safe, so appends from the parallel OCR calls are
                    // serialised on the builder itself.
                    lock (SmallData)
                    {
                        SmallData.Append(Environment.NewLine + ImageText);
                    }
                });

                recText = SmallData.ToString();

                WriteErrorLog("End -> All Image Content Reading Start With " + 5 + " Thread ", "", m_LogFolderpath);

                // Larger batches, more than 100 images, get a one-second pause before Dispose is
                // called on this instance.
                if (ObjImageCollection.Count() > 100)
                {
                    Thread.Sleep(1000);
                }

                Dispose();
            }
            catch (Exception)
            {
                recText = SmallData.ToString();
            }

            return recText;
        }

        /// <summary>
        /// Loads every file directly inside ImageFolderPath as a Bitmap, re-encodes it as BMP into
        /// a new MemoryStream, and returns the streams. It then deletes every file in the folder,
        /// including files that failed to load. Errors outside the per-file loop are swallowed, and
        /// the streams gathered so far are returned.
        /// </summary>
        private List<Stream> ReadImageFiles(string ImageFolderPath)
        {
            List<Stream> ObjImgStreamColl = new List<Stream>();
            List<string> ObjColl = new List<string>();
            int x;

            try
            {
                ObjColl = Directory.EnumerateFiles(ImageFolderPath).ToList();

                WriteErrorLog("Total Image Count " + ObjColl.Count(), "", m_LogFolderpath);

                WriteErrorLog("Start ->  All Image Content Reading Start With " + 5 + " Thread ", "", m_LogFolderpath);

                Parallel.ForEach(ObjColl, new ParallelOptions { MaxDegreeOfParallelism = 5 }, (objFileStream, state) =>
                {
                    try
                    {
                        // The using block disposes the Bitmap and releases its hold on the source
                        // file before the delete loop below runs. The MemoryStream copy is what
                        // the returned list keeps.
                        using (var objStream = new Bitmap(objFileStream))
                        {
                            Stream objMemStream = new MemoryStream();

                            objStream.Save(objMemStream, ImageFormat.Bmp);

                            // List<T> is not safe for concurrent Add, so additions from the five
                            // loop threads are locked on the list.
                            lock (ObjImgStreamColl)
                            {
                                ObjImgStreamColl.Add(objMemStream);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog("ReadImageFiles : " + objFileStream + " " + ex.Message, "", m_LogFolderpath);
                    }
                });

                WriteErrorLog("End -> All Image Content Reading Start With " + 5 + " Thread ", "", m_LogFolderpath);

                Thread.Sleep(1000);

                // Deletes every enumerated path. If one delete throws, the outer catch ends the
                // loop, the remaining files stay on disk, and the list is still returned.
                for (x = 0; x < ObjColl.Count(); x++)
                {
                    File.Delete(ObjColl[x]);
                }

                Dispose();
            }
            catch (Exception)
            {

            }
            return ObjImgStreamColl;
        }


        /// <summary>
        /// Translates a UNC path whose server is the third segment and share the fourth into the
        /// server-local path. For example, \\?\UNC\srv\docs\a splits into ?, UNC, srv, docs, a.
        /// Share roots are cached in the static UNCToLogicalPath, keyed by share name alone. Any
        /// failure returns the input unchanged.
        /// </summary>
        private static string TranslateUncToLogicalPath(string uncPath, string userName, string password)
        {
            try
            {
                string[] Explodedpath = uncPath.Replace("\\\\", "").Split(new char[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Fewer than four segments means there is no share segment to resolve, so the
                // input is returned as it is.
                if (Explodedpath.Length < 4)
                    return uncPath;

                if (UNCToLogicalPath.ContainsKey(Explodedpath[3]))
                {
                    // On a cache hit, no WMI call is made. The cached root is normalised to end in
                    // exactly one backslash, and the segments after the share are appended.
                    String SharePath = UNCToLogicalPath[Explodedpath[3]].TrimEnd('\\') + "\\";
                    for (int i = 4; i < Explodedpath.Length; i++)
                    {
                        SharePath = SharePath.EndsWith("\\") ? SharePath + Explodedpath[i] : SharePath + "\\" + Explodedpath[i];
                    }
                    return SharePath;
                }

                ManagementScope scope = new ManagementScope("\\\\" + Explodedpath[2] + "\\root\\cimv2");
                // In a WQL literal each doubled backslash stands for one, so this also matches a
                // share whose Name is stored as \\server\share.
                string FormatedShareName = "\\\\\\\\" + Explodedpath[2] + "\\\\" + Explodedpath[3].Replace("'", "\\'");

                SelectQuery query = new SelectQuery("Select * From Win32_Share Where Name = '" + Explodedpath[3].Replace("'", "\\'") + "' or Name = '" + FormatedShareName + "'");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection result = null;
                // The first attempt uses the process's own identity. Its errors are swallowed so
                // that the credentialed attempt below can run.
                try
                {
                    result = searcher.Get();
                }
                catch { }

                // Only an empty or failed anonymous result triggers the second query, which runs
                // with impersonation, userName and the decrypted password. An error there goes to
                // the outer catch and returns uncPath.
                if (result == null || result.Count <= 0)
                {
                    scope = new ManagementScope("\\\\" + Explodedpath[2] + "\\root\\cimv2");
                    ConnectionOptions co = new ConnectionOptions();
                    co.Impersonation = ImpersonationLevel.Impersonate;
                    co.Username = userName;
                    co.Password = ZalveDex.SysazoEncryption.DecryptString(password);
                    scope.Options = co;
                    query = new SelectQuery("Select * From Win32_Share Where Name = '" + Explodedpath[3].Replace("'", "\\'") + "' or Name = '" + FormatedShareName + "'");
                    searcher = new ManagementObjectSearcher(scope, query);
                    result = searcher.Get();
                }

                String sPath = string.Empty;
                String LogicalPath = string.Empty;
                // sPath receives the share root plus the subfolders, while LogicalPath keeps only
                // the root. The root is what gets cached, so it can be reused for other paths
                // under the same share.
                foreach (ManagementObject wmi_HD in result)
                {
                    sPath = wmi_HD["path"].ToString();
                    LogicalPath = wmi_HD["path"].ToString();
                }

                if (Explodedpath.Length > 4)
                {
                    for (int i = 4; i < Explodedpath.Length; i++)
                    {
                        sPath = sPath.EndsWith("\\") ? sPath + Explodedpath[i] : sPath + "\\" + Explodedpath[i];

                    }
                }
                // Dictionary.Add throws when the key already exists. If another call has already
                // cached this share, the outer catch returns the untranslated uncPath.
                UNCToLogicalPath.Add(Explodedpath[3], LogicalPath);

                return sPath;
            }
            catch (Exception Ex)
            {
                String message = Ex.Message;
                return uncPath;
            }
        }

        /// <summary>
        /// Counts a processed file and, after every 1001 calls, sets CopyDataTable and may refresh
        /// the main database connection. It then moves rows from m_FailedDataTable into
        /// m_TempFailedDataTable and tries to flush those rows. The two ref flags carry
        /// pending-swap and pending-flush state between calls, so the caller must pass the same
        /// variables each time.
        /// </summary>
        private void InsertFailedData(FileInfo objFileInfo, String Tags, bool bIsFirst, ref bool TempFailedDT, ref bool CopyDataTable, ErrorDetail ObjErrorDetails)
        {
            try
            {
                lock (Locker_ScannedFilesCount)
                {
                    if (bIsFirst)
                        m_ScannedFilesCount += 1;

                    iTempCount += 1;

                    // One Time Send Query to  Database
                    if (iTempCount > 1000)
                    {
                        // GC For RAM Optimisation
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        iTempCount = 0;

                        // For Failed DataTable First Swap
                        CopyDataTable = true;

                        // Check Time Is There any RealTime Configuration Change Every 180 Minute
                        // Get and Validate New DB Connection From Database
                        if (CheckTimeIntervalInMin(180, ref dLastWriteTime) && !m_bIsMainSQLRunning)
                        {
                            bool bDBInfoResult = ReadDBInfo(m_ObjProfile);
                            bool bDBSQLCon = MakeSQLConnection(m_DBInfo);
                            bool bErrorDetail = CheckErrorTableExistance();

                            // The main database is marked as running only when the DB info was
                            // read, the connection was made and the error table exists. Any false
                            // result leaves it marked as not running.
                            if (bDBInfoResult && bDBSQLCon != false && bErrorDetail != false)
                            {
                                m_bIsMainSQLRunning = true;

                                if (!m_bSQLiteToMainDB)
                                {
                                    // Check and Transfer Failed Record From Local DB to Main DB
                                    SQLiteToMainDB();
                                }
                            }
                            else
                            {
                                m_bIsMainSQLRunning = false;
                            }
                        }
                    }
                }

                // Swap First
                if (CopyDataTable)
                {
                    lock (Locker_FailedFilesCount)
                    {
                        // When m_FailedDataTable is empty, CopyDataTable stays true, so the swap
                        // is retried on the next call.
                        if (m_FailedDataTable.Rows.Count > 0)
                        {
                            // Merging the still-unflushed temp rows in first means the copy that
                            // replaces m_TempFailedDataTable keeps them along with the new
                            // failures.
                            m_FailedDataTable.Merge(m_TempFailedDataTable);
                            m_TempFailedDataTable = m_FailedDataTable.Copy();

                            m_FailedDataTable.Clear();
                            TempFailedDT = true;
                            CopyDataTable = false;
                        }
                    }
                }

                // Swap After Insert In Database
                if (TempFailedDT)
                {
                    lock (Locker_FailedDataTable)
                    {
                        if (m_TempFailedDataTable.Rows.Count > 0)
                        {
                            // While m_bSQLiteToMainDB is set, rows go straight to SQLite.
                            // Otherwise the main database is tried first, and SQLite receives the
                            // rows when that bulk insert returns false.
                            if (m_bSQLiteToMainDB)
                            {
                                if (InsertRowInSQLite(m_TempFailedDataTable))
                                {
                                    // The table is cleared and the flag reset only after a
                                    // successful SQLite write, so rows survive a failed write and
                                    // are retried on the next call.
                                    m_TempFailedDataTable.Clear();
                                    TempFailedDT = false;
                                }
                            }
                            else
                            {
                                // Insert Error Details in Error Table
                                if (!BulkErrorInfoInsertInMainDB(m_TempFailedDataTable))
                                {
                                    if (InsertRowInSQLite(m_TempFailedDataTable))
                                    {
                                        m_TempFailedDataTable.Clear();
                                        TempFailedDT = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
         
        // Over for Failed DataTable First Swap
        private void InsertFailedData(ref bool TempFailedDT, ref bool CopyDataTable)
        {
            try
            {
                // GC For RAM Optimisation
                GC.Collect();
                GC.WaitForPendingFinalizers();

                // For Failed DataTable First Swap
                CopyDataTable = true;

                // Check Time Is There any RealTime Configuration Change Every 180 Minute
                // Get and Validate New DB Connection From Database
                if (CheckTimeIntervalInMin(180, ref dLastWriteTime) && !m_bIsMainSQLRunning)
                {
                    bool bDBInfoResult = ReadDBInfo(m_ObjProfile);
                    bool bDBSQLCon = MakeSQLConnection(m_DBInfo);
                    bool bErrorDetail = CheckErrorTableExistance();

                    if (bDBInfoResult && bDBSQLCon != false && bErrorDetail != false)
                    {
                        m_bIsMainSQLRunning = true;

                        if (!m_bSQLiteToMainDB)
                        {
                            // Check and Transfer Failed Record From Local DB to Main DB
                            SQLiteToMainDB();
                        }
                    }
                    else
                    {
                        m_bIsMainSQLRunning = false;
                    }
                }


                // Swap First
                if (CopyDataTable)
                {
                    lock (Locker_FailedFilesCount)
                    {
                        if (m_FailedDataTable.Rows.Count > 0)
                        {
                            m_FailedDataTable.Merge(m_TempFailedDataTable);
                            m_TempFailedDataTable = m_FailedDataTable.Copy();

                            m_FailedDataTable.Clear();
                            TempFailedDT = true;
                            CopyDataTable = false;
                        }
                    }
                }

                // Swap After Insert In Database
                if (TempFailedDT)
                {
                    lock (Locker_FailedDataTable)
                    {
                        if (m_TempFailedDataTable.Rows.Count > 0)
                        {
                            if (m_bSQLiteToMainDB)
                            {
                                if (InsertRowInSQLite(m_TempFailedDataTable))
                                {
                                    m_TempFailedDataTable.Clear();
                                    TempFailedDT = false;
                                }
                            }
                            else
                            {
                                // Insert Error Details in Error Table
                                if (!BulkErrorInfoInsertInMainDB(m_TempFailedDataTable))
                                {
                                    if (InsertRowInSQLite(m_TempFailedDataTable))
                                    {
                                        m_TempFailedDataTable.Clear();
                                        TempFailedDT = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns false when the file's DATE_SIZE alternate stream holds exactly the signature
        /// built from the profile checksum, last write time and size, meaning the file is
        /// unchanged; otherwise it returns true. On an exception it also returns true, after
        /// recording the file as failed.
        /// </summary>
        public bool checkNewOrModified(Profile ObjProfile, FileInfo ObjFileInfo, string ProfileCheckSum, bool bIsFirst, string FileServer, int ProfileId)
        {
            bool bNeedToModify = true;

            try
            {
                Int64 FileSize = ObjFileInfo.Length;
                // The date is built from fixed parts with literal separators, giving MM/dd/yyyy
                // HH:mm:ss in 24-hour time regardless of culture, so it can be compared as a
                // string with the stored value.
                string Date = ObjFileInfo.LastWriteTime.ToString("MM") + "/" + ObjFileInfo.LastWriteTime.ToString("dd") + "/" + ObjFileInfo.LastWriteTime.ToString("yyyy") + " " + ObjFileInfo.LastWriteTime.ToString("HH") + ":" + ObjFileInfo.LastWriteTime.ToString("mm") + ":" + ObjFileInfo.LastWriteTime.ToString("ss");
                // For example, checksum abc and a 2048-byte file give
                // <PCHK>abc</PCHK><DATE>...</DATE><SIZE>2048</SIZE>. Any change in checksum, write
                // time or size breaks the match.
                string ProfileDateSize = "<PCHK>" + ProfileCheckSum + "</PCHK><DATE>" + Date + "</DATE><SIZE>" + FileSize.ToString() + "</SIZE>";


                // Retrive Attribute For Every File check wheater it is New or Not
                string ReadAlternateStreamData = PInvokeWin32Api.ReadAlternateStream(ObjFileInfo.FullName, "DATE_SIZE");
                // A zero-byte file with an empty stream skips the comparison and is always treated
                // as new or modified.
                if (ReadAlternateStreamData != "" || FileSize != 0)
                {
                    Assembly ExecutingAssembly = Assembly.GetExecutingAssembly();
                    // When the executing assembly's path ends with the name checked here, the
                    // comparison is bypassed and every file is reported as needing work.
                    if (!ExecutingAssembly.Location.EndsWith("SysazoDDCExt.exe") && ProfileDateSize == ReadAlternateStreamData)
                    {
                        lock (Locker_ScannedFilesCount)
                        {
                            // Unchanged files count as scanned only on the first pass.
                            if (bIsFirst)
                                m_ScannedFilesCount += 1;
                        }

                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // On the first pass, failures are only collected in FailedFiles for a later pass.
                // Contains compares FileInfo objects by reference, because FileInfo does not
                // override Equals. On later passes, a failure row is written to the failed data
                // table instead.
                if (bIsFirst)
                {
                    lock (Locker_FailedFilesCount)
                    {
                        if (!FailedFiles.Contains(ObjFileInfo))
                            FailedFiles.Add(ObjFileInfo);
                    }
                }
                else
                {
                    lock (Locker_FailedFilesCount)
                    {
                        InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, ObjFileInfo.FullName, ex.Message, DateTime.Now, "", FileServer, ProfileId, 0, 0, "", "");
                    }
                }
            }

            return bNeedToModify;
        }

        /// <summary>
        /// Same check as checkNewOrModified, but the stored signature is read as a DATE_SIZE
        /// attribute over the given SSH connection at LinuxLogicalPath, rather than from an NTFS
        /// alternate stream.
        /// </summary>
        public bool checkNewOrModifiedInLinux(Profile ObjProfile, FileInfo ObjFileInfo, string ProfileCheckSum, bool bIsFirst, string FileServer, int ProfileId, SshClient ObjSshClient, String LinuxLogicalPath)
        {
            bool bNeedToModify = true;

            try
            {
                Int64 FileSize = ObjFileInfo.Length;
                string Date = ObjFileInfo.LastWriteTime.ToString("MM") + "/" + ObjFileInfo.LastWriteTime.ToString("dd") + "/" + ObjFileInfo.LastWriteTime.ToString("yyyy") + " " + ObjFileInfo.LastWriteTime.ToString("HH") + ":" + ObjFileInfo.LastWriteTime.ToString("mm") + ":" + ObjFileInfo.LastWriteTime.ToString("ss");
                string ProfileDateSize = "<PCHK>" + ProfileCheckSum + "</PCHK><DATE>" + Date + "</DATE><SIZE>" + FileSize.ToString() + "</SIZE>";


                // Retrive Attribute For Every File check wheater it is New or Not
                string ReadAlternateStreamData = m_LinuxExtAttribute.GetAttribute(ObjSshClient, LinuxLogicalPath, "DATE_SIZE");
                if (ReadAlternateStreamData != "" || FileSize != 0)
                {
                    Assembly ExecutingAssembly = Assembly.GetExecutingAssembly();
                    // Matching rules, including the executable-name bypass and first-pass
                    // counting, are the same as in the Windows version.
                    if (!ExecutingAssembly.Location.EndsWith("SysazoDDCExt.exe") && ProfileDateSize == ReadAlternateStreamData)
                    {
                        lock (Locker_ScannedFilesCount)
                        {
                            if (bIsFirst)
                                m_ScannedFilesCount += 1;
                        }

                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                if (bIsFirst)
                {
                    lock (Locker_FailedFilesCount)
                    {
                        if (!FailedFiles.Contains(ObjFileInfo))
                            FailedFiles.Add(ObjFileInfo);
                    }
                }
                else
                {
                    lock (Locker_FailedFilesCount)
                    {
                        InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, ObjFileInfo.FullName, ex.Message, DateTime.Now, "", FileServer, ProfileId, 0, 0, "", "");
                    }
                }
            }

            return bNeedToModify;
        }
    }
}
