/*
 * Runs one classification scan for a profile and reports whether it got through without an
 * unhandled error. It first records profile settings and prepares a per-profile cache folder, a
 * central SQL Server connection and a local SQLite database. It then normalizes the include and
 * exclude file-type masks and has MakeListOfPattern fill the pattern lists. For each share folder
 * it resolves the path, impersonates the profile account, connects to the share and walks the
 * folder tree breadth-first, passing each folder to GetAllFilesFromFolder. Afterwards it retries
 * failed files, flushes failed-file rows, commits the SQLite transaction opened before scanning,
 * copies SQLite data to the central database and moves cache files aside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Data.SQLite;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DistributionServer
{
    #region DistributedClassification

    public partial class DistributedClassification : IDisposable
    {
        #region StartDistributedServer
        /// <summary>
        /// Returns true unless an exception reaches the outer catch. Failures while connecting to
        /// or scanning a single share folder are logged and stored in ErrorString, but they leave
        /// the result true. ProfileID is kept in m_nProfileId and is also passed to the scanning
        /// and retry calls.
        /// </summary>
        public bool StartDistributedServer(XMLManager.Profile ObjProfile, int ProfileID = 0)
        {
            bool bFlag = true;
            Thread tSQLiteToMainDB = null;

            try
            {
                m_ProfileName = ObjProfile.Name;
                m_ObjProfile = ObjProfile;
                // OCR is switched on only when OCREnabled is exactly 1; any other value leaves
                // m_bOCREnable as it was.
                if (ObjProfile.FileMask.OCREnabled == 1)
                {
                    m_bOCREnable = true;
                }
                FillImageExtention();
                FillOCRExtention();
                // Both fill calls must run first, because the combined list is built by appending
                // the OCR extensions and then the image extensions.
                OCRImageFileExtention.AddRange(OCRFileExtention);
                OCRImageFileExtention.AddRange(ImageFileExtention);
                WriteParameters(ObjProfile);
                m_nProfileId = ProfileID;
                if (ObjProfile.Dataset.Component != null)
                {
                    // Lowercased so that the later comparisons with "unix", "linux" and "netapp"
                    // match whatever casing the profile uses; a null Component leaves
                    // m_ComponentType unchanged.
                    m_ComponentType = ObjProfile.Dataset.Component.ToLower();
                }

                // The folder of the running assembly is the root for the cache, SQLite and default
                // log folders.
                m_DllFolderPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // Example: with the assembly in C:\App and profile "P1", CachePath is
                // C:\App\DDCModule\Cache\P1.
                string CachePath = m_DllFolderPath + "\\DDCModule\\Cache\\" + m_ProfileName;
                if (!Directory.Exists(CachePath))
                {
                    Directory.CreateDirectory(CachePath + "\\");
                }

                // The empty SQLInstanceRunning.txt file acts as a marker, so InsertDataInSQL is
                // built only when the marker is absent. The marker is deleted at the end of a run
                // that reaches the cache-moving step. If the method leaves through the outer
                // catch, the marker stays and the next run skips this step.
                if (!File.Exists(CachePath + "\\SQLInstanceRunning.txt"))
                {
                    new InsertDataInSQL(ObjProfile);
                    File.AppendAllText(CachePath + "\\SQLInstanceRunning.txt", "");
                }

                #region Declaration
                UNCToLogicalPath = new Dictionary<string, string>();
                List<string> lstShareFolders = new List<string>();

                List<String> ExcludeFileTypes = new List<String>();
                List<String> IncludeWildCardFileTypes = new List<String>();

                List<String> IncludeFileTypes = new List<String>();
                List<String> ExcludeWildCardFileTypes = new List<String>();


                List<String> TempFileTypes = new List<String>();
                // A mask counts as a wildcard mask when it contains any of these characters at
                // index 1 or later.
                string WildCardString = "&?[]!-#*%";

                List<XMLManager.Pattern> RegexList = new List<XMLManager.Pattern>();
                List<XMLManager.Pattern> CaseSensitiveList = new List<XMLManager.Pattern>();
                List<XMLManager.Pattern> PhraseList = new List<XMLManager.Pattern>();
                // Used as the size limit when the profile's FileSizeLimit is 0.
                ulong iFileSize = 99999999999999;

                // These extensions are passed to GetAllFilesFromFolder together with the size
                // limit and the masks.
                TempFileTypes.Add(".db");
                TempFileTypes.Add(".tmp");
                #endregion 

                try
                {
                    // These entries use m_LogFolderpath as it stands, because the default Logs
                    // folder is only filled in further down.
                    WriteErrorLog("Classification Start : ", "", m_LogFolderpath);
                    WriteErrorLog("OCR Enable : " + m_bOCREnable, "", m_LogFolderpath);
                    WriteErrorLog("Component Type : " + m_ComponentType, "", m_LogFolderpath);

                    CreateColumnInFailedDataTable();
                    

                    // The central database counts as running only if the DB info was read, the
                    // connection succeeded and the error table exists. The result of
                    // CreateDestinationDB is kept in m_IsDBCreated and is tried again per share
                    // folder.
                    bool ReadDBInformation = ReadDBInfo(ObjProfile);
                    m_IsDBCreated = CreateDestinationDB();

                    bool isSuccessConnection = MakeSQLConnection(m_DBInfo);
                    bool isTableExist = CheckErrorTableExistance();

                    if (ReadDBInformation && isSuccessConnection && isTableExist)
                    {
                        m_bIsMainSQLRunning = true;
                    }
                    else
                    {
                        // Logs each of the three checks so that the failing one can be identified.
                        WriteErrorLog("ReadDBInfo : " + ReadDBInformation, "", m_LogFolderpath);
                        WriteErrorLog("Central DB Connection : " + isSuccessConnection, "", m_LogFolderpath);
                        WriteErrorLog("Error Table Exist : " + isTableExist, "", m_LogFolderpath);
                        m_bIsMainSQLRunning = false;
                    }

                    WriteErrorLog("MainSQLRunning : " + m_bIsMainSQLRunning.ToString(), "", m_LogFolderpath);

                    string SQLiteDBPath = m_DllFolderPath + "\\SQLite";
                    if (!Directory.Exists(SQLiteDBPath))
                    {
                        Directory.CreateDirectory(SQLiteDBPath);
                    }
                    ErrorDetail ObjErrResult1 = new ErrorDetail();
                    // ObjErrResult1 is filled by reference, and its bIsSuccess flag gates the
                    // initial SQLite-to-central transfer below.
                    ObjSQLiteHelper.CreateDataBase(SQLiteDBPath, ObjProfile.Name, ref ObjErrResult1);

                    #region inserting server in serverdetails table
                    // For each share folder this creates the ServerDetails table if it is missing
                    // and inserts the server once. Both steps are guarded by IF NOT EXISTS, so
                    // reruns add no duplicates, and a null Server is stored as an empty string.
                    // Because the try wraps the whole loop, the first exception ends the remaining
                    // inserts silently.
                    try
                    {
                        for (int i = 0; i < ObjProfile.Dataset.Sharefolders.Count(); i++)
                        {
                            using (SqlCommand sqlcommand = new SqlCommand("", m_SqlConnection))
                            {
                                sqlcommand.CommandText =
                                    @"If Not Exists (select name from sys.tables where name = 'ServerDetails')
                                            begin
                                            CREATE TABLE[dbo].[ServerDetails](
                                            [FileServer] NVARCHAR(450) NOT NULL
                                            )
                                            end
                                            If Not Exists(Select [FileServer] from ServerDetails where [FileServer]=@FileServer)
                                            begin
                                            Insert INto ServerDetails ([FileServer]) Values(@FileServer)
                                            end";
                                sqlcommand.Parameters.AddWithValue("@FileServer", (object)ObjProfile.Dataset.Sharefolders[i].Server ?? string.Empty);
                                bool bconnectionClose = false;
                                // The connection is opened only if it is not already open, and
                                // closed only if this code opened it, so a connection that was
                                // already open stays open.
                                if (m_SqlConnection.State != ConnectionState.Open)
                                {
                                    m_SqlConnection.Open();
                                    bconnectionClose = true;
                                }
                                sqlcommand.ExecuteNonQuery();
                                if(bconnectionClose)
                                m_SqlConnection.Close();
                            }
                        }
                    }
                    catch
                    {
                    }
                    #endregion

                    // Leftover SQLite rows are pushed to the central database before scanning only
                    // when SQLite creation succeeded, the background transfer is off and the
                    // central database is reachable.
                    if (ObjErrResult1.bIsSuccess && !m_bSQLiteToMainDB && m_bIsMainSQLRunning)
                    {
                        InsertDataSQLiteToMainDB(0, 1000);
                    }
                }
                catch (Exception ex)
                {
                    // Database setup errors are logged and the scan still continues;
                    // m_bIsMainSQLRunning keeps whatever value it had been given.
                    WriteErrorLog("Database Initialisation : " + ex.Message, "", m_LogFolderpath);
                }
                // This transaction stays open for the whole scan and is committed only after the
                // failed-file rows are written.
                ObjSQLiteHelper.BeginTransaction();

                // When m_bSQLiteToMainDB is set, SQLiteToMainDB runs on its own thread during the
                // scan. It is aborted after scanning if it is still alive.
                if (m_bSQLiteToMainDB)
                {
                    tSQLiteToMainDB = new Thread(SQLiteToMainDB);
                    tSQLiteToMainDB.Start();
                    WriteErrorLog("tSQLiteToMainDB : " + tSQLiteToMainDB.IsBackground, "", m_LogFolderpath);
                    WriteErrorLog("tSQLiteToMainDB.Start() : ", "", m_LogFolderpath);
                    tSQLiteToMainDB.IsBackground = true;
                }

                if (ObjProfile.FileMask.FileSizeLimit != 0)
                {
                    // FileSizeLimit is multiplied by 1024 to get bytes, for example 500 gives
                    // 512000.
                    iFileSize = (ulong)(ObjProfile.FileMask.FileSizeLimit * 1024);
                }

                if (ObjProfile.ShowRegexCount == 1)
                {
                    // A ShowRegexCount of 1 turns bIsGetAllCount on; any other value leaves it
                    // unchanged.
                    bIsGetAllCount = true;
                }

                if (string.IsNullOrEmpty(m_LogFolderpath))
                {
                    // TrimEnd stops a doubled separator, so both C:\App and C:\App\ become
                    // C:\App\Logs.
                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                }

                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                }
                WriteErrorLog("File Size in Byte : " + iFileSize.ToString(), "", m_LogFolderpath);

                // Only the exact mode strings are handled; any other mode leaves every mask list
                // empty.
                if (ObjProfile.FileMask.Mode == "Include Selected")
                {
                    // Blank and duplicate masks are dropped, and the profile's list is replaced in
                    // place.
                    ObjProfile.FileMask.Masks.FileTypes = ObjProfile.FileMask.Masks.FileTypes.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList<string>();
                    // The search starts at index 1, so the leading '*' of "*.pdf" does not count,
                    // while "*.do?" is a wildcard mask.
                    IncludeWildCardFileTypes = ObjProfile.FileMask.Masks.FileTypes.FindAll(x => x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1);
                    for (int i = 0; i < ObjProfile.FileMask.Masks.FileTypes.Count(); i++)
                    {

                        // Each mask is normalized to a leading-dot extension. For example, "*.pdf"
                        // becomes ".pdf", ".doc" stays ".doc" and "txt" becomes ".txt".
                        if (ObjProfile.FileMask.Masks.FileTypes[i].StartsWith("*."))
                        {
                            IncludeFileTypes.Add(ObjProfile.FileMask.Masks.FileTypes[i].TrimStart('*'));
                        }
                        else if (ObjProfile.FileMask.Masks.FileTypes[i].StartsWith("."))
                        {
                            IncludeFileTypes.Add(ObjProfile.FileMask.Masks.FileTypes[i]);
                        }
                        else
                        {
                            IncludeFileTypes.Add("." + ObjProfile.FileMask.Masks.FileTypes[i]);
                        }
                    }

                    // Except removes from the plain list only the entries that equal a wildcard
                    // mask exactly as written; duplicates are also collapsed.
                    IncludeFileTypes = IncludeFileTypes.Except(IncludeWildCardFileTypes).ToList();

                }
                else if (ObjProfile.FileMask.Mode == "Exclude Selected")
                {
                    // Same normalization as the include branch, applied to the exclude lists.
                    ObjProfile.FileMask.Masks.FileTypes = ObjProfile.FileMask.Masks.FileTypes.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList<string>();
                    ExcludeWildCardFileTypes = ObjProfile.FileMask.Masks.FileTypes.FindAll(x => x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1);
                    for (int i = 0; i < ObjProfile.FileMask.Masks.FileTypes.Count(); i++)
                    {
                        if (ObjProfile.FileMask.Masks.FileTypes[i].StartsWith("*."))
                        {
                            ExcludeFileTypes.Add(ObjProfile.FileMask.Masks.FileTypes[i].TrimStart('*'));
                        }
                        else if (ObjProfile.FileMask.Masks.FileTypes[i].StartsWith("."))
                        {
                            ExcludeFileTypes.Add(ObjProfile.FileMask.Masks.FileTypes[i]);
                        }
                        else
                        {
                            ExcludeFileTypes.Add("." + ObjProfile.FileMask.Masks.FileTypes[i]);
                        }
                    }

                    ExcludeFileTypes = ExcludeFileTypes.Except(ExcludeWildCardFileTypes).ToList();

                }

                #region Making List of Pattern
                // ObjConnection is used only for the address checks in the authentication loop
                // below.
                Connection ObjConnection = new Connection();
                // The three lists are filled in place, and each template's pattern names are added
                // to mappedList.
                MakeListOfPattern(ObjProfile, RegexList, CaseSensitiveList, PhraseList);
                #endregion

                #region Authentication
                // The profile password is decrypted once and reused for the share info, the logons
                // and the share connections.
                string Decrypted_Password = ZalveDex.SysazoEncryption.DecryptString(ObjProfile.Dataset.Password);
                // Builds one FSAShareInfo per share folder and appends it to m_IFSAShareInfo.
                for (int i = 0; i < ObjProfile.Dataset.Sharefolders.Count(); i++)
                {
                    // When the server is not an IP address, it is resolved with GetIPorHost and
                    // the result replaces it in both FolderPath and Server. Later UNC paths,
                    // connections and logs therefore use the resolved value.
                    if (m_ComponentType == "netapp")
                    {
                        ErrorDetail ObjErrResult = new ErrorDetail();
                        if (!ObjConnection.bIsIPAddress(ObjProfile.Dataset.Sharefolders[i].Server, ref ObjErrResult))
                        {
                            var sReplaceIP = ObjConnection.GetIPorHost(ObjProfile.Dataset.Sharefolders[i].Server, ref ObjErrResult);
                            ObjProfile.Dataset.Sharefolders[i].FolderPath = ObjProfile.Dataset.Sharefolders[i].FolderPath.Replace(ObjProfile.Dataset.Sharefolders[i].Server, sReplaceIP);
                            ObjProfile.Dataset.Sharefolders[i].Server = sReplaceIP;
                        }
                    }
                    FSAShareInfo ObjFSAShareInfo = new FSAShareInfo();
                    ObjFSAShareInfo.DomainNameWithUserName = ObjProfile.Dataset.Username;
                    ObjFSAShareInfo.Password = Decrypted_Password;
                    // For unix and linux components, a temporary connection is made and
                    // GetClusterSharePath runs before the logical path is computed.
                    if (m_ComponentType == "unix" || m_ComponentType == "linux")
                    {
                        MakeTempConnection(ObjProfile.Dataset.Sharefolders[0].Server, ObjProfile.Dataset.Username, Decrypted_Password);
                        GetClusterSharePath(ObjProfile.Dataset.Sharefolders[i].Server);
                    }
                    if (m_ComponentType == "unix" || m_ComponentType == "linux")
                    {
                        ObjFSAShareInfo.LogicalPath = GetLogicalPathFromSharePathInLinuxAndUnix(ObjProfile.Dataset.Sharefolders[i].FolderPath);
                        ObjFSAShareInfo.SharePath = ObjProfile.Dataset.Sharefolders[i].FolderPath;
                    }
                    else if (ObjProfile.Dataset.Sharefolders[i].FolderPath.StartsWith(@"\\"))
                    {
                        ObjFSAShareInfo.LogicalPath = GetLogicalPathFromSharePath(ObjProfile.Dataset.Sharefolders[i].FolderPath, ObjProfile.Dataset.Username, Decrypted_Password, false, false);
                        ObjFSAShareInfo.SharePath = ObjProfile.Dataset.Sharefolders[i].FolderPath;
                    }
                    else
                    {
                        ObjFSAShareInfo.LogicalPath = GetLogicalPathFromSharePath((@"\\" + ObjProfile.Dataset.Sharefolders[i].Server + @"\" + ObjProfile.Dataset.Sharefolders[i].FolderPath), ObjProfile.Dataset.Username, Decrypted_Password, false, false);
                        ObjFSAShareInfo.SharePath = @"\\" + ObjProfile.Dataset.Sharefolders[i].Server + @"\" + ObjProfile.Dataset.Sharefolders[i].FolderPath;
                    }
                    // ServerIP and ServerName both receive the Server value, which may be the
                    // resolved address from above.
                    ObjFSAShareInfo.ServerIP = ObjProfile.Dataset.Sharefolders[i].Server;
                    ObjFSAShareInfo.ServerName = ObjProfile.Dataset.Sharefolders[i].Server;
                    m_IFSAShareInfo.Add(ObjFSAShareInfo);
                }
                #endregion

                #region Access To File
                // Each share folder is scanned under its own logon. The finally block undoes the
                // impersonation and releases the token before the next folder.
                for (int a = 0; a < ObjProfile.Dataset.Sharefolders.Count(); a++)
                {
                    IntPtr token = IntPtr.Zero;
                    WindowsImpersonationContext wic = null;
                    try
                    {
                        // Tries again to create the destination database if the earlier attempt
                        // failed.
                        if (!m_IsDBCreated)
                        {
                            m_IsDBCreated = CreateDestinationDB();
                        }
                        string FinalPath = "";
                        var folderPath = ObjProfile.Dataset.Sharefolders[a].FolderPath;
                        // Strips the server from a UNC path. For example, \\srv01\share\docs is
                        // trimmed and split into [srv01, share, docs]; joining from index 1 and
                        // trimming gives share\docs.
                        if (folderPath.StartsWith(@"\\"))
                        {
                            var ListFolderPath = folderPath.TrimStart('\\').Split('\\');
                            for (int pathIndex = 1; pathIndex < ListFolderPath.Count(); pathIndex++)
                            {
                                FinalPath += @"\" + ListFolderPath[pathIndex];
                            }
                            FinalPath = FinalPath.TrimStart('\\');
                        }
                        else
                        {
                            FinalPath = folderPath;
                        }
                        m_FileServer = ObjProfile.Dataset.Sharefolders[a].Server;
                        Connection connection = new Connection();
                        ErrorDetail ObjErrResult = new ErrorDetail();
                        var errorCode = "";
                        var errorNumber = 0;

                        // The username is split on '\'. Without a backslash there is one element,
                        // so First and Last are both the whole name and it serves as both user and
                        // domain.
                        string[] toBreakUsername = ObjProfile.Dataset.Username.Split('\\');
                        WindowsIdentity appIdentity = WindowsIdentity.GetCurrent();
                        string FinalDomainName = "";
                        // For a dotted domain the last label is removed. For example,
                        // "ad.corp.lan" has last label "lan" at index 8, so Remove gives
                        // "ad.corp." and TrimEnd gives "ad.corp".
                        if (toBreakUsername.First().Contains("."))
                        {
                            FinalDomainName = toBreakUsername.First().Remove(toBreakUsername.First().LastIndexOf(toBreakUsername.First().Split('.').Last())).TrimEnd('.');
                        }
                        else
                        {
                            FinalDomainName = toBreakUsername.First();
                        }

                        // A non-zero LogonUser result means success. The returned token is then
                        // impersonated for this folder's connection and scan.
                        if (LogonUser(toBreakUsername.Last(), FinalDomainName.TrimEnd('.'), Decrypted_Password, 9, 0, ref token) != 0)
                        {
                            wic = new WindowsIdentity(token).Impersonate();
                            // Keeps the server, user and password in the m_Linux fields for other
                            // members to use.
                            m_LinuxIP = ObjProfile.Dataset.Sharefolders[a].Server;
                            m_LinuxUserWithDomainName = ObjProfile.Dataset.Username;
                            m_LinuxPassword = Decrypted_Password;
                            connection.CheckOrCreateConnection(toBreakUsername.First(), toBreakUsername.Last(), Decrypted_Password, ObjProfile.Dataset.Sharefolders[a].Server, ref errorCode, FinalPath, ref errorNumber, ref ObjErrResult);

                            // Success and a credential conflict both pass silently. Any other code
                            // except 71 sets ErrorString and is logged. Scanning goes on in every
                            // case.
                            switch (errorNumber)
                            {
                                //For ConnectionSuccesss
                                case (int)GetNetShares.NET_API_STATUS.NERR_Success:
                                    break;
                                //For Multiple Connection
                                case (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT:
                                    break;
                                default:
                                    if (errorNumber != 71)
                                    {
                                        // ErrorString is written under Locker_FailedFilesCount,
                                        // the same lock that guards it in the failure handlers
                                        // below.
                                        lock (Locker_FailedFilesCount)
                                        {
                                            ErrorString = WindowsErrorCode(errorNumber);
                                        }
                                        WriteErrorLog(ObjProfile.Dataset.Sharefolders[a].Server + @"\" + FinalPath + "  Error Code : " + errorNumber + ObjErrResult.strErrorMessage, "", m_LogFolderpath);
                                    }
                                    break;
                            }

                            #region scanning profile
                            // The scan root is always rebuilt as \\Server\FinalPath, whatever form
                            // the profile path had.
                            string FolderPath = @"\\" + ObjProfile.Dataset.Sharefolders[a].Server + @"\" + FinalPath;
                            WriteErrorLog("Connection Success  : " + FolderPath, "", m_LogFolderpath);

                            #region If Long path
                            try
                            {
                                // Converts the path to long-path form; building the DirectoryInfo
                                // checks that the converted path is accepted. On any exception the
                                // plain UNC path is used instead.
                                FolderPath = GetWin32LongPath(FolderPath);
                                DirectoryInfo InvalidFolder = new DirectoryInfo(FolderPath);
                            }
                            catch (Exception e)
                            {
                                WriteErrorLog("Error during 32LongPath  : " + e.Message, "", m_LogFolderpath);
                                WriteErrorLog("Folder Path  : " + FolderPath, "", m_LogFolderpath);
                                WriteErrorLog(".net framework not upto 4.6.2 at Agent PC  : ", "", m_LogFolderpath);
                                FolderPath = @"\\" + ObjProfile.Dataset.Sharefolders[a].Server + @"\" + FinalPath;
                            }
                            #endregion

                            // The log folder was already defaulted above, so this normally changes
                            // nothing.
                            if (string.IsNullOrEmpty(m_LogFolderpath))
                            {
                                string ExecutingPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                                m_LogFolderpath = ExecutingPath.TrimEnd('\\') + "\\Logs";
                            }

                            if (!Directory.Exists(m_LogFolderpath))
                            {
                                Directory.CreateDirectory(m_LogFolderpath);
                            }

                            WriteErrorLog("Get All Regex Count : " + bIsGetAllCount.ToString(), "", m_LogFolderpath);
                            WriteErrorLog("Error Data Flow SQLite to Main DB : " + m_bSQLiteToMainDB.ToString(), "", m_LogFolderpath);
                            // One flag per pattern across the three lists. For example, 3 regular
                            // expressions, 2 phrases and 1 case-sensitive string give 6 slots.
                            bMatchCount = new bool[RegexList.Count() + PhraseList.Count() + CaseSensitiveList.Count()];
                            WriteErrorLog("Number of Patterns : " + bMatchCount.Count().ToString(), "", m_LogFolderpath);
                            WriteErrorLog("Folder Path : " + FolderPath, "", m_LogFolderpath);

                            // Works as a queue for a breadth-first walk: the folder at index 0 is
                            // expanded, its subfolders are appended and it is then removed. For
                            // example, root R with subfolders A and B goes from [R] to [R, A, B]
                            // to [A, B].
                            List<string> lstFolderPathList = new List<string>();

                            lstFolderPathList.Add(FolderPath);

                            while (lstFolderPathList.Count() > 0)
                            {
                                // Clearing m_bIsThreadRunning elsewhere stops the walk between
                                // folders; any folders still queued are not scanned.
                                if (!m_bIsThreadRunning)
                                {
                                    break;
                                }
                                try
                                {
                                    // Subfolders are read before the files are scanned. If either
                                    // step throws, the rest of that folder's work is skipped, but
                                    // RemoveAt still runs, so the loop moves on.
                                    var lstAllDirectories = Directory.GetDirectories(lstFolderPathList[0]);
                                    lstFolderPathList.AddRange(lstAllDirectories);
                                    DirectoryInfo userDir = new DirectoryInfo(lstFolderPathList[0]);
                                    GetAllFilesFromFolder(ObjProfile, userDir, TempFileTypes, iFileSize, IncludeFileTypes, ExcludeFileTypes, IncludeWildCardFileTypes, ExcludeWildCardFileTypes, RegexList, PhraseList, CaseSensitiveList, ObjProfile.Dataset.Sharefolders[a].Server, ProfileID);
                                }
                                catch (Exception exFolder)
                                {
                                    // A folder failure is recorded as a generic ErrorString and
                                    // its message is logged.
                                    lock (Locker_FailedFilesCount)
                                    {
                                        ErrorString = "One or more folders failed to scan.";
                                        WriteErrorLog(exFolder.Message, "", m_LogFolderpath);
                                    }
                                }
                                lstFolderPathList.RemoveAt(0);
                            }
                            #endregion
                        }
                        else
                        {
                            // When logon fails, the folder is skipped entirely and only logged.
                            lock (Locker_FailedFilesCount)
                            {
                                ErrorString = "One or more folders failed to scan.";
                                WriteErrorLog(ObjProfile.Dataset.Sharefolders[a].Server + @"\" + FinalPath + "  Logon failed, Error Code : " + Marshal.GetLastWin32Error(), "", m_LogFolderpath);
                            }
                        }
                    }
                    catch (Exception exShFldr)
                    {
                        lock (Locker_FailedFilesCount)
                        {
                            ErrorString = "One or more folders failed to scan.";
                            WriteErrorLog(exShFldr.Message, "", m_LogFolderpath);
                        }
                    }
                    finally
                    {
                        // Undo restores the previous identity before the next folder. The token is
                        // then wrapped in a SafeAccessTokenHandle so that disposing it closes the
                        // handle.
                        if (wic != null)
                        {
                            wic.Undo();
                        }
                        new SafeAccessTokenHandle(token).Dispose();
                    }

                }
                #endregion

                #region Checking deletion of additional files
                // Runs once, after every share folder has been processed.
                DeleteInsensitiveFile();
                #endregion

                // Forces a collection and runs pending finalizers before the failed-file pass.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                // Files left in FailedFiles get a second pass. That pass is folder-level or
                // file-level, depending on m_FolderClassification, with an empty server argument
                // and false as the last argument.
                if (FailedFiles.Count > 0)
                {
                    WriteErrorLog("Failed File Process : ", "", m_LogFolderpath);
                    if (m_FolderClassification)
                    {
                        GetSensitiveFolder(ObjProfile, FailedFiles, RegexList, PhraseList, CaseSensitiveList, "", ProfileID, false);
                    }
                    else
                    {
                        GetSensitive(ObjProfile, FailedFiles, RegexList, PhraseList, CaseSensitiveList, "", ProfileID, false);
                    }
                }
                // The background transfer thread is stopped here, before the final failed-row
                // flush and the commit.
                if (tSQLiteToMainDB != null && tSQLiteToMainDB.IsAlive)
                {
                    tSQLiteToMainDB.Abort();
                }
                // Temp rows are merged into m_FailedDataTable, the combined table is copied back
                // into m_TempFailedDataTable and the original is cleared. For example, 4 failed
                // rows plus 2 temp rows leave 6 in temp and 0 in failed.
                m_FailedDataTable.Merge(m_TempFailedDataTable);
                m_TempFailedDataTable = m_FailedDataTable.Copy();
                m_FailedDataTable.Clear();

                if (m_TempFailedDataTable.Rows.Count > 0)
                {
                    // Rows go to the central database first; only if that fails are they written
                    // to SQLite. The temp table is cleared only when the SQLite write succeeds,
                    // and it is left as it is after a successful bulk insert.
                    if (BulkErrorInfoInsertInMainDB(m_TempFailedDataTable))
                    {

                    }
                    else
                    {
                        if (InsertRowInSQLite(m_TempFailedDataTable))
                        {
                            m_TempFailedDataTable.Clear();
                        }
                    }
                }

                // The commit must come before the transfer, so that the transfer reads this scan's
                // rows.
                ObjSQLiteHelper.CommitTransaction();

                if (m_bIsMainSQLRunning)
                {
                    InsertDataSQLiteToMainDB(0, 1000);
                }

                // SQLite is closed only after the transfer to the central database.
                ObjSQLiteHelper.CloseConnection();

                // Cache files of this profile are moved from its cache folder into a
                // TempFileServer folder of the same profile name.
                string FileserverPath = m_DllFolderPath + "\\DDCModule\\Cache\\" + "TempFileServer" + "\\" + m_ProfileName;
                string profileNamePath = m_DllFolderPath + "\\DDCModule\\Cache\\" + m_ProfileName;
                string profileNamePathrunning = profileNamePath + "\\" + "SQLInstanceRunning.txt";
                #region Moving to FileServerCache

                try
                {

                    if (!Directory.Exists(FileserverPath))
                    {
                        Directory.CreateDirectory(FileserverPath + "\\");
                    }

                    // Files with m_Extension are moved oldest first, ordered by creation day of
                    // year and then time of day. An exception, for example from File.Move when the
                    // target file already exists, stops the remaining moves and goes to the catch.
                    if (Directory.Exists(profileNamePath))
                    {
                        DirectoryInfo dir = new DirectoryInfo(profileNamePath);
                        var fi1 = dir.GetFiles("*" + m_Extension);
                        var q = (from file in fi1
                                 orderby file.CreationTime.DayOfYear, file.CreationTime.TimeOfDay
                                 select file).ToList<FileInfo>();
                        foreach (FileInfo f in q)
                        {
                            File.Move(f.FullName, FileserverPath + "\\" + f.Name);
                        }
                    }
                    // Removing the marker makes the next run call InsertDataInSQL again.
                    if (File.Exists(profileNamePathrunning))
                    {
                        File.Delete(profileNamePathrunning);
                    }

                }
                catch (Exception)
                {

                    // The marker is deleted even when moving the files fails.
                    File.Delete(profileNamePathrunning);
                }
                #endregion

                // Logs the run's totals of classified and failed files.
                WriteErrorLog("Profile Name : " + m_ProfileName + " Total Classified Files Counts : " + m_ScannedFilesCount + "  Total Failed Files Count : " + m_FailedFilesCount, "", m_LogFolderpath);

                WriteErrorLog("Classification End : ", "", m_LogFolderpath);
                if (m_SqlConnection != null)
                {
                    m_SqlConnection.Close();
                }
                // On this path the OCR helper, this instance and the PDF scanner are all disposed.
                ObjOCR.Dispose();
                this.Dispose();
                ObjScanPDF.Dispose();
            }
            catch (Exception ex)
            {
                lock (Locker_FailedFilesCount)
                {
                }
                // Stores the exception message as the run's error; any message containing "Thread
                // is " is replaced by a message saying the last scan stopped before completion.
                ErrorString = ex.Message;
                if (ErrorString.Contains("Thread is "))
                {
                    ErrorString = "Last scan stopped before completion ";
                }
                // Returns false. Cleanup only aborts the transfer thread and closes both
                // connections, no commit is issued on this path, and cleanup errors are ignored.
                bFlag = false;
                try
                {
                    if (tSQLiteToMainDB != null && tSQLiteToMainDB.IsAlive)
                    {
                        tSQLiteToMainDB.Abort();
                    }
                    ObjSQLiteHelper.CloseConnection();
                    if (m_SqlConnection != null)
                    {
                        m_SqlConnection.Close();
                    }
                }
                catch
                {
                }
            }
            return bFlag;
        }
        #endregion

        #region MakeListOfPattern
        /// <summary>
        /// The profile's patterns by type (regular expressions, case-sensitive strings, strings), built-in ones decrypted, and the templates of each pattern.
        /// </summary>
        private void MakeListOfPattern(XMLManager.Profile ObjProfile, List<XMLManager.Pattern> RegexList, List<XMLManager.Pattern> CaseSensitiveList, List<XMLManager.Pattern> PhraseList)
        {
            // PatternNames removes duplicates across all templates, so a pattern shared by several
            // templates is decrypted, rewritten and added to a type list only once, but appears in
            // each template's mapping.
            List<String> PatternNames = new List<string>();
            CommonTask common = new CommonTask();
            // This key and IV are passed to DecryptStringFromBytes_Aes only for patterns whose
            // SearchType is "Default"; other patterns are used as stored.
            byte[] key1 = Convert.FromBase64String("zmp1RDH9unZi4ZCC9AgOvhUfO9fEngkO6ns9UbPy4Ok=");
            byte[] iv1 = Convert.FromBase64String("pwQbvm5JN4VL/uUI3w9bBA==");
            // A profile with no templates leaves all three lists and mappedList unchanged.
            if (ObjProfile.Templates != null)
            {
                for (int i = 0; i < ObjProfile.Templates.TemplateList.Count(); i++)
                {
                    // Each template gets one mapping entry holding the distinct names of the
                    // patterns under its tags; the entry is added even when no patterns are found.
                    TempVsPattern ObjTempVsPattern = new TempVsPattern();
                    ObjTempVsPattern.Temp = ObjProfile.Templates.TemplateList[i].Name;
                    ObjTempVsPattern.Pattern = new List<string>();
                    if (ObjProfile.Templates.TemplateList[i].Tags != null)
                    {
                        for (int j = 0; j < ObjProfile.Templates.TemplateList[i].Tags.TagList.Count(); j++)
                        {
                            if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns != null)
                            {
                                for (int k = 0; k < ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList.Count(); k++)
                                {
                                    if (!ObjTempVsPattern.Pattern.Contains(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Name))
                                    {
                                        ObjTempVsPattern.Pattern.Add(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Name);
                                    }

                                    if (!PatternNames.Contains(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Name))
                                    {
                                        byte[] CipherText = null;
                                        PatternNames.Add(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Name);
                                        // SearchFor is rewritten in place on the profile object,
                                        // so after this runs the caller's profile holds the
                                        // decrypted and rewritten text. Any type other than the
                                        // two named ones goes to PhraseList.
                                        if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Type == "Regular Expression")
                                        {
                                            if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchType == "Default")
                                            {
                                                CipherText = Convert.FromBase64String(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor);
                                                ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = common.DecryptStringFromBytes_Aes(CipherText, key1, iv1);
                                            }
                                            // A leading '^' or '$' is trimmed, all '^' first and
                                            // then all '$', and replaced by a word boundary. For
                                            // example, "^\d{3}" becomes "\b\d{3}".
                                            if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.StartsWith("^") || ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.StartsWith("$"))
                                            {
                                                ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.TrimStart('^');
                                                ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.TrimStart('$');
                                                ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor;
                                            }
                                            // A trailing anchor is handled the same way at the
                                            // end, so "\d{4}$" becomes "\d{4}\b".
                                            if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.EndsWith("^") || ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.EndsWith("$"))
                                            {
                                                ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.TrimEnd('^');
                                                ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor.TrimEnd('$');
                                                ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor + @"\b";
                                            }
                                            RegexList.Add(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k]);
                                        }
                                        else if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Type == "Case Sensitive String")
                                        {
                                            if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchType == "Default")
                                            {
                                                CipherText = Convert.FromBase64String(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor);
                                                ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = common.DecryptStringFromBytes_Aes(CipherText, key1, iv1);
                                            }
                                            // Case-sensitive strings are wrapped in word
                                            // boundaries on both sides, so "Secret" becomes
                                            // "\bSecret\b".
                                            ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor + @"\b";
                                            CaseSensitiveList.Add(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k]);
                                        }
                                        else
                                        {
                                            if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchType == "Default")
                                            {
                                                CipherText = Convert.FromBase64String(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor);
                                                ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = common.DecryptStringFromBytes_Aes(CipherText, key1, iv1);
                                            }
                                            // Phrases get the same word-boundary wrapping as
                                            // case-sensitive strings.
                                            ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor + @"\b";
                                            PhraseList.Add(ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k]);
                                        }
                                    }
                                }
                            }

                        }
                    }
                    // The mapping is added even when the template has no tags.
                    mappedList.Add(ObjTempVsPattern);
                }
            }
        }
        #endregion
    }
    #endregion
}
