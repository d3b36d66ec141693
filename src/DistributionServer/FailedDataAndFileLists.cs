/*
 * Records files that fail classification and moves those records through three stores: an
 * in-memory DataTable, a local SQLite buffer, and the central SQL Server table, which receives
 * them by bulk copy in batches of up to 1000. The same class part also lists and filters the files
 * of a folder before passing them to the classifier, reads central database settings from a file
 * or from a profile, opens the shared SqlConnection and checks whether error tables and columns
 * exist. m_FailedDataTable, ObjSQLiteHelper, m_SqlConnection and the m_bIsMainSQLRunning flag are
 * shared across these methods. CreateColumnInFailedDataTable must run before InsertRowInDataTable
 * adds rows, and ReadDBInfo followed by MakeSQLConnection must succeed before any bulk insert or
 * existence check can reach the server.
 */
using DataAccessLayer;
using ZalveDex;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Net.NetworkInformation;
using System.Data.SQLite;
using XMLManager;
using DDEngine;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        /// <summary>
        /// Gives m_FailedDataTable the name tblErrorInfo and thirteen columns. Id, Reserve0 and
        /// Reserve1 are int and the rest are object. Keep the column order unchanged: the SQLite
        /// value lists below are positional, and SqlBulkCopy without column mappings matches
        /// columns by ordinal. Calling this a second time on the same table throws a
        /// DuplicateNameException at the first Add, so it returns false.
        /// </summary>
        private bool CreateColumnInFailedDataTable()
        {
            bool IsSucess = false;

            try
            {
                m_FailedDataTable.TableName = "tblErrorInfo";
                DataColumn colid = new DataColumn("Id");
                colid.DataType = typeof(int);
                m_FailedDataTable.Columns.Add(colid);

                colid = new DataColumn("ClassifierType");
                colid.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(colid);

                colid = new DataColumn("AgentServer");
                colid.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(colid);

                colid = new DataColumn("FilePath");
                colid.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(colid);

                colid = new DataColumn("ErrorMessage");
                colid.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(colid);

                colid = new DataColumn("ErrorTime");
                colid.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(colid);

                colid = new DataColumn("Criticality");
                colid.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(colid);

                colid = new DataColumn("FileServer");
                colid.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(colid);

                colid = new DataColumn("ProfileId");
                colid.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(colid);

                colid = new DataColumn("Reserve0");
                colid.DataType = typeof(int);
                m_FailedDataTable.Columns.Add(colid);

                colid = new DataColumn("Reserve1");
                colid.DataType = typeof(int);
                m_FailedDataTable.Columns.Add(colid);

                colid = new DataColumn("Reserve2");
                colid.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(colid);

                colid = new DataColumn("Reserve3");
                colid.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(colid);

                // This is reached only if all thirteen columns were added; a failure partway
                // through leaves the columns added so far on the table.
                IsSucess = true;
            }
            catch
            {

            }

            return IsSucess;
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted SQLite literal, for
        /// example it's becomes it''s. A null value is returned unchanged.
        /// </summary>
        private static string EscapeSQLiteText(string Value)
        {
            return Value == null ? Value : Value.Replace("'", "''");
        }

        /// <summary>
        /// Builds a positional value list in column order, with integers unquoted and text quoted
        /// and escaped, then hands it to the SQLite helper for tblErrorInfo. Any exception is
        /// swallowed, so a failed insert goes unseen by the caller.
        /// </summary>
        private void InsertRowInSQLite(int ID, string ClassifierType, string AgentServer, string FilePath, string ErrorMessage, DateTime ErrorTime,
          string Criticality, string FileServer, int ProfileId, int Reserve0, int Reserve1, string Reserve2, string Reserve3)
        {
            try
            {
                string TableName = "tblErrorInfo";

                // The time is written with the current culture's default DateTime format, unlike
                // InsertRowInDataTable, which stores a fixed yyyy-MM-dd HH:mm:ss string.
                string Query = ID.ToString() + ",'" + EscapeSQLiteText(ClassifierType) + "','" + EscapeSQLiteText(AgentServer) + "','" + EscapeSQLiteText(FilePath) + "','" +
                    EscapeSQLiteText(ErrorMessage) + "','" + ErrorTime.ToString() + "','" + EscapeSQLiteText(Criticality) + "','" + EscapeSQLiteText(FileServer) + "'," + ProfileId.ToString() + "," + Reserve0.ToString() + ","
                    + Reserve1.ToString() + ",'" + EscapeSQLiteText(Reserve2) + "','" + EscapeSQLiteText(Reserve3) + "'";

                ObjSQLiteHelper.InsertIntoDb(TableName, Query);
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Copies every row of the given table that has a non-empty FilePath into the SQLite
        /// tblErrorInfo table, then commits the helper's open transaction and begins a new one.
        /// Inserts therefore become durable only at this commit, in batches, and the helper is
        /// always left inside a transaction for the next caller. Returns true only when the loop
        /// and the commit both finish.
        /// </summary>
        private bool InsertRowInSQLite(DataTable FailedDataTable)
        {
            bool IsSucess = false;

            try
            {
                string TableName = "tblErrorInfo";

                foreach (DataRow row in FailedDataTable.Rows)
                {
                    // Rows with an empty FilePath are skipped without any record.
                    if (row["FilePath"].ToString() != "")
                    {

                        // Id, Reserve0 and Reserve1 are always written as 0, whatever the source
                        // row holds.
                        int iNo = 0;
                        string ClassifierType = row["ClassifierType"].ToString();
                        string AgentServer = row["AgentServer"].ToString();
                        string FilePath = row["FilePath"].ToString();
                        string ErrorMessage = row["ErrorMessage"].ToString();
                        string ErrorTime = row["ErrorTime"].ToString();
                        string Criticality = row["Criticality"].ToString();
                        string FileServer = row["FileServer"].ToString();
                        // A DBNull ProfileId makes Convert.ToInt32 throw. That ends the loop,
                        // skips the commit and returns false, while rows already inserted stay in
                        // the uncommitted transaction.
                        int ProfileId = Convert.ToInt32(row["ProfileId"]);
                        int Reserve0 = 0;
                        int Reserve1 = 0;
                        string Reserve2 = row["Reserve2"].ToString();
                        string Reserve3 = row["Reserve3"].ToString();

                        string Query = iNo.ToString() + ",'" + EscapeSQLiteText(ClassifierType) + "','" + EscapeSQLiteText(AgentServer) + "','" + EscapeSQLiteText(FilePath) + "','" +
                            EscapeSQLiteText(ErrorMessage) + "','" + EscapeSQLiteText(ErrorTime.ToString()) + "','" + EscapeSQLiteText(Criticality) + "','" + EscapeSQLiteText(FileServer) + "'," + ProfileId.ToString() + "," + Reserve0.ToString() + ","
                            + Reserve1.ToString() + ",'" + EscapeSQLiteText(Reserve2) + "','" + EscapeSQLiteText(Reserve3) + "'";

                        ObjSQLiteHelper.InsertIntoDb(TableName, Query);
                    }
                }
                ObjSQLiteHelper.CommitTransaction();
                ObjSQLiteHelper.BeginTransaction();
                IsSucess = true;

            }
            catch (Exception)
            {

            }

            return IsSucess;
        }

        /// <summary>
        /// Normalises one failure and appends it to m_FailedDataTable. It strips apostrophes from
        /// the message and turns the long-path prefix added by GetWin32LongPath back into a plain
        /// UNC prefix. For windows, unix and linux component types it rewrites the share path as
        /// its logical path. It replaces known low-level exception texts with short user messages
        /// and formats the time. Any exception, such as a null ErrorMessage or FilePath, is
        /// swallowed and no row is added.
        /// </summary>
        private void InsertRowInDataTable(string ClassifierType, string AgentServer, string FilePath, string ErrorMessage, DateTime ErrorTime,
          string Criticality, string FileServer, int ProfileId, int Reserve0 = 0, int Reserve1 = 0, string Reserve2 = "", string Reserve3 = "")
        {
            try
            {
                // Apostrophes are removed, not escaped, so the stored message never contains a
                // single quote.
                ErrorMessage = ErrorMessage.Replace("'", "");
                // Example: \\?\UNC\srv\share\a.txt becomes \\srv\share\a.txt.
                FilePath = FilePath.Replace("\\\\?\\UNC\\", "\\\\");
                ErrorMessage = ErrorMessage.Replace("\\\\?\\UNC\\", "\\\\");

                if (m_ComponentType == "windows")
                {
                    // The first entry of m_IFSAShareInfo whose SharePath is a prefix of the file
                    // path wins, so list order decides between overlapping shares. String.Replace
                    // then swaps every occurrence of that share path, not only the leading one, in
                    // both the path and the message. Component types other than these three keep
                    // the physical path.
                    var lstShare = m_IFSAShareInfo.Where(file => FilePath.StartsWith(file.SharePath));

                    if (lstShare.Count() > 0)
                    {
                        var SharePath = lstShare.First().SharePath;
                        var LogicalPath = lstShare.First().LogicalPath;

                        FilePath = FilePath.Replace(SharePath, LogicalPath);
                        ErrorMessage = ErrorMessage.Replace(SharePath, LogicalPath);
                    }
                }
                else if (m_ComponentType == "unix")
                {
                    var lstShare = m_IFSAShareInfo.Where(file => FilePath.StartsWith(file.SharePath));

                    if (lstShare.Count() > 0)
                    {
                        var SharePath = lstShare.First().SharePath;
                        var LogicalPath = lstShare.First().LogicalPath;

                        FilePath = FilePath.Replace(SharePath, LogicalPath);
                        ErrorMessage = ErrorMessage.Replace(SharePath, LogicalPath);
                    }
                }
                else if (m_ComponentType == "linux")
                {
                    var lstShare = m_IFSAShareInfo.Where(file => FilePath.StartsWith(file.SharePath));

                    if (lstShare.Count() > 0)
                    {
                        var SharePath = lstShare.First().SharePath;
                        var LogicalPath = lstShare.First().LogicalPath;

                        FilePath = FilePath.Replace(SharePath, LogicalPath);
                        ErrorMessage = ErrorMessage.Replace(SharePath, LogicalPath);
                    }
                }


                // Files reported as missing are remembered in m_DeleteRecord under their logical
                // path, which is already mapped at this point.
                if (ErrorMessage.StartsWith("Could not reclassify file. Selected file could not be found."))
                {
                    m_DeleteRecord.Add(FilePath);
                }

                // Messages starting with these texts are replaced by fixed wording; all other
                // messages are kept as they are. The tests ignore case and run in order, so only
                // the first match applies.
                if (ErrorMessage.StartsWith("End of Central", StringComparison.OrdinalIgnoreCase) || ErrorMessage.StartsWith("Offset to Central", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorMessage = "File cannot be processed.";
                }
                else if (ErrorMessage.StartsWith("Index was outside", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorMessage = "File type is not supported.";
                }
                else if (ErrorMessage.StartsWith("Invalid character in the given encoding", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorMessage = "File is failed to be classified.";
                }

                // Builds a culture-independent timestamp with a four-digit year, two-digit month
                // and day, and 24-hour time. For example, 2:05:09 PM is written as 14:05:09.
                string dateformat = ErrorTime.ToString("yyyy") + "-" + ErrorTime.ToString("MM") + "-" + ErrorTime.ToString("dd") + " " + ErrorTime.ToString("HH") + ":" + ErrorTime.ToString("mm") + ":" + ErrorTime.ToString("ss");

                // The Id column is left unset here.
                DataRow NewRow = m_FailedDataTable.NewRow();

                NewRow["ClassifierType"] = ClassifierType;
                NewRow["AgentServer"] = AgentServer;
                NewRow["FilePath"] = FilePath;
                NewRow["ErrorMessage"] = ErrorMessage;
                NewRow["ErrorTime"] = dateformat;

                NewRow["Criticality"] = Criticality;
                NewRow["FileServer"] = FileServer;
                NewRow["ProfileId"] = ProfileId;
                NewRow["Reserve0"] = Reserve0;
                NewRow["Reserve1"] = Reserve1;
                NewRow["Reserve2"] = Reserve2;
                NewRow["Reserve3"] = Reserve3;

                // m_FailedFilesCount counts every failure added, including rows that are later
                // flushed out of the table.
                m_FailedFilesCount++;
                m_FailedDataTable.Rows.Add(NewRow);

                // The check is strictly greater than 100, so the flush through InsertFailedData
                // starts when the 101st row is added.
                if (m_FailedDataTable.Rows.Count > 100)
                {
                    InsertFailedData(ref m_TempFailedDT, ref m_CopyDataTable);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Moves buffered failures from SQLite to the central database. It reads up to 1000 rows at
        /// offset Start into m_FailedSQLiteTOMainDBDataTable and bulk copies them. On success it
        /// deletes that many rows from SQLite and calls itself again with the same Start, so it
        /// drains the buffer batch by batch until a read yields no rows or a bulk copy fails. The
        /// Range argument is not used in the read.
        /// </summary>
        private bool InsertDataSQLiteToMainDB(int Start, int Range)
        {
            bool IsSucess = false;

            try
            {
                SQLiteDataReader objSQLiteDataReader = ObjSQLiteHelper.GetDataFromSQLite("tblErrorInfo", Start, 1000, "limit");

                if (objSQLiteDataReader.HasRows)
                {
                    // Load appends to the table's existing rows. BulkErrorInfoInsertInMainDB
                    // clears the table after a successful copy, but after a failed copy the rows
                    // stay and are loaded alongside the next read.
                    m_FailedSQLiteTOMainDBDataTable.Load(objSQLiteDataReader);

                    int iRowCount = m_FailedSQLiteTOMainDBDataTable.Rows.Count;

                    if (iRowCount > 0)
                    {
                        if (BulkErrorInfoInsertInMainDB(m_FailedSQLiteTOMainDBDataTable) == true)
                        {
                            // Rows are deleted from SQLite only after the server has accepted the
                            // batch, so a failed copy leaves them buffered for a later attempt.
                            ObjSQLiteHelper.DeleteDataFromSQLite("tblErrorInfo", iRowCount);

                            // The recursive call's result is ignored. This level returns true as
                            // soon as its own batch succeeds.
                            InsertDataSQLiteToMainDB(Start, 1000);
                            IsSucess = true;
                        }
                    }
                    else
                    {
                        // This branch runs only when the reader reported rows but loading produced
                        // none. It checks the size of the profile's SQLite file and recreates it
                        // when it is too large.
                        ErrorDetail ObjErrorDetail = new ErrorDetail();
                        string Path = m_DllFolderPath + @"\SQLite";

                        if (!Directory.Exists(Path))
                        {
                            Directory.CreateDirectory(Path);
                        }
                      
                        FileInfo FileInfo = new FileInfo(Path+"\\"+ m_ProfileName +".sqlite");
                        // Dividing the length by 1024 three times gives gigabytes. For example,
                        // 1,610,612,736 bytes is 1536 MB, which gives 1.5, so the file is deleted
                        // and a new empty database is created in the same folder. A missing file
                        // makes Length throw, and the outer catch logs it.
                        double fileSize = FileInfo.Length / 1024f / 1024f;
                        fileSize = fileSize / 1024;
                        if (fileSize > 1)
                        {
                            System.IO.File.Delete(FileInfo.FullName);
                            ObjSQLiteHelper.CreateDataBase(Path, m_ProfileName, ref ObjErrorDetail);
                        }
                        return IsSucess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("InsertDataSQLiteToMainDB : " + ex.Message, "", m_LogFolderpath, false, false);
            }

            return IsSucess;
        }

        /// <summary>
        /// Bulk copies the given table into the server table that has the same TableName, but only
        /// while m_bIsMainSQLRunning is set. It opens the shared connection if it is closed. On
        /// success it clears the source table and returns true; otherwise it returns false and the
        /// rows remain.
        /// </summary>
        private bool BulkErrorInfoInsertInMainDB(DataTable FailedDataTable)
        {
            bool IsSucess = false;

            try
            {
                if (m_bIsMainSQLRunning)
                {
                    if (m_SqlConnection.State.ToString() == "Closed")
                    {
                        m_SqlConnection.Open();
                    }

                    SqlBulkCopy objbulk = new SqlBulkCopy(m_SqlConnection);

                    try
                    {
                        objbulk.DestinationTableName = FailedDataTable.TableName;

                        try
                        {
                            objbulk.WriteToServer(FailedDataTable);
                            IsSucess = true;
                            FailedDataTable.Clear();
                        }
                        catch (Exception ex)
                        {
                            // A failed WriteToServer is only logged and leaves m_bIsMainSQLRunning
                            // set, so the next call tries again.
                            WriteErrorLog("DisServer Bulk Insertion Failed : " + ex.Message, "", m_LogFolderpath, false, false);
                        }
                    }
                    finally
                    {
                        if (objbulk != null)
                        {
                            ((IDisposable)objbulk).Dispose();
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                // Failures outside the copy itself, such as the connection failing to open, turn
                // m_bIsMainSQLRunning off. Later calls then skip the server entirely until
                // something sets the flag again.
                m_bIsMainSQLRunning = false;
                WriteErrorLog("BulkErrorInfoInsertInMainDB : " + ex.Message, "", m_LogFolderpath, false, false);
            }

            return IsSucess;
        }

        private void ErrorInfoInsertInMainDB(DataTable FailedDataTable)
        {
        }

        /// <summary>
        /// Acts as a throttle. It returns true, and moves dLastWriteTime to now, only when strictly
        /// more than iTimeIntervalInMin minutes have passed. With an interval of 5, a last write 6
        /// minutes ago returns true and resets the time; 4 minutes ago returns false and leaves it
        /// unchanged.
        /// </summary>
        private bool CheckTimeIntervalInMin(int iTimeIntervalInMin, ref DateTime dLastWriteTime)
        {
            bool IsSucess = false;

            try
            {
                if ((DateTime.Now - dLastWriteTime).TotalMinutes > iTimeIntervalInMin)
                {
                    IsSucess = true;
                    dLastWriteTime = DateTime.Now;
                }
            }
            catch (Exception)
            {

            }

            return IsSucess;
        }

        /// <summary>
        /// Returns a lazy sequence of the files directly in FolderPath, without subfolders, whose
        /// extension is not in the unsupported list; extensions are compared ignoring case. A
        /// FileSizeLimit of 0.0 means no size limit; otherwise only files whose byte Length is
        /// strictly below the limit are kept. Because the sequence is lazy, each enumeration walks
        /// the directory again.
        /// </summary>
        private IEnumerable<FileInfo> EnumerateFiles(Profile ObjProfile, string FolderPath, List<string> NotSupportedFileExtention, double FileSizeLimit, string FileServer, int ProfileId)
        {
            IEnumerable<FileInfo> myfilelist = null;

            try
            {
                try
                {
                    DirectoryInfo RootfolderPath = new DirectoryInfo(FolderPath);

                    if (FileSizeLimit != 0.0)
                    {
                        myfilelist = RootfolderPath.EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                                .Where(file => !NotSupportedFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase) && (double)file.Length < FileSizeLimit);
                    }
                    else
                    {
                        myfilelist = RootfolderPath.EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                            .Where(file => !NotSupportedFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase) );
                    }
                }
                catch (Exception ex)
                {
                    // On failure it sets the shared ErrorString under Locker_FailedFilesCount and
                    // returns null. In GetAllFilesFromFolder a null here makes the next Where
                    // throw, and that caller's catch logs the folder and returns.
                    lock (Locker_FailedFilesCount)
                    {
                        ErrorString = "One or more folders failed to scan.";
                        WriteErrorLog("Function Name -> EnumerateFiles : " + ex.Message, "", m_LogFolderpath, false, false);
                    }
                }
            }
            catch (Exception)
            {

            }

            return myfilelist;
        }
        /// <summary>
        /// Walks the tree depth first and adds each subdirectory before descending into it, so
        /// parents always come before their children in DirectoryList. An exception stops the
        /// listing of that one directory but keeps entries already added, and the walk carries on
        /// with the parent's remaining siblings. It returns the same list it was given.
        /// </summary>
        private List<string> DirSearch(Profile ObjProfile, string RootDir, ref List<string> DirectoryList)
        {
            try
            {
                foreach (var directory in Directory.EnumerateDirectories(RootDir))
                {
                    DirectoryList.Add(directory);

                    DirSearch(ObjProfile, directory, ref DirectoryList);
                }
            }
            catch (Exception)
            {

            }

            return DirectoryList;
        }
        /// <summary>
        /// Returns the directories matching searchPattern. With SearchOption.AllDirectories it
        /// walks breadth first: the folders list grows while the loop reads it, so each level's
        /// children are visited after the current level. With any other option the loop condition
        /// fails at once, and only the top level is searched.
        /// </summary>
        public IEnumerable<string> EnumerateDirectory(string FolderPath, string searchPattern, SearchOption searchOpt)
        {
            List<string> dirs = new List<string>();
            try
            {
                // If the top level cannot be read because access is denied or the path is too
                // long, the method returns an empty list.
                dirs = new List<string>(Directory.EnumerateDirectories(FolderPath, searchPattern));
                List<string> folders = new List<string>(Directory.EnumerateDirectories(FolderPath));
                for (int i = 0; searchOpt == SearchOption.AllDirectories && i < folders.Count(); i++)
                {
                    // An error in one subfolder is swallowed, so that branch is skipped and the
                    // walk goes on.
                    try
                    {
                        dirs.AddRange(Directory.GetDirectories(folders[i], searchPattern));
                        folders.AddRange(Directory.GetDirectories(folders[i]));
                    }
                    catch (Exception ex)
                    {
                        var x = ex.Message;
                    }
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (PathTooLongException) { }
            return dirs;
        }
        /// <summary>
        /// Lists one folder's files through EnumerateFiles, applies the profile's file mask and
        /// passes the result to the classifier. Include Selected keeps files matching either the
        /// extension list or a wildcard. Exclude Selected removes files matching either. Any other
        /// mode keeps everything. All errors set ErrorString, log the folder and return without
        /// classifying anything.
        /// </summary>
        private void GetAllFilesFromFolder(Profile ObjProfile, DirectoryInfo ObjFolderPath, List<string> NotSupportedFileExtention, double FileSizeLimit, List<string> IncludeFileExtention, List<string> ExcludeFileExtention, List<string> IncludeWildCard, List<string> ExcludeWildCard, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, string FileServer, int ProfileId)
        {
            try
            {
                IEnumerable<FileInfo> EnumerationOfFiles = null;
                IEnumerable<FileInfo> IncludeWithoutRemoveDuplicates = null;
                IEnumerable<FileInfo> FilteredFiles = null;
                IEnumerable<FileInfo> IncludeFileExt = null;
                IEnumerable<FileInfo> IncludeWildCardExt = null;
                IEnumerable<FileInfo> ExcludefileExt = null;
                IEnumerable<FileInfo> ExcludeWildCardExt = null;
                IEnumerable<FileInfo> ocrFiles = null;
                IEnumerable<FileInfo> notOcrFiles = null;
                IEnumerable<FileInfo> imageFiles = null;
                try
                {
                    WriteErrorLog("Classification Folder Path : " + ObjFolderPath.FullName, "", m_LogFolderpath, false, false);
                    EnumerationOfFiles = EnumerateFiles(ObjProfile, ObjFolderPath.FullName, NotSupportedFileExtention, FileSizeLimit, FileServer, ProfileId);
                    if (ObjProfile.FileMask.Mode == "Include Selected")
                    {
                        IncludeFileExt = EnumerationOfFiles.Where(file => IncludeFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                        IncludeWildCardExt = EnumerationOfFiles.Where(file => IsMatchWildCard(IncludeWildCard, file.Extension));
                        // A file can match both the extension list and a wildcard. Grouping by
                        // FullName and taking the first of each group keeps one copy of it.
                        IncludeWithoutRemoveDuplicates = IncludeFileExt.Concat(IncludeWildCardExt);
                        FilteredFiles = IncludeWithoutRemoveDuplicates.GroupBy(x => x.FullName).Select(x => x.First());
                    }
                    else if (ObjProfile.FileMask.Mode == "Exclude Selected")
                    {
                        ExcludefileExt = EnumerationOfFiles.Where(file => !ExcludeFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                        ExcludeWildCardExt = ExcludefileExt.Where(file => !IsMatchWildCard(ExcludeWildCard, file.Extension));
                        FilteredFiles = ExcludeWildCardExt;
                    }
                    else
                    {
                        FilteredFiles = EnumerationOfFiles;
                    }
                    if (FilteredFiles != null)
                    {
                        // Folder classification takes priority over OCR. THREADCOUNT is a shared
                        // field read by GetSensitive, so it must be set before each call that
                        // depends on it.
                        if (m_FolderClassification)
                        {
                            GetSensitiveFolder(ObjProfile, FilteredFiles, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, FileServer, ProfileId, true);
                        }
                        else if (m_bOCREnable)
                        {
                            // When OCR is on, files without an OCR image extension run first with
                            // 20 threads, then files with an OCR image extension run with a single
                            // thread.
                            ocrFiles = FilteredFiles.Where(file => !OCRImageFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                            THREADCOUNT = 20;
                            GetSensitive(ObjProfile, ocrFiles, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, FileServer, ProfileId, true);
                            notOcrFiles = FilteredFiles.Where(file => OCRImageFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                            THREADCOUNT = 1;
                            GetSensitive(ObjProfile, notOcrFiles, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, FileServer, ProfileId, true);
                        }
                        else
                        {
                            // Without OCR, files with an image extension are dropped and never
                            // classified.
                            imageFiles = FilteredFiles.Where(file => !ImageFileExtention.Contains(file.Extension, StringComparer.OrdinalIgnoreCase));
                            THREADCOUNT = 20;
                            GetSensitive(ObjProfile, imageFiles, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, FileServer, ProfileId, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorString = "One or more folders failed to scan.";
                    WriteErrorLog("GetAllFilesFromFolder  Folder Path 1 : " + ObjFolderPath.FullName, "", m_LogFolderpath, false, false);
                    WriteErrorLog(ex.Message, "", m_LogFolderpath, false, false);
                    return;
                }
            }
            catch (Exception ex)
            {
                ErrorString = "One or more folders failed to scan.";
                WriteErrorLog("GetAllFilesFromFolder  Folder Path 2 : " + ObjFolderPath.FullName, "", m_LogFolderpath, false, false);
                WriteErrorLog(ex.Message, "", m_LogFolderpath, false, false);
            }
        }

        /// <summary>
        /// Turns a UNC path into the long-path form unless it already has it. For example,
        /// \\srv\share\a becomes \\?\UNC\srv\share\a. String.Replace changes every double backslash
        /// in the path, not only the leading one. InsertRowInDataTable reverses this conversion
        /// before storing a path.
        /// </summary>
        private string GetWin32LongPath(string path)
        {
            try
            {
                if (!path.StartsWith(@"\\?\UNC\"))
                {
                    path = path.Replace(@"\\", @"\\?\UNC\");
                }
            }
            catch (Exception)
            {
            }

            return path;
        }

        /// <summary>
        /// Returns the file's size in megabytes, dividing bytes by 1024 twice in single precision;
        /// 5,242,880 bytes gives 5.0. Any failure, such as a missing file, returns 0.
        /// </summary>
        private double GetFileSizeInMB(string str_FilePath)
        {
            double size = 0;
            try
            {
                FileInfo fileInfo = new FileInfo(str_FilePath);
                long fileSize = fileInfo.Length;
                size = (fileSize / 1024f) / 1024f;
            }
            catch (Exception)
            {
            }

            return size;
        }

        private bool ReadDBInfo()
        {
            bool IsSuccess = false;
            try
            {
                string dllFolder = m_DllFolderPath;
                Assembly assembly = Assembly.GetExecutingAssembly();
                if (assembly.Location.EndsWith("SysazoDDCExt.exe") && !dllFolder.EndsWith(@"\DDCModule"))
                {
                    dllFolder += @"\DDCModule";
                }
                string DBInfoFilePath = dllFolder + @"\dbinfo.dat";

                string[] Info = File.ReadAllLines(DBInfoFilePath, Encoding.Unicode);

                // Fewer than six lines leaves m_DBInfo unchanged and returns false.
                if (Info.Length > 5)
                {
                    m_DBInfo = new DataAccessLayer.DatabaseInfo();
                    m_DBInfo.ServerName = Info[1];

                    m_DBInfo.WindowsAuthentication = true;

                    // Only the value 0 selects SQL authentication. Any other integer keeps Windows
                    // authentication, and a non-numeric value throws and is logged.
                    if (int.Parse(Info[2]) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = Info[3];
                        m_DBInfo.Password = SysazoEncryption.DecryptString(Info[4]);
                    }
                    m_DBInfo.DatabaseName = Info[5];

                    IsSuccess = true;
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Error ReadDBInfo : " + ex.Message, "", m_LogFolderpath, false, false);
            }

            return IsSuccess;
        }

        /// <summary>
        /// Reads the same settings from the profile's connection string, which is treated as a run
        /// of XML-like elements in a fixed order: server, database, user, password, then the
        /// Windows flag. Splitting on &lt;/ and then taking the text after the last &gt; of each
        /// piece gives each element's text. For example,
        /// &lt;a&gt;srv&lt;/a&gt;&lt;b&gt;db&lt;/b&gt; splits into &lt;a&gt;srv and
        /// a&gt;&lt;b&gt;db, which give srv and db.
        /// </summary>
        private bool ReadDBInfo(Profile objProfile)
        {
            bool IsSuccess = false;
            try
            {
                string dllFolder = m_DllFolderPath;
                Assembly assembly = Assembly.GetExecutingAssembly();
                if (assembly.Location.EndsWith("SysazoDDCExt.exe") && !dllFolder.EndsWith(@"\DDCModule"))
                {
                    dllFolder += @"\DDCModule";
                }

                string strConString = objProfile.DBConnectionString.ToString();
                string[] strCon = Regex.Split(strConString, "</");
                string strServerName = Regex.Split(strCon[0], ">").LastOrDefault();
                string strCentralDatabase = Regex.Split(strCon[1], ">").LastOrDefault();
                string struserName = Regex.Split(strCon[2], ">").LastOrDefault();
                string strPassword = Regex.Split(strCon[3], ">").LastOrDefault();
                // Fewer than five pieces throws an index exception, which is logged, and the
                // method returns false.
                string isWindows = Regex.Split(strCon[4], ">").LastOrDefault();

                m_DBInfo = new DataAccessLayer.DatabaseInfo();
                m_DBInfo.ServerName = strServerName;
                m_DBInfo.WindowsAuthentication = true;

                if (int.Parse(isWindows) == 0)
                {
                    m_DBInfo.WindowsAuthentication = false;

                    m_DBInfo.UserName = struserName;
                    m_DBInfo.Password = SysazoEncryption.DecryptString(strPassword);
                }
                m_DBInfo.DatabaseName = strCentralDatabase;

                IsSuccess = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog("Error ReadDBInfo : " + ex.Message, "", m_LogFolderpath, false, false);
            }

            return IsSuccess;
        }

        /// <summary>
        /// Builds a connection string from m_DBInfo-style settings with a 120-second connect
        /// timeout and Windows or SQL authentication. It stores the string in
        /// SqlHelper.ConnectionString and opens the shared m_SqlConnection. Any failure returns
        /// false without logging the cause.
        /// </summary>
        private bool MakeSQLConnection(DatabaseInfo ObjDatabaseInfo)
        {
            bool IsSuccess = false;
            try
            {
                SqlConnectionStringBuilder SConnectionString = new SqlConnectionStringBuilder();

                SConnectionString.InitialCatalog = ObjDatabaseInfo.DatabaseName;
                SConnectionString.DataSource = ObjDatabaseInfo.ServerName;
                SConnectionString.ConnectTimeout = 120;

                WriteErrorLog("Central Database IP : " + ObjDatabaseInfo.ServerName, "", m_LogFolderpath, false, false);
                WriteErrorLog("Central Database Name  : " + ObjDatabaseInfo.DatabaseName, "", m_LogFolderpath, false, false);

                // This adds TLS 1.2 to the allowed protocols for the whole process's
                // ServicePointManager-based connections.
                System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                if (ObjDatabaseInfo.WindowsAuthentication)
                {
                    SConnectionString.IntegratedSecurity = true;
                }
                else
                {
                    SConnectionString.UserID = ObjDatabaseInfo.UserName;
                    SConnectionString.Password = ObjDatabaseInfo.Password;
                }

                string conString = SConnectionString.ConnectionString;
                if (ObjDatabaseInfo.WindowsAuthentication)
                {
                    // SSPI and True are equivalent values for Integrated Security, so only the
                    // written form of the string changes.
                    conString = conString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }

                SqlHelper.ConnectionString = conString;
                m_SqlConnection = new SqlConnection(conString);
                m_SqlConnection.Open();

                IsSuccess = true;
            }
            catch (Exception)
            {
            }

            return IsSuccess;
        }

        /// <summary>
        /// Treats tblErrorInfo as present when a COUNT(*) on it runs without error. Any failure,
        /// including a closed connection, reads as absent.
        /// </summary>
        private bool CheckErrorTableExistance()
        {
            bool bIsSuccess = false;

            string TableName = "tblErrorInfo";

            string sql = "SELECT COUNT(*) FROM " + TableName;

            try
            {
                using (SqlCommand cmd = new SqlCommand(sql, m_SqlConnection))
                {
                    object result = cmd.ExecuteScalar();
                    bIsSuccess = true;
                }
            }
            catch
            {
                bIsSuccess = false;
            }

            return bIsSuccess;
        }

        /// <summary>
        /// Looks up the name in sys.tables. ExecuteScalar returns null when no row matches, so the
        /// result is true only when the table exists in the connected database.
        /// </summary>
        private bool CheckErrorTableExistance(string TableName)
        {
            bool bIsSuccess = false;

            string sql = "SELECT * FROM sys.tables WHERE name = @TableName";

            try
            {
                using (SqlCommand cmd = new SqlCommand(sql, m_SqlConnection))
                {
                    cmd.Parameters.AddWithValue("@TableName", (object)TableName ?? DBNull.Value);
                    object result = cmd.ExecuteScalar();
                    bIsSuccess = result != null;
                }
            }
            catch
            {
                bIsSuccess = false;
            }

            return bIsSuccess;
        }

        /// <summary>
        /// COL_LENGTH returns NULL, which arrives as DBNull, when either the table or the column
        /// does not exist. Any other value means the column is there.
        /// </summary>
        private bool CheckErrorColumnExistance(string TableName, string ColumnName)
        {
            bool bIsSuccess = false;

            string sql = "SELECT COL_LENGTH(@TableName, @ColumnName)";

            try
            {
                using (SqlCommand cmd = new SqlCommand(sql, m_SqlConnection))
                {
                    cmd.Parameters.AddWithValue("@TableName", TableName);
                    cmd.Parameters.AddWithValue("@ColumnName", ColumnName);
                    object result = cmd.ExecuteScalar();
                    bIsSuccess = result != DBNull.Value;
                }
            }
            catch
            {
                bIsSuccess = false;
            }

            return bIsSuccess;
        }
    }
}
