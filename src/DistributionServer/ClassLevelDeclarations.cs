using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Runtime.InteropServices;
using System.Linq.Expressions;
using System.IO.Compression;
using System.Net.Sockets;
using DAL;
using XMLManager;
using Microsoft.Win32;
using System.Management;
using Renci.SshNet;
using EPocalipse.IFilter;
namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {

        #region Class level declarations

        private bool[] bMatchCount;
        private int iTempCount = 0;

        private int m_ScannedFilesCount = 0;
        private int m_FailedFilesCount = 0;

        public bool bIsGetAllCount = false;
        private bool m_bIsMainSQLRunning = false;
        /// <summary>
        /// Starts as int.MinValue until a profile id is assigned.
        /// </summary>
        private int m_nProfileId = int.MinValue;
        private double dScannedFileInGB = 0;
        private Profile m_ObjProfile;
        private bool m_TempFailedDT = false;
        private bool m_CopyDataTable = false;
        /// <summary>
        /// Holds a count of Files Processed.
        /// </summary>
        public int iLoopCount = 0;
        public bool m_FolderClassification;


        #endregion

        #region Dispose

        private bool disposed = false;

        #endregion Dispose

        #region private member variables
        private bool m_bOCREnable;


        private bool m_IsDBCreated = false;
        #endregion

        #region Import Winodws user authentication
        /// <summary>
        /// Win32 LogonUser returns nonzero on success. SetLastError lets Marshal.GetLastWin32Error
        /// give the reason for a failure.
        /// </summary>
        [DllImport("advapi32.DLL", SetLastError = true)]
        public static extern int LogonUser(string lpszUsername,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken);

        #endregion
        public System.Security.Principal.WindowsImpersonationContext m_wic;
        /// <summary>
        /// Static, so every DistributedClassification instance shares the same map.
        /// </summary>
        private static Dictionary<string, string> UNCToLogicalPath = new Dictionary<string, string>();

        /// <summary>
        /// Removes each "&lt;t&gt;…&lt;/t&gt;" pair together with its contents:
        /// "a&lt;t&gt;x&lt;/t&gt;b&lt;t&gt;y&lt;/t&gt;" becomes "ab". On an exception, the string
        /// is returned as far as it got.
        /// </summary>
        string removeTempTag(string ctag)
        {
            try
            {
                string StrOpenTag = "<t>";
                string StrCloseTag = "</t>";
                int pos_start = ctag.IndexOf(StrOpenTag) + StrOpenTag.Length;
                int pos_end = ctag.IndexOf(StrCloseTag, pos_start);
                // A pos_start below the tag length means IndexOf found no "<t>" (-1 + 3 = 2). A
                // pos_end of 0 or -1 also ends the loop.
                while (pos_end > 0 && pos_start >= StrOpenTag.Length)
                {
                    string cstring = ctag.Substring(pos_start, pos_end - pos_start);
                    // Replace removes every identical pair in one pass, not only the one just
                    // found.
                    ctag = ctag.Replace(StrOpenTag + cstring + StrCloseTag, "");
                    pos_start = ctag.IndexOf(StrOpenTag) + StrOpenTag.Length;
                    pos_end = ctag.IndexOf(StrCloseTag, pos_start);
                }
            }
            catch (Exception ex)
            {
            }

            return ctag;
        }
    }
}
