/*
 * Holds the shared state for a multithreaded classification run and prepares its SQL Server
 * destination. That state covers lock objects, failed-file tables, extension lists, Linux/NFS
 * connection settings and incremental-scan lists. CreateDestinationDB loads database settings from
 * the profile when they are missing. It then connects to the server without a catalog and creates
 * the database if absent. Next it reconnects with that database as the initial catalog and creates
 * the RiskAnalysis, tblErrorInfo and ServerDetails tables when they do not yet exist. Each step
 * logs its own failure and clears the result flag, so the method returns true only when no step
 * threw.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Generic;
using XMLManager;
using DataAccessLayer;
using System.Security.Cryptography;
using System.Management;
using Renci.SshNet;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        public int THREADCOUNT = 20;
        #region "Lockers.."

        /// <summary>
        /// Each locker guards one named piece of shared state, so threads touching different
        /// counters or tables do not block one another.
        /// </summary>
        object Locker_TextReader = new object();
        object Locker_ScannedFilesCount = new object();
        object Locker_FileSizeCount = new object();
        object Locker_FileLog = new object();
        object Locker_FailedFilesCount = new object();
        object Locker_FailedDataTable = new object();
        object Locker_Tags = new object();
        object Locker_ReadToEnd = new object();
        object Locker_OCR = new object();
        /// <summary>
        /// Static, unlike the other lockers, so a single lock is shared by every instance of the
        /// class rather than one per instance.
        /// </summary>
        static readonly object Locker_GC = new object();
        #endregion

        #region "Varibales.."
        SqlConnection m_SqlConnection = new SqlConnection();
        DataTable m_FailedDataTable = new DataTable();
        DataTable m_FailedSQLiteTOMainDBDataTable = new DataTable();
        DataTable m_TempFailedDataTable = new DataTable();
        List<FileInfo> FailedFiles = new List<FileInfo>();
        private bool m_bIsThreadRunning = true;
        private string m_DllFolderPath = "";
        bool m_bSQLiteToMainDB = true;
        public string m_LogFolderpath = "";
        List<string> NotSupportedFileExtention = new List<string>();
        List<string> ImageFileExtention = new List<string>();
        List<string> OCRFileExtention = new List<string>();
        List<string> OCRImageFileExtention = new List<string>();
        public string ErrorString = "";
        SQLiteHelper ObjSQLiteHelper = new SQLiteHelper();
        /// <summary>
        /// Initialised to a new instance, so it is not null at construction; CreateDestinationDB
        /// therefore relies on ServerName being null to decide that settings still have to be read.
        /// </summary>
        DataAccessLayer.DatabaseInfo m_DBInfo = new DataAccessLayer.DatabaseInfo();

        /// <summary>
        /// Captured once, when the instance is constructed.
        /// </summary>
        DateTime dLastWriteTime = DateTime.Now;
        #endregion
        #region "Variable for NFS"
        string m_ProfileName = "";
        /// <summary>
        /// Variable to get details of NET File sizedetails
        /// </summary>
        PInvokeWin32Api m_PInvokeWin32Api = new PInvokeWin32Api();
        /// <summary>
        /// To Get details of Linux File size for RestAPI calles
        /// </summary>
        LinuxExtAttribute m_LinuxExtAttribute = new LinuxExtAttribute();

        /// <summary>
        /// Empty until configured; the port defaults to 22, the standard SSH port, matching the SSH
        /// client library this file imports.
        /// </summary>
        string m_LinuxIP = "";
        string m_LinuxUserWithDomainName = "";
        string m_LinuxPassword = "";
        int m_LinuxPort = 22;

        List<FSAShareInfo> m_IFSAShareInfo = new List<FSAShareInfo>();

        /// <summary>
        /// To store the extension of the De-Classification Database file
        /// </summary>
        public string m_Extension = ".dag";

        /// <summary>
        /// Defaults to "windows"; public so callers can set the component type and file server name
        /// before processing.
        /// </summary>
        public string m_ComponentType = "windows";
        public string m_FileServer = "";
        #endregion

        #region "Incremental Variables"
        List<string> m_DeleteRecord = new List<string>();
        List<DeClassifyFiles> m_RemovableRecord = new List<DeClassifyFiles>();
        #endregion

        #region "Folder tags"
        /// <summary>
        /// Default folder tag set as a one-entry XML fragment; public so callers can replace it.
        /// </summary>
        public string m_FolderTags = "<ps><p><n>Adhar Card</n><rl>1</rl><c>1</c></p></ps>";
        #endregion

        System.ComponentModel.Component component = new System.ComponentModel.Component();
        public OCR ObjOCR = new OCR();
        DDEngine.DDCRead ObjScanPDF = new DDEngine.DDCRead();
        /// <summary>
        /// To store the unix Share device info like User id , Password,IP
        /// </summary>
        public List<UnixShareInfo> m_UnixShareInfo = new List<UnixShareInfo>();

        internal List<TempVsPattern> mappedList = new List<TempVsPattern>();

        /// <summary>
        /// Builds the database connection strings from m_DBInfo. SQL user name and password are
        /// used only when Windows authentication is off. Both phases are idempotent through IF NOT
        /// EXISTS checks, so calling it again against an existing setup changes nothing. A failure
        /// in the first phase does not stop the second.
        /// </summary>
        private bool CreateDestinationDB()
        {
            bool bReturn = true;
            
            try
            {
                // ReadDBInfo's result is only logged, not checked; execution continues with
                // whatever m_DBInfo holds afterwards.
                if (m_DBInfo == null || m_DBInfo.ServerName == null)
                {
                    bool bResult = ReadDBInfo(m_ObjProfile);
                    WriteErrorLog("ReadDBInfo -> " + bResult, "", "", false, false);
                }

                // If m_DBInfo is still null here, nothing is created and the method returns true.
                if (m_DBInfo != null)
                {
                    #region "Create Database"
                    try
                    {
                        // No InitialCatalog is set, because the target database may not exist yet;
                        // the connection opens against the login's default database.
                        SqlConnectionStringBuilder ObjConnString = new SqlConnectionStringBuilder();
                        ObjConnString.DataSource = m_DBInfo.ServerName;
                        ObjConnString.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                        WriteErrorLog("SQL Windows Authentication -> " +  m_DBInfo.WindowsAuthentication, "", "", false, false);
                        // With Windows authentication the credentials are blanked, so a stored SQL
                        // password is never placed in the connection string.
                        ObjConnString.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                        ObjConnString.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;

                        // SqlClient treats "True" and "SSPI" as the same integrated-security
                        // setting. TrimEnd(';') keeps the appended 300-second connection timeout
                        // from following a doubled semicolon. That login timeout is separate from
                        // the 180-second command timeout set below.
                        using (SqlConnection ObjConnection = new SqlConnection(ObjConnString.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").TrimEnd(';') + ";Connection TimeOut=300"))
                        using (SqlCommand ObjSQLCommand = new SqlCommand())
                        {
                            ObjSQLCommand.Connection = ObjConnection;
                            ObjSQLCommand.CommandTimeout = 180;

                            // A freshly created connection starts Closed, so this branch runs
                            // every time.
                            if (ObjConnection.State != ConnectionState.Open)
                            {
                                ObjConnection.Open();
                                // The existence check uses a parameter, but CREATE DATABASE cannot
                                // take one. The name is therefore embedded as a double-quoted
                                // identifier with inner quotes doubled, so my"db becomes "my""db".
                                ObjSQLCommand.CommandText =
                                    " IF  NOT EXISTS (SELECT * FROM sys.databases " +
                                    " WHERE name = @DatabaseName)" +
                                    "   CREATE DATABASE \"" + (m_DBInfo.DatabaseName ?? "").Replace("\"", "\"\"") + "\" ;";
                                ObjSQLCommand.Parameters.AddWithValue("@DatabaseName", m_DBInfo.DatabaseName ?? "");
                                ObjSQLCommand.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The error is written twice with different logging flags; bReturn is
                        // cleared, but table creation is still attempted below.
                        WriteErrorLog("CreateDestinationDB 1 " + e.Message, "", "", false, true);
                        WriteErrorLog("Create Secondary DB Error  -> " + e.Message, "", "", false, false);
                        bReturn = false;
                    }
                    #endregion
                    #region "Create Tables"
                    // Same settings as above plus InitialCatalog, so the tables land in the target
                    // database. If that database does not exist, Open throws. The outer catch then
                    // takes over and none of the three tables is attempted.
                    var ConnectionString = new SqlConnectionStringBuilder
                    {
                        DataSource = m_DBInfo.ServerName,
                        InitialCatalog = m_DBInfo.DatabaseName,
                        IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                        UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                        Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password
                    }.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                    using (SqlConnection ObjConnection = new SqlConnection(ConnectionString.TrimEnd(';') + ";Connection TimeOut=300"))
                    {
                        #region "Create Database"
                        using (SqlCommand ObjSQLCommand = new SqlCommand())
                        {
                            ObjSQLCommand.Connection = ObjConnection;
                            ObjSQLCommand.CommandTimeout = 180;

                            if (ObjConnection.State != ConnectionState.Open)
                            {
                                ObjConnection.Open();

                                #region "Risk Analysis"
                                // TableName only ever holds fixed literals, so concatenating it
                                // into the SQL text inserts no outside input.
                                string TableName = "";
                                try
                                {
                                    TableName = "RiskAnalysis";
                                    // The table and its four indexes sit inside one BEGIN...END
                                    // under the existence check, so indexes are created only
                                    // together with a new table. An existing RiskAnalysis is left
                                    // untouched even if its columns differ. The check matches by
                                    // name only, not by schema. FilePath is nvarchar(max), which
                                    // SQL Server cannot use as an index key column. The index
                                    // therefore keys on FilePathChecksum and FilePathLength and
                                    // carries FilePath and three other columns as included
                                    // columns. IGNORE_DUP_KEY = ON on the primary key makes a
                                    // duplicate-key insert discard the offending row with a
                                    // warning instead of failing the statement.
                                    ObjSQLCommand.CommandText =
                                        " IF  NOT EXISTS (SELECT * FROM sys.tables " +
                                        " WHERE name = N'" + TableName + "')" +
                                        "     begin CREATE TABLE [dbo].[" + TableName + "](" +
                                        "    [Id] [int] IDENTITY(1,1) NOT NULL, " + Environment.NewLine +
                                        " [_When][datetime] NULL, " +
                                        "    [FilePath]  [nvarchar](max) NOT NULL, " +
                                        "    [ClassificationType]  [nvarchar](max) NULL, " +
                                        "    [RiskLevel]  bigint NULL ," +
                                        "    [DataOwner] [nvarchar](256) NULL, " +
                                        "    [InsertionTime]  [datetime] NULL, " +
                                        "    [FileServer]  [nvarchar](256) NULL, " +
                                        "    [LastAccessedTime]  [datetime] NULL, " +
                                        "    [ProfileID]  [int] NULL, " +
                                        "    [Confidence]  [nvarchar](max) NULL, " +
                                        "    [MonetaryValue]  bigint NULL ," +
                                        "    [Count]  [int] NULL, " +
                                        "    [Compliance]  [nvarchar](max) NULL, " +
                                        "    [FilePathChecksum]  [nvarchar](400) NOT NULL, " +
                                        "    [FilePathLength]  [int] NOT NULL, " +
                                            "    [ReservedStr1] [nvarchar](1024) NULL ," +
    "   [ReservedStr2] [nvarchar](400) NULL ," +
    "   [ReservedInt1] int NULL ," +
    "   [ReservedInt2] bigint NULL ," +
    "   [ReservedDateTime] datetime NULL ," +
                                        " CONSTRAINT [PK_" + TableName + "] PRIMARY KEY CLUSTERED " +
                                        "( " + Environment.NewLine +
                                        "[Id] ASC " + Environment.NewLine +
                                        ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " + Environment.NewLine +
                                        ") " + Environment.NewLine +
                                        "CREATE NONCLUSTERED INDEX [IDX_NCI_FILEPATHCHECKSUM] ON [dbo].[" + TableName + "] ([FilePathChecksum] ASC,  [FilePathLength] ASC) INCLUDE(FilePath , ClassificationType , Confidence , Compliance) " + Environment.NewLine +
                                        "CREATE NONCLUSTERED INDEX [IDX_NCI_RISKLEVEL] ON [dbo].[" + TableName + "] ([RiskLevel] ASC)" + Environment.NewLine +

                                        "CREATE NONCLUSTERED INDEX [IDX_NCI_FILESERVER] ON [dbo].[" + TableName + "] ([FileServer]) " + Environment.NewLine +
                                        "CREATE NONCLUSTERED INDEX [IDX_NCI_MONETARYVALUE] ON [dbo].[" + TableName + "] ([MonetaryValue]) " + Environment.NewLine +
                                        " END " + Environment.NewLine + Environment.NewLine;
                                    // Because each table has its own try/catch, a failure here
                                    // still lets tblErrorInfo and ServerDetails be created on the
                                    // same open connection.
                                    ObjSQLCommand.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    bReturn = false;
                                    WriteErrorLog("Table Name : RiskAnalysis  " + e.Message, "", "", false, true);
                                    WriteErrorLog("Error in Create RiskAnalysis Table  -> " + e.Message, "", "", false, false);
                                }
                                #endregion

                                #region "ErrorInfo"
                                try
                                {
                                    TableName = "tblErrorInfo";
                                    // Same pattern as RiskAnalysis, but with IGNORE_DUP_KEY = OFF
                                    // and no secondary indexes. Both the table and its primary key
                                    // are placed on the PRIMARY filegroup.
                                    ObjSQLCommand.CommandText =
                                        " IF  NOT EXISTS (SELECT * FROM sys.tables " +
                                        " WHERE name = N'" + TableName + "')" +
                                        "     begin CREATE TABLE [dbo].[" + TableName + "](" +
                                        "    [Id] [int] IDENTITY(1,1) NOT NULL, " + Environment.NewLine +
                                        " [ClassifierType] [nvarchar](50) NULL, " +
                                        "    [AgentServer]  [nvarchar](1024) NULL, " +
                                        "    [FilePath]  [nvarchar](4000) NULL, " +
                                        "    [ErrorMessage]  [nvarchar](4000) NULL, " +
                                        "    [ErrorTime]  [datetime] NULL, " +
                                        "    [Criticality]  [nvarchar](50) NULL, " +
                                        "    [FileServer]  [nvarchar](1024) NULL, " +
                                        "    [ProfileID]  [int] NULL, " +
                                         "    [ReservedInt1] int NULL ," +
    "   [ReservedInt2] int NULL ," +
    "   [ReservedStr1] [nvarchar](4000) NULL ," +
    "   [ReservedStr2] [nvarchar](4000) NULL ," +
                                        " CONSTRAINT [PK_" + TableName + "] PRIMARY KEY CLUSTERED ( [Id] ASC ) WITH " +
                                        "  (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                        "  ON [PRIMARY]) ON [PRIMARY] End";
                                    ObjSQLCommand.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    // Only this table is skipped; bReturn reports the failure to
                                    // the caller after the remaining step runs.
                                    bReturn = false;
                                    WriteErrorLog("Table Name : tblErrorInfo  " + e.Message, "", "", false, true);
                                    WriteErrorLog("Error in Create tblErrorInfo Table  -> " + e.Message, "", "", false, false);
                                }
                                #endregion

                                #region "ServerDetails"
                                try
                                {
                                    TableName = "ServerDetails";
                                    // The only column is the clustered primary key. nvarchar(450)
                                    // is 900 bytes, which is the size limit for a clustered index
                                    // key, so every allowed value fits the key.
                                    ObjSQLCommand.CommandText =
                                        " IF  NOT EXISTS (SELECT * FROM sys.tables " +
                                        " WHERE name = N'" + TableName + "')" +
                                        "   begin CREATE TABLE [dbo].[" + TableName + "](" +
                                        "   [FileServer] [nvarchar](450) NOT NULL,"+
                                        " CONSTRAINT [PK_" + TableName + "] PRIMARY KEY CLUSTERED ( [FileServer] ASC ) WITH " +
                                        "  (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                        "  ON [PRIMARY]) ON [PRIMARY] End";
                                    ObjSQLCommand.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    bReturn = false;
                                    WriteErrorLog("Table Name : ServerDetails  " + e.Message, "", "", false, true);
                                    WriteErrorLog("Error in Create ServerDetails Table  -> " + e.Message, "", "", false, false);
                                }
                                #endregion

                            }
                        }
                        #endregion
                    }
                    #endregion
                }
            }
            catch (Exception e)
            {
                // Reached for exceptions outside the inner try blocks, such as building the second
                // connection string or opening the second connection. In that case no table
                // creation was attempted.
                bReturn = false;
                WriteErrorLog("CreateDestinationDB 2 " + e.Message, "", "", false, true);
                WriteErrorLog("Error in Create Secondary DB  -> " + e.Message, "", "", false, false);
            }
            // True only if no catch block ran, including the case where m_DBInfo was null and
            // nothing was done.
            return bReturn;
        }
    }
}
