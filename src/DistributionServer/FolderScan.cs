using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DocumentProcessor;
using XMLManager;

namespace DistributionServer
{
    /// <summary>
    /// State and helpers of the OCR plugin's folder scan (GetSensitiveFolderInfo).
    /// </summary>
    public partial class DistributedClassification : IDisposable
    {
        public bool FirstScanCompleted = false;
        private int m_ProfileID = 0;
        /// <summary>
        /// Files listed from a folder at the least.
        /// </summary>
        private int m_MaxFileScanCount = 1000;
        /// <summary>
        /// Failed files that no longer exist, and need no retry.
        /// </summary>
        private List<FileInfo> m_ProfileFailedDeleteFile = new List<FileInfo>();
        /// <summary>
        /// How often each file failed in this scan.
        /// </summary>
        private Dictionary<string, int> m_ProfileFailedCount = new Dictionary<string, int>();
        /// <summary>
        /// Rows for tbl_DDC_AuditLogs.
        /// </summary>
        private List<DataRow> m_AuditLogList = new List<DataRow>();
        private SqlConnection m_ConfigDBCon = new SqlConnection();
        /// <summary>
        /// Failures a file may have before the retry skips it.
        /// </summary>
        private int UpCountInsertedForFailedData = 1;
        private FileScanWorker m_Engine;
        private Parser m_IParser = new Parser();

        /// <summary>
        /// Prepares one profile's scan: log folder, OCR switch, database connections, a SQLite
        /// transaction and the worker. Errors are only logged, so later steps and m_Engine may stay
        /// unset.
        /// </summary>
        private void InitializeValues(Profile ObjProfile, bool bIsFirst)
        {
            try
            {
                m_ObjProfile = ObjProfile;
                m_ProfileName = ObjProfile.ProfileName;
                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // A log folder set earlier is kept.
                if (string.IsNullOrEmpty(m_LogFolderpath))
                {
                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                }
                m_bOCREnable = ObjProfile.FileMask != null && ObjProfile.FileMask.OCREnabled == 1;
                FillImageExtention();
                FillOCRExtention();
                // Columns are added only on the first run.
                if (m_FailedDataTable.Columns.Count == 0)
                {
                    CreateColumnInFailedDataTable();
                }
                // The checks short-circuit: no connection is tried when ReadDBInfo fails, and the
                // error table isn't checked without a connection.
                m_bIsMainSQLRunning = ReadDBInfo(ObjProfile) && MakeSQLConnection(m_DBInfo) && CheckErrorTableExistance();
                m_ConfigDBCon = m_SqlConnection;
                WriteErrorLog("MainSQLRunning : " + m_bIsMainSQLRunning.ToString(), "", m_LogFolderpath);
                ErrorDetail ObjErrorDetail = new ErrorDetail();
                Directory.CreateDirectory(m_DllFolderPath + "\\SQLite");
                ObjSQLiteHelper.CreateDataBase(m_DllFolderPath + "\\SQLite", m_ProfileName, ref ObjErrorDetail);
                // This transaction stays open until InsertFilesIntoOCRDataBase commits it.
                ObjSQLiteHelper.BeginTransaction();

                List<Pattern> RegexList = new List<Pattern>();
                List<Pattern> CaseSensitiveList = new List<Pattern>();
                List<Pattern> PhraseList = new List<Pattern>();
                MakeListOfPattern(ObjProfile, RegexList, CaseSensitiveList, PhraseList);
                // The phrase list is passed as IStringProfileCollection.
                m_Engine = new FileScanWorker { gv = this, ObjProfile = ObjProfile, bIsFirst = bIsFirst, FileServer = m_FileServer,
                    IRegexProfileCollection = RegexList, IStringProfileCollection = PhraseList, ICaseStringProfileCollection = CaseSensitiveList };
            }
            catch (Exception ex)
            {
                WriteErrorLog("InitializeValues : " + ex.Message, "", m_LogFolderpath);
            }
        }

        /// <summary>
        /// The path of the profile's result file number iIndex, with the extension of the results when Extension is "".
        /// </summary>
        private string GetResultFilePath(int iIndex, string Extension, string ProfileName)
        {
            // Extension is appended as given, so it must carry its dot. Example: iIndex 3,
            // Extension ".txt" and profile "P" give the dll folder + \DDCModule\Cache\P\P_3.txt.
            return m_DllFolderPath + "\\DDCModule\\Cache\\" + ProfileName + "\\" + ProfileName + "_" + iIndex + (Extension == "" ? m_Extension : Extension);
        }

        /// <summary>
        /// How many failed files have failed more often than iMaxFailure, and are skipped.
        /// </summary>
        private int getSkipCount(int iMaxFailure)
        {
            // The comparison is strictly greater. With iMaxFailure 1, a file that failed twice is
            // skipped and one that failed once is not.
            return m_ProfileFailedCount.Values.Count(iFailure => iFailure > iMaxFailure);
        }

