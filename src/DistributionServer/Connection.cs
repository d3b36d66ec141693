/*
 * Opens authenticated Windows network connections to a file share and checks that the share's
 * folder can be reached, by calling the Mpr.dll WNet functions through P/Invoke.
 * CheckOrCreateConnection drives the flow. It may first resolve an alternate server name or
 * address with GetIPorHost. It then tries ConnectIPCWNetAddConnection3 with up to three forms of
 * the user name, first against the named path and then against the alternate path. On a credential
 * conflict it calls CloseConnection to drop existing connections, then retries once. Results come
 * back through ref parameters and an ErrorDetail instead of exceptions.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace DistributionServer
{
    public class Connection
    {
        #region Private Methods
        /// <summary>
        /// Matches the Win32 NETRESOURCE layout field for field, in sequential Unicode layout, so
        /// the field order must not change; the strings marshal as wide-character pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            internal int dwScope;
            internal int dwType;
            internal int dwDisplayType;
            internal int dwUsage;
            internal String LocalName;
            internal String RemoteName;
            internal String Comment;
            internal String Provider;
        }

        private enum ResourceScope : int
        {
            RESOURCE_CONNECTED = 0x00000001,
            RESOURCE_GLOBALNET = 0x00000002,
            RESOURCE_REMEMBERED = 0x00000003,
            RESOURCE_RECENT = 0x00000004,
            RESOURCE_CONTEXT = 0x00000005
        }
        private enum ResourceType : int
        {
            RESOURCETYPE_ANY = 0x00000000,
            RESOURCETYPE_DISK = 0x00000001,
            RESOURCETYPE_PRINT = 0x00000002,
            RESOURCETYPE_RESERVED = 0x00000003
        }
        private enum ResourceUsage : int
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            RESOURCEUSAGE_SIBLING = 0x00000008,
            RESOURCEUSAGE_ATTACHED = 0x00000010
        }
        private enum ResourceDisplayType : int
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,
            RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,
            RESOURCEDISPLAYTYPE_SERVER = 0x00000002,
            RESOURCEDISPLAYTYPE_SHARE = 0x00000003,
            RESOURCEDISPLAYTYPE_FILE = 0x00000004,
            RESOURCEDISPLAYTYPE_GROUP = 0x00000005,
            RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,
            RESOURCEDISPLAYTYPE_ROOT = 0x00000007,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,
            RESOURCEDISPLAYTYPE_TREE = 0x0000000A,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000B
        }

        /// <summary>
        /// The second argument carries flags, and a nonzero third argument forces the cancel even
        /// when files are open on the connection.
        /// </summary>
        [DllImport("Mpr.dll", EntryPoint = "WNetCancelConnection2", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetCancelConnection2(string sLocalName, uint iFlags, int iForce);
        [DllImport("Mpr.dll", EntryPoint = "WNetAddConnection3", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetAddConnection3(
           IntPtr hWndOwner,
           ref NETRESOURCE lpNetResource,
           string lpPassword,
           string lpUserName,
           int dwFlags);

        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetAddConnection2(ref NETRESOURCE oNetworkResource, string sPassword, string sUserName, int iFlags);
        /// <summary>
        /// ConnectIPCWNetAddConnection3 uses this 0 both as the resource type and as the flags
        /// argument, so its connections carry no CONNECT_* flags.
        /// </summary>
        internal const int RESOURCETYPE_ANY = 0;
        internal const int CONNECT_PROFILE_UPDATE = 0x00000001;
        internal const int CONNECT_INTERACTIVE = 0x00000008;
        internal const int CONNECT_PROMPT = 0x00000010;
        #endregion
        /// <summary>
        /// A null server or share name makes the Trim calls below throw; the catch turns that into
        /// a false result with ObjErrorDetail filled in, so ObjErrorDetail itself must not be null.
        /// </summary>
        public bool CheckOrCreateConnection(string strDomainName, string strUserName, string strPassword, string strServerAddedbName, ref string strServerNameOrIp, string strShareFolderName, ref int nLogonstatus, ref ErrorDetail ObjErrorDetail)
        {
            bool bSuccess = false;
            try
            {
                string strMailId = "";
                string strDomainNameAndUserName = "";
                // Prepares two extra forms of the same account for fallback attempts: user "svc"
                // in domain "corp" gives "svc@corp" and "corp\svc".
                strMailId = strUserName + "@" + strDomainName;
                strDomainNameAndUserName = strDomainName + "\\" + strUserName;

                // Runs only when the caller has no alternate address yet, and writes the result
                // back through the ref parameter. An IP yields its host name, a name yields its
                // first resolved address, and a failed lookup returns the input unchanged.
                if (string.IsNullOrEmpty(strServerNameOrIp))
                {
                    strServerNameOrIp = GetIPorHost(strServerAddedbName, ref ObjErrorDetail);
                }
                // Builds both paths as "server\share" without the leading double backslash; the
                // connect call and the existence check add it. For example, server @"\\fs01\" and
                // share @"\docs" give "fs01\docs".
                string strServerName = strServerAddedbName.TrimStart('\\');
                strServerName = strServerName.TrimEnd('\\');
                string ShareFolderPath1 = strServerName + "\\" + strShareFolderName.TrimStart('\\');
                string strServerIp = strServerNameOrIp.TrimStart('\\');
                strServerIp = strServerIp.TrimEnd('\\');
                string ShareFolderPath2 = strServerIp + "\\" + strShareFolderName.TrimStart('\\');

                // The first attempt uses the bare user name. On 1219
                // (ERROR_SESSION_CREDENTIAL_CONFLICT) it cancels existing connections to the
                // server and repeats the same attempt once.
                int lRet = ConnectIPCWNetAddConnection3(ShareFolderPath1, strUserName, strPassword);
                if (lRet == (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT)
                {
                    CloseConnection(strServerAddedbName, strShareFolderName);
                    lRet = ConnectIPCWNetAddConnection3(ShareFolderPath1, strUserName, strPassword);
                }
                switch (lRet)
                {
                    case (int)GetNetShares.NET_API_STATUS.NERR_Success:
                    case (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT:
                        break;
                    default:
                        lRet = ConnectIPCWNetAddConnection3(ShareFolderPath1, strMailId, strPassword);
                        break;
                }
                switch (lRet)
                {
                    case (int)GetNetShares.NET_API_STATUS.NERR_Success:
                    case (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT:
                        break;
                    default:
                        lRet = ConnectIPCWNetAddConnection3(ShareFolderPath1, strDomainNameAndUserName, strPassword);
                        break;
                }
                bool bAccess = false;
                // Status 0, 1219 or 1312 counts as connected only if the folder then passes a
                // directory check. A 1312 is reported to the caller as 0, while the other two pass
                // through, so a true result can come with 1219.
                switch (lRet)
                {
                    case (int)GetNetShares.NET_API_STATUS.NERR_Success:
                    case (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT:
                    case 1312:
                        if (System.IO.Directory.Exists(@"\\" + ShareFolderPath1))
                        {
                            if (lRet == 1312)
                            {
                                nLogonstatus = 0;
                            }
                            else
                            {
                                nLogonstatus = lRet;
                            }                            
                            bAccess = true;
                            return true;
                        }
                        else
                        {
                            bAccess = false;
                        }
                        break;
                }

                // Tries the alternate path only when it differs from the named one, as when a
                // server name resolved to an address. The same credential forms, conflict retry
                // and acceptance rule apply.
                if (ShareFolderPath1 != ShareFolderPath2)
                {
                    if (lRet != (int)GetNetShares.NET_API_STATUS.NERR_Success || bAccess == false)
                    {
                        lRet = ConnectIPCWNetAddConnection3(ShareFolderPath2, strUserName, strPassword);
                        if (lRet == (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT)
                        {
                            CloseConnection(strServerNameOrIp, strShareFolderName);
                            lRet = ConnectIPCWNetAddConnection3(ShareFolderPath2, strUserName, strPassword);
                        }
                        switch (lRet)
                        {
                            case (int)GetNetShares.NET_API_STATUS.NERR_Success:
                            case (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT:
                                break;
                            default:
                                lRet = ConnectIPCWNetAddConnection3(ShareFolderPath2, strMailId, strPassword);
                                break;
                        }
                        switch (lRet)
                        {
                            case (int)GetNetShares.NET_API_STATUS.NERR_Success:
                            case (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT:
                                break;
                            default:
                                lRet = ConnectIPCWNetAddConnection3(ShareFolderPath2, strDomainNameAndUserName, strPassword);
                                break;
                        }
                        switch (lRet)
                        {
                            case (int)GetNetShares.NET_API_STATUS.NERR_Success:
                            case (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT:
                            case 1312:
                                if (System.IO.Directory.Exists(@"\\" + ShareFolderPath2))
                                {
                                    if (lRet == 1312)
                                    {
                                        nLogonstatus = 0;
                                    }
                                    else
                                    {
                                        nLogonstatus = lRet;
                                    }
                                    bAccess = true;
                                    return true;
                                }
                                else
                                {
                                    bAccess = false;
                                }
                                break;
                            default:
                                bSuccess = false;
                                break;
                        }
                    }
                }


                // Reached only when neither path gave access. bSuccess is false on every path that
                // gets here, and nLogonstatus receives the last WNet status.
                if (!bAccess && lRet == (int)GetNetShares.NET_API_STATUS.NERR_Success)
                {
                    bSuccess = false;
                }
                nLogonstatus = lRet;
            }
            catch (Exception ex)
            {
                // The message includes whatever nLogonstatus held when the exception occurred.
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = "Logon Status Code : " + nLogonstatus.ToString() + "  Error : " + ex.Message;
            }
            return bSuccess;
        }



        /// <summary>
        /// Force-cancels the connections this class may open to a server: the server root, its IPC$
        /// share and the share folder. The folder is cancelled once with flags 0 and once with
        /// flags 1. Folderpath is appended directly, so it needs its own leading backslash: "fs01"
        /// and @"\docs" give @"\\fs01\docs". Return codes are ignored and exceptions are swallowed.
        /// </summary>
        public void CloseConnection(string strFileServerIP,string Folderpath)
        {
            try
            {
                string strFileServer = "";
                if (!strFileServerIP.StartsWith(@"\\"))
                {
                    strFileServer = @"\\" + strFileServerIP;
                }
                else
                {
                    strFileServer = strFileServerIP;
                }
                WNetCancelConnection2(strFileServer, 0, 1);
                WNetCancelConnection2(strFileServer + @"\IPC$", 0, 1);
                WNetCancelConnection2(strFileServer + Folderpath, 0, 1);
                // Flags value 1 is CONNECT_UPDATE_PROFILE, so this cancel also removes the
                // connection from the profile's remembered connections.
                WNetCancelConnection2(strFileServer + Folderpath, 1, 1);
                GC.SuppressFinalize(this); 
                System.Threading.Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Reports whether the server part of a path answers a ping within 5000 ms. A non-success
        /// reply returns false and leaves ObjErrorDetail alone; an exception, such as for an
        /// unresolvable name, also returns false but records the error.
        /// </summary>
        public bool CheckNetAvailability(string str_SystemPath, ref ErrorDetail ObjErrorDetail)
        {
            bool bStatus = false;
            try
            {
                string strServerName = "";
                // Splitting @"\\fs01\docs" on backslashes gives "", "", "fs01", "docs", so the
                // server is at index 2. With a single leading backslash it is at index 1, and any
                // other string is pinged as given.
                if (str_SystemPath.StartsWith(@"\\"))
                {
                    strServerName = str_SystemPath.Split('\\')[2];
                }
                else if (str_SystemPath.StartsWith(@"\"))
                {
                    strServerName = str_SystemPath.Split('\\')[1];
                }
                else
                {
                    strServerName = str_SystemPath;
                }

                using (System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping())
                {
                    System.Net.NetworkInformation.PingReply reply = ping.Send(strServerName, 5000);
                    if ((reply.Status == System.Net.NetworkInformation.IPStatus.Success))
                    {
                        bStatus = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = ex.Message;
            }
            return bStatus;
        }


        /// <summary>
        /// Swaps between host name and IP. An IP string returns its reverse-lookup host name, and
        /// any other string returns the first address DNS gives. If there are no addresses or a
        /// lookup throws, strHost comes back unchanged; only the throwing case records an error.
        /// </summary>
        public string GetIPorHost(string strHost, ref ErrorDetail ObjErrorDetail)
        {
            string strResult = strHost;
            try
            {

                if (bIsIPAddress(strHost, ref ObjErrorDetail))
                {
                    System.Net.IPHostEntry IPHost;
                    IPHost = System.Net.Dns.GetHostByAddress(strHost);
                    strResult = IPHost.HostName;

                }
                else
                {
                    System.Net.IPAddress[] addr = System.Net.Dns.GetHostAddresses(strHost);
                    if (addr.Count() > 0)
                    {
                        strResult = addr[0].ToString();
                    }

                }
            }
            catch (Exception ex)
            {
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = ex.Message;
            }
            return strResult;
        }
        /// <summary>
        /// Returns true when IPAddress.Parse accepts the string; any parse failure, null included,
        /// returns false. ObjErrorDetail is never written here.
        /// </summary>
        public bool bIsIPAddress(string strHost, ref ErrorDetail ObjErrorDetail)
        {
            bool bResult = false;
            try
            {
                System.Net.IPAddress ip = System.Net.IPAddress.Parse(strHost);
                bResult = true;
            }
            catch
            {
                bResult = false;
            }
            return bResult;
        }
        #region Log Result
        /// <summary>
        /// Appends one line, "timestamp   FilePath   Error" with three spaces between fields, to a
        /// text log. Without a folder it uses a Logs folder beside the executing assembly and
        /// creates it if needed. bIsFailed takes precedence over bIsSQL when choosing the file. Any
        /// I/O failure is swallowed.
        /// </summary>
        public void WriteErrorLog(string FilePath, string Error, string LogFolderpath = "", bool bIsFailed = false, bool bIsSQL = false)
        {
            try
            {
                if (string.IsNullOrEmpty(LogFolderpath))
                {
                    string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    LogFolderpath = System.IO.Path.GetDirectoryName(exe);
                    LogFolderpath = LogFolderpath.TrimEnd('\\') + @"\Logs";
                }
                if (!System.IO.Directory.Exists(LogFolderpath))
                {
                    System.IO.Directory.CreateDirectory(LogFolderpath);
                }
                if (bIsFailed)
                {
                    System.IO.File.AppendAllText(LogFolderpath + "\\FailedFile.txt", System.DateTime.Now.ToString() + "   " + FilePath + "   " + Error + System.Environment.NewLine);
                }
                else if (bIsSQL)
                {
                    System.IO.File.AppendAllText(LogFolderpath + "\\SQLInsertionLog.txt", System.DateTime.Now.ToString() + "   " + FilePath + "   " + Error + System.Environment.NewLine);
                }
                else
                {
                    System.IO.File.AppendAllText(LogFolderpath + "\\DCLogs_Connection.txt", System.DateTime.Now.ToString() + "   " + FilePath + "   " + Error + System.Environment.NewLine);
                }


            }
            catch
            { }

        }

        #endregion

        /// <summary>
        /// Connects to @"\\" + Hostname with no local device, so callers pass a server-and-share
        /// path without the prefix, such as "fs01\docs". Returns the raw WNet status, where 0 means
        /// success.
        /// </summary>
        public static int ConnectIPCWNetAddConnection3(string Hostname, string UserName, string Password)
        {
            NETRESOURCE nr = new NETRESOURCE();
            nr.dwType = RESOURCETYPE_ANY;
            nr.RemoteName = @"\\" + Hostname;
            IntPtr hWnd = IntPtr.Zero;

            int ret = WNetAddConnection3(hWnd, ref nr, Password, UserName, RESOURCETYPE_ANY);
            return ret;
        }

        /// <summary>
        /// Maps unc to a local drive name such as "Z:" with flags 0, so the mapping is not
        /// remembered in the profile. dwType stays 0, which means any resource type. Returns the
        /// raw WNet status.
        /// </summary>
        public int MapNetworkDrive(string unc, string drive, string user, string password)
        {
            NETRESOURCE nr = new NETRESOURCE();
            nr.LocalName = drive;
            nr.RemoteName = unc;
            nr.Provider = null;
            int ret = WNetAddConnection2(ref nr, password, user, 0);
            
                return ret;
        }
    }
}
