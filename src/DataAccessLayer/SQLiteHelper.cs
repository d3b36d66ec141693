using System;
using System.Data.SQLite;
using System.IO;
using DistributionServer;

namespace DataAccessLayer
{
    /// <summary>
    /// Local SQLite store of the failures that could not yet be sent to the central database.
    /// </summary>
    public class SQLiteHelper
    {
        private SQLiteConnection m_Connection;
        private SQLiteTransaction m_Transaction;
        private readonly object Locker_Connection = new object();

        public bool CreateDataBase(string FolderPath, string ProfileName, ref ErrorDetail ObjErrorDetail)
        {
            try
            {
                CloseConnection();
                m_Connection = new SQLiteConnection("Data Source=" + new FileInfo(FolderPath.TrimEnd('\\') + "\\" + ProfileName + ".sqlite").FullName);
                m_Connection.Open();
                ExecuteNonQuery("CREATE TABLE IF NOT EXISTS tblErrorInfo (Id INTEGER, ClassifierType TEXT, AgentServer TEXT, FilePath TEXT, ErrorMessage TEXT, " +
                    "ErrorTime TEXT, Criticality TEXT, FileServer TEXT, ProfileId INTEGER, Reserve0 INTEGER, Reserve1 INTEGER, Reserve2 TEXT, Reserve3 TEXT)");
                ObjErrorDetail.bIsSuccess = true;
            }
            catch (Exception ex)
            {
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = ex.Message;
            }
            return ObjErrorDetail.bIsSuccess;
        }

        public void BeginTransaction()
        {
            lock (Locker_Connection)
            {
                if (m_Connection != null && m_Transaction == null)
                {
                    m_Transaction = m_Connection.BeginTransaction();
                }
            }
        }

        public void CommitTransaction()
        {
            lock (Locker_Connection)
            {
                if (m_Transaction != null)
                {
                    m_Transaction.Commit();
                    m_Transaction = null;
                }
            }
        }

        /// <summary>
        /// Inserts one row: Values is the list of the row's values in SQL form.
        /// </summary>
        public void InsertIntoDb(string TableName, string Values)
        {
            ExecuteNonQuery("INSERT INTO " + TableName + " VALUES (" + Values + ")");
        }

        /// <summary>
        /// A page of Count rows from Start, in the order they were stored; Mode is the SQL word that limits the page ("limit").
        /// </summary>
        public SQLiteDataReader GetDataFromSQLite(string TableName, int Start, int Count, string Mode)
        {
            lock (Locker_Connection)
            {
                SQLiteCommand ObjCommand = new SQLiteCommand("SELECT * FROM " + TableName + " ORDER BY rowid " + Mode + " " + Count + " OFFSET " + Start, m_Connection);
                return ObjCommand.ExecuteReader();
            }
        }

        /// <summary>
        /// Deletes the first Rows rows, those already sent.
        /// </summary>
        public void DeleteDataFromSQLite(string TableName, int Rows)
        {
            ExecuteNonQuery("DELETE FROM " + TableName + " WHERE rowid IN (SELECT rowid FROM " + TableName + " ORDER BY rowid LIMIT " + Rows + ")");
        }

        public void CloseConnection()
        {
            lock (Locker_Connection)
            {
                if (m_Connection != null)
                {
                    CommitTransaction();
                    m_Connection.Close();
                    m_Connection = null;
                }
            }
        }

        private void ExecuteNonQuery(string Query)
        {
            lock (Locker_Connection)
            {
                using (SQLiteCommand ObjCommand = new SQLiteCommand(Query, m_Connection, m_Transaction))
                {
                    ObjCommand.ExecuteNonQuery();
                }
            }
        }
    }
}