        /// <summary>
        /// The ".txt" result mode: tags the files through ObjPInvokeWin32Api and commits their records as text result files.
        /// </summary>
        private void GetWindowsFilesInfoUsingParallel(Profile ObjProfile, PInvokeWin32Api ObjPInvokeWin32Api, FileInfo[] Files, int iProfileID, string FolderPath, bool bIsFirst)
        {
            string strInterimFileContent = "";
            // One iteration per file runs on up to ProcessorCount threads. Shared lists and text
            // change only under locks.
            Parallel.ForEach(Files, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, objFileInfo =>
            {
                try
                {
                    // A vanished file is logged and queued for removal without a failure count, so
                    // it isn't retried.
                    if (!File.Exists(objFileInfo.FullName))
                    {
                        lock (Locker_FailedFilesCount)
                        {
                            InsertRowInDataTable("DS", ObjProfile.DistributedClassifier, objFileInfo.FullName, "Selected file(s) could not be found.", DateTime.Now, "", m_FileServer, iProfileID);
                            m_ProfileFailedDeleteFile.Add(objFileInfo);
                        }
                        return;
                    }
                    string strTags = m_Engine.GetTagsForFile(objFileInfo.FullName);
                    // A tag string under 10 characters carries no classification. All four streams
                    // are deleted so that no earlier tags remain on the file.
                    if (strTags.Length < 10)
                    {
                        ObjPInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "lp_ddc");
                        ObjPInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "pi");
                        ObjPInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "DATE_SIZE");
                        ObjPInvokeWin32Api.DeleteAlternateStream(objFileInfo.FullName, "ct");
                        return;
                    }
                    ObjPInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "lp_ddc", strTags);
                    ObjPInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "pi", iProfileID.ToString());
                    // Records the profile checksum, last write time and size that the tags were
                    // computed for.
                    ObjPInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "DATE_SIZE", "<PCHK>" + ObjProfile.ProfileChecksum + "</PCHK><DATE>" + objFileInfo.LastWriteTime.ToString("s") + "</DATE><SIZE>" + objFileInfo.Length + "</SIZE>");
                    ObjPInvokeWin32Api.WriteAlternateStream(objFileInfo.FullName, "ct", DateTime.Now.ToString("s"));
                    // Every "<ps>" in the tags is replaced by this record header. The long-path
                    // prefix becomes a plain UNC path. The last write time is local and the last
                    // access time is UTC.
                    string strRecord = string.Format("<ps><fs_fp>{0}</fs_fp><fd_lmdt>{1:yyyy_MM_dd_HH_mm_ss_tt}</fd_lmdt><fd_lat>{2:yyyy_MM_dd_HH_mm_ss_tt}</fd_lat><fd_srv>{3}</fd_srv><pr>{4}</pr><OCR>1</OCR>",
                        objFileInfo.FullName.Replace(@"\\?\UNC\", @"\\"), objFileInfo.LastWriteTime, objFileInfo.LastAccessTimeUtc, m_FileServer, iProfileID);
                    lock (Locker_Tags)
                    {
                        // String concatenation isn't atomic, so appends from parallel iterations
                        // need the lock.
                        strInterimFileContent = strInterimFileContent + strTags.Replace("<ps>", strRecord) + Environment.NewLine;
                    }
                }
                catch (Exception ex)
                {
                    lock (Locker_FailedFilesCount)
                    {
                        // FailedFiles gets each file once, and only on the first scan. The failure
                        // count grows on every failure, starting from 0 when TryGetValue finds no
                        // entry.
                        if (bIsFirst && !FailedFiles.Contains(objFileInfo))
                        {
                            FailedFiles.Add(objFileInfo);
                        }
                        int iFailure;
                        m_ProfileFailedCount.TryGetValue(objFileInfo.FullName, out iFailure);
                        m_ProfileFailedCount[objFileInfo.FullName] = iFailure + 1;
                        WriteErrorLog("GetWindowsFilesInfoUsingParallel : " + objFileInfo.FullName + " " + ex.Message, "", m_LogFolderpath);
                    }
                }
            });
            // Runs after every file is done, since Parallel.ForEach blocks. It also runs when the
            // content is empty.
            SqlHelper.CommitToFile(strInterimFileContent, m_Extension, m_ProfileName);
        }

        /// <summary>
        /// Sends the scan's failures to the central database, or to the SQLite store when it can't be reached.
        /// </summary>
        private void InsertFilesIntoOCRDataBase()
        {
            try
            {
                lock (Locker_FailedDataTable)
                {
                    // Rows kept from an earlier attempt are merged back and sent again with the
                    // new failures. m_FailedDataTable is then emptied for the next ones.
                    m_FailedDataTable.Merge(m_TempFailedDataTable);
                    m_TempFailedDataTable = m_FailedDataTable.Copy();
                    m_FailedDataTable.Clear();
                    // SQLite is tried only when the bulk insert into the main database returns
                    // false.
                    if (m_TempFailedDataTable.Rows.Count > 0 && !BulkErrorInfoInsertInMainDB(m_TempFailedDataTable) && InsertRowInSQLite(m_TempFailedDataTable))
                    {
                        m_TempFailedDataTable.Clear();
                    }
                }
                // Commits the transaction begun in InitializeValues, even when nothing was
                // inserted. It is skipped when an exception occurs above.
                ObjSQLiteHelper.CommitTransaction();
            }
            catch (Exception ex)
            {
                WriteErrorLog("InsertFilesIntoOCRDataBase : " + ex.Message, "", m_LogFolderpath);
            }
        }
    }
}
