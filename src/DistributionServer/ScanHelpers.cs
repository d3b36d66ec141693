/*
 * Helpers for a distributed file-classification server, grouped around a few flows. A background
 * loop moves batches of rows from SQLite into the main database until m_bIsThreadRunning is
 * cleared. Classification changes are found by comparing stored tag data with a file's alternate
 * data stream, and tag lists are compared so that dropped tags go into m_RemovableRecord. Pending
 * RiskAnalysis deletions in m_DeleteRecord and m_RemovableRecord are sent as one SQL statement
 * each under Locker_Tags, and each list is reset only after its statement runs. Other helpers log
 * profiles, map network error codes, read the .NET release, fill extension lists, enumerate
 * cluster shares and open impersonated connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Threading;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using DDEngine;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using System.Xml.XPath;


namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        /// <summary>
        /// Background worker loop. The flag is tested only at the top, so after it is cleared the
        /// current 30-second sleep and one more transfer still run before the loop ends. Each pass
        /// commits the SQLite transaction and immediately opens a new one, so the next pass writes
        /// inside a fresh transaction.
        /// </summary>
        private void SQLiteToMainDB()
        {
            try
            {
                while (m_bIsThreadRunning)
                {
                    Thread.Sleep(30000);

                    // Moves one batch of pending rows into the main database before the commit
                    // below makes the SQLite side final.
                    InsertDataSQLiteToMainDB(0, 1000);
                    ObjSQLiteHelper.CommitTransaction();
                    ObjSQLiteHelper.BeginTransaction();
                }
            }
            catch (Exception ex)
            {
                // A thread abort during shutdown surfaces with this message; it is filtered out so
                // a normal stop is not logged as an error.
                if (!ex.Message.Contains("Thread was being aborted"))
                {
                    WriteErrorLog("SQLiteToMainDB : " + ex.Message, "", m_LogFolderpath, false, false);

                }

            }
        }
        /// <summary>
        /// Decides the change type by comparing the previously stored tag data with the current
        /// content of the file's named alternate data stream. Example: old "" and new
        /// "&lt;n&gt;A&lt;/n&gt;" gives Classify; old "&lt;n&gt;A&lt;/n&gt;" and new "" gives
        /// Declassify. Any exception, such as an unreadable file, gives None.
        /// </summary>
        public EClassificationStatus GetClassificationStatus(String OldClassificationData,FileInfo ObjFileInfo, String[] RegexType)
        {
            
            try
            {
                String NewClassificationData = PInvokeWin32Api.ReadAlternateStream(ObjFileInfo.FullName, "SYSAZO_FSRM");

                if (NewClassificationData == "" && OldClassificationData != "")
                {
                    return EClassificationStatus.Declassify;
                }

                if (OldClassificationData== "" &&  NewClassificationData!= "")
                {
                    return EClassificationStatus.Classify;
                }

                // Reached when both values are non-empty, whether or not they differ, and also
                // when both are empty.
                return EClassificationStatus.Reclassify;
            }
            catch
            {
            }

            return EClassificationStatus.None;
        }
        /// <summary>
        /// Only clears the flag. It does not wait, so SQLiteToMainDB may still finish one sleep and
        /// transfer after this returns.
        /// </summary>
        public void StopDistributedClassification()
        {
            try
            {
                m_bIsThreadRunning = false;
                
                WriteErrorLog("StopDistributedClassification" + " : ", "", this.m_LogFolderpath, false, false);
             
            }
            catch (Exception ex)
            {
                
            }
        }
        /// <summary>
        /// Writes every profile setting to the log between two banner lines, then lists each
        /// pattern of each tag of each template. Any property that throws, such as a null
        /// Description, ends the dump at that point without a message, because the catch is empty.
        /// </summary>
        public void WriteParameters(XMLManager.Profile ObjProfile)
        {
            try
            {
                WriteErrorLog("******************************************************************************** : " + ObjProfile.AgentHost.ToString(), "", this.m_LogFolderpath, false, false);
                WriteErrorLog("AgentHost" + " : " + ObjProfile.AgentHost.ToString(), "", this.m_LogFolderpath, false, false);
                WriteErrorLog("Checksum" + " : " + ObjProfile.Checksum.ToString(), "", this.m_LogFolderpath, false, false);
                WriteErrorLog("ClassifyNow" + " : " + ObjProfile.ClassifyNow.ToString(), "", this.m_LogFolderpath, false, false);
                WriteErrorLog("Dataset Start : " , "", this.m_LogFolderpath, false, false);
                // One Server/FolderPath pair is logged for each share folder in the dataset.
                for(int i=0; i<ObjProfile.Dataset.Sharefolders.Count(); i++)
                {
                    WriteErrorLog("Server" + " : " + ObjProfile.Dataset.Sharefolders[i].Server, "", this.m_LogFolderpath, false, false);
                    WriteErrorLog("FolderPath" + " : " + ObjProfile.Dataset.Sharefolders[i].FolderPath, "", this.m_LogFolderpath, false, false);
                }
                WriteErrorLog("Dataset End : ", "", this.m_LogFolderpath, false, false);
                WriteErrorLog("Description" + " : " + ObjProfile.Description.ToString(), "", this.m_LogFolderpath, false, false);
                WriteErrorLog("DistributedClassifier" + " : " + ObjProfile.DistributedClassifier.ToString(), "", this.m_LogFolderpath, false, false);
                WriteErrorLog("LastScanEndTime" + " : " + ObjProfile.LastScanEndTime.ToString(), "", this.m_LogFolderpath, false, false);
                WriteErrorLog("LastScanError" + " : " + ObjProfile.LastScanError.ToString(), "", this.m_LogFolderpath, false, false);
                WriteErrorLog("LastScanStartTime" + " : " + ObjProfile.LastScanStartTime.ToString(), "", this.m_LogFolderpath, false, false);
                WriteErrorLog("LastScanStatus" + " : " + ObjProfile.LastScanStatus.ToString(), "", this.m_LogFolderpath, false, false);
                WriteErrorLog("Name" + " : " + ObjProfile.Name.ToString(), "", this.m_LogFolderpath, false, false);
                WriteErrorLog("ProfileChecksum" + " : " + ObjProfile.ProfileChecksum.ToString(), "", this.m_LogFolderpath, false, false);
                WriteErrorLog("Templates" + " : " + ObjProfile.Templates.ToString(), "", this.m_LogFolderpath, false, false);
                for (int i = 0; i < ObjProfile.Templates.TemplateList.Count(); i++)
                {
                    for (int j = 0; j < ObjProfile.Templates.TemplateList[i].Tags.TagList.Count(); j++)
                    {
                        for (int k = 0; k < ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList.Count(); k++)
                        {
                            // Type is compared exactly, so any other value, including a different
                            // casing of these two, is logged under the plain "String" label.
                            if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Type== "Regular Expression")
                            {
                                WriteErrorLog("Regex" + " : " + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor, "", this.m_LogFolderpath, false, false);
                            }
                            else if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Type == "Case Sensitive String")
                            {
                                WriteErrorLog("CaseString" + " : " + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor, "", this.m_LogFolderpath, false, false);
                            }
                            else
                            {
                                WriteErrorLog("String" + " : " + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor, "", this.m_LogFolderpath, false, false);
                            }

                        }
                    }
                }
                // The closing banner repeats the agent host, and the blank lines that follow
                // separate consecutive profile dumps in the log.
                WriteErrorLog("******************************************************************************** : " + ObjProfile.AgentHost.ToString(), "", this.m_LogFolderpath, false, false);
                WriteErrorLog(Environment.NewLine, "", this.m_LogFolderpath, false, false);
                WriteErrorLog(Environment.NewLine, "", this.m_LogFolderpath, false, false);
                WriteErrorLog(Environment.NewLine, "", this.m_LogFolderpath, false, false);
                WriteErrorLog(Environment.NewLine, "", this.m_LogFolderpath, false, false);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Maps a Win32 network or disk error number to the text shown for a failed scan. Example:
        /// 53 gives "The network path was not found."; an unlisted code such as 5 gives the generic
        /// "One or more folders failed to scan." message.
        /// </summary>
        private string WindowsErrorCode(int ErrorCode)
        {
            String strError="";
            try
            {
                switch (ErrorCode)
                {
                    case 53:
                        strError = "The network path was not found.";
                        break;
                    case 54:
                        strError = "The network is busy.";
                        break;
                    case 64:
                        strError = "The specified network name is no longer available.";
                        break;
                    case 65:
                        strError = "Network access is denied.";
                        break;
                    case 66:
                        strError = "The network resource type is not correct.";
                        break;
                    case 67:
                        strError = "The network name cannot be found.";
                        break;
                    case 71:
                        strError = "No more connections can be made to this remote computer at this time because there are already as many connections as the computer can accept.";
                        break;
                    case 85:
                        strError = "The local device name is already in use.";
                        break;
                    case 86:
                        strError = "The specified network password is not correct.";
                        break;
                    case 87:
                        strError = "The parameter is incorrect.";
                        break;
                    case 112:
                        strError = "There is not enough space on the disk.";
                        break;
                    default:
                        strError = "One or more folders failed to scan.";
                        break;
                }

            }
            catch (Exception ex)
            {

            }
            return strError;
        }
        /// <summary>
        /// Flushes m_DeleteRecord as one delete of all listed RiskAnalysis paths. It runs only when
        /// the list is non-empty and the main SQL flag is set, and it holds Locker_Tags so the list
        /// cannot change while the statement is built.
        /// </summary>
        public void DeleteInsensitiveFile()
        {
            try
            {
                lock (Locker_Tags)
                {
                    if (m_DeleteRecord.Count() > 0 && this.m_bIsMainSQLRunning)
                    {
                        string str = "";
                        for (int i = 0; i < m_DeleteRecord.Count(); i++)
                        {
                            // Each path becomes a Unicode literal with single quotes doubled.
                            // Example: paths a'b and c build ",N'a''b',N'c'", and the Trim below
                            // removes the leading comma.
                            str = str + ",N'" + m_DeleteRecord[i].Replace("'", "''") + "'";
                        }
                        str = str.Trim(',');
                        string query = "delete from RiskAnalysis where FilePath in (" + str + ")";
                        using (SqlCommand sqlCmd = new SqlCommand(query, m_SqlConnection))
                        {
                            // Reopens the shared connection if it was closed since the last use.
                            if (m_SqlConnection.State != System.Data.ConnectionState.Open)
                            {
                                m_SqlConnection.Open();
                            }
                            sqlCmd.ExecuteNonQuery();
                        }
                        // The list is replaced only after ExecuteNonQuery returns. If the delete
                        // throws, the entries stay queued and are sent again on the next call.
                        m_DeleteRecord = new List<string>();
                    }
                }
            }
            catch (Exception ex)
            {
            }

        }
        /// <summary>
        /// Flushes m_RemovableRecord by deleting only the listed tag of each listed file. It uses
        /// the same lock, flag and retry-on-failure behaviour as DeleteInsensitiveFile.
        /// </summary>
        public void DeletePartialInsensitiveFile()
        {
            try
            {
                lock (Locker_Tags)
                {
                    if (m_RemovableRecord.Count() > 0 && this.m_bIsMainSQLRunning)
                    {
                        string str = "";
                        for (int i = 0; i < m_RemovableRecord.Count(); i++)
                        {
                            str = str + " OR (FilePath = N'" + m_RemovableRecord[i].FilePath.Replace("'","''") + "' and ClassificationType = N'"+ m_RemovableRecord[i].Tag.Replace("'", "''") + "') ";
                        }
                        // Trim removes any leading or trailing space, 'O' or 'R' characters. For
                        // one record, " OR (FilePath = N'x' and ClassificationType = N't') "
                        // becomes "(FilePath = N'x' and ClassificationType = N't')", and that is
                        // then wrapped in one more pair of parentheses.
                        str = "("+str.Trim(" OR".ToArray())+")";
                        string query = "delete from RiskAnalysis where "+ str;
                        using (SqlCommand sqlCmd = new SqlCommand(query, m_SqlConnection))
                        {
                            if (m_SqlConnection.State != System.Data.ConnectionState.Open)
                            {
                                m_SqlConnection.Open();
                            }
                            sqlCmd.ExecuteNonQuery();
                        }
                        // Reset only after a successful delete, the same as m_DeleteRecord.
                        m_RemovableRecord = new List<DeClassifyFiles>();
                    }
                }
            }
            catch (Exception ex)
            {
            }

        }
        /// <summary>
        /// Finds tags present in the old tag string but absent from the new one and queues them for
        /// DeletePartialInsensitiveFile. Tags are the text between "&lt;n&gt;" and the next
        /// "&lt;/n&gt;". Example: old "&lt;n&gt;A&lt;/n&gt;&lt;n&gt;B&lt;/n&gt;" and new
        /// "&lt;n&gt;B&lt;/n&gt;" queue only A for FilePath.
        /// </summary>
        public void GetRemovableTag(String FilePath,String OldTag,String NewTag)
        {
            List<DeClassifyFiles> lstDeClassifyFiles = new List<DeClassifyFiles>();
            try
            {
                var OldClassificationValues= new List<DeClassifyFiles>();
                var OldClassifyValue = Regex.Split(OldTag, "<n>");
                // Starts at 1 because element 0 is whatever precedes the first "<n>"; a string
                // with no "<n>" yields no tags at all.
                for (int i = 1; i < OldClassifyValue.Count(); i++)
                {
                    DeClassifyFiles objDeClassifyFiles = new DeClassifyFiles();
                    objDeClassifyFiles.FilePath = FilePath;
                    objDeClassifyFiles.Tag = (Regex.Split(OldClassifyValue[i], "</n>")).First();
                    OldClassificationValues.Add(objDeClassifyFiles);
                }
                List<DeClassifyFiles> NewClassificationValues = new List<DeClassifyFiles>();
                var NewClassifyValue = Regex.Split(NewTag, "<n>");
                for (int i = 1; i < NewClassifyValue.Count(); i++)
                {
                    DeClassifyFiles objDeClassifyFiles = new DeClassifyFiles();
                    objDeClassifyFiles.FilePath = FilePath;
                    objDeClassifyFiles.Tag = (Regex.Split(NewClassifyValue[i], "</n>")).First();
                    NewClassificationValues.Add(objDeClassifyFiles);
                }
                // Tag comparison is exact and case-sensitive, and duplicate old tags are queued
                // once per occurrence.
                lstDeClassifyFiles =
                   OldClassificationValues.Where
                   (
                       Old =>
                           !NewClassificationValues.Any
                           (
                               New => Old.Tag == New.Tag
                           )
                   ).ToList();
                m_RemovableRecord.AddRange(lstDeClassifyFiles);
                
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the Release value of the .NET 4 Full setup key from the 32-bit registry view, or
        /// 0 when the value is absent or the key cannot be opened. A missing key makes the GetValue
        /// call throw, and the catch then leaves 0.
        /// </summary>
        public int Get45or451FromRegistry()
        {
           int RegNum=0;
            try
            {
                using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    RegNum= Convert.ToInt32(ndpKey.GetValue("Release"));
                    if (ndpKey != null)
                        ndpKey.GetValue("Release");
                }
            }
            catch
            {
            }
            return RegNum;
        }
        /// <summary>
        /// Turns a release number into a framework version label. The thresholds are tested from
        /// highest to lowest, so the first match is the newest version reached. Example: 394802
        /// gives "4.6.2 or later", and 0 from Get45or451FromRegistry gives the "No 4.5" text.
        /// </summary>
        private string CheckFor45DotVersion(int releaseKey)
        {
            try
            {
                if (releaseKey >= 461808)
                {
                    return "4.7.2 or later";
                }
                if (releaseKey >= 461308)
                {
                    return "4.7.1 or later";
                }
                if (releaseKey >= 460798)
                {
                    return "4.7 or later";
                }
                if (releaseKey >= 394802)
                {
                    return "4.6.2 or later";
                }
                if (releaseKey >= 394254)
                {
                    return "4.6.1 or later";
                }
                if (releaseKey >= 393295)
                {
                    return "4.6 or later";
                }
                if (releaseKey >= 393273)
                {
                    return "4.6 RC or later";
                }
                if ((releaseKey >= 379893))
                {
                    return "4.5.2 or later";
                }
                if ((releaseKey >= 378675))
                {
                    return "4.5.1 or later";
                }
                if ((releaseKey >= 378389))
                {
                    return "4.5 or later";
                }
            }
            catch
            {
            }
            return "No 4.5 or later version detected";
        }
        /// <summary>
        /// Rebuilds the list of extensions treated as images, discarding any earlier contents.
        /// Entries keep the casing written here, so some formats appear in more than one spelling,
        /// for example ".tif", ".tiff" and ".TIFF".
        /// </summary>
        private void FillImageExtention()
        {
            try
            {
                ImageFileExtention = new List<string>();

                ImageFileExtention.Add(".png");
                ImageFileExtention.Add(".jpg");
                ImageFileExtention.Add(".bmp");
                ImageFileExtention.Add(".tif");
                ImageFileExtention.Add(".gif");
                ImageFileExtention.Add(".ico");
                ImageFileExtention.Add(".tga");
                ImageFileExtention.Add(".pcx");
                ImageFileExtention.Add(".wbmp");
                ImageFileExtention.Add(".wmf");
                ImageFileExtention.Add(".jp2");
                ImageFileExtention.Add(".jpc");
                ImageFileExtention.Add(".pgx");
                ImageFileExtention.Add(".pnm");
                ImageFileExtention.Add(".ras");
                ImageFileExtention.Add(".mng");
                ImageFileExtention.Add(".ska");
                ImageFileExtention.Add(".raw");
                ImageFileExtention.Add(".psd");
                ImageFileExtention.Add(".TIFF");
                ImageFileExtention.Add(".JPEG");
                ImageFileExtention.Add(".PCX");
                ImageFileExtention.Add(".SKA");
                ImageFileExtention.Add(".emf");
                ImageFileExtention.Add(".webp");
                ImageFileExtention.Add(".HEIF");
                ImageFileExtention.Add(".HEIC");
                ImageFileExtention.Add(".SVG");
                ImageFileExtention.Add(".AI");
                ImageFileExtention.Add(".EPS");
                ImageFileExtention.Add(".jpe");
                ImageFileExtention.Add(".jif");
                ImageFileExtention.Add(".dds");
                ImageFileExtention.Add(".ppm");
                ImageFileExtention.Add(".jfif");
                ImageFileExtention.Add(".jfi");
                ImageFileExtention.Add(".tiff");
                ImageFileExtention.Add(".arw");
                ImageFileExtention.Add(".cr2");
                ImageFileExtention.Add(".nrw");
                ImageFileExtention.Add(".k25");
                ImageFileExtention.Add(".dib");
                ImageFileExtention.Add(".ind");
                ImageFileExtention.Add(".indd");
                ImageFileExtention.Add(".indt");
                ImageFileExtention.Add(".j2k");
                ImageFileExtention.Add(".jpf");
                ImageFileExtention.Add(".jpx");
                ImageFileExtention.Add(".jpm");
                ImageFileExtention.Add(".mj2");
                ImageFileExtention.Add(".svgz");
                ImageFileExtention.Add(".emz");
                ImageFileExtention.Add(".fpix");
                ImageFileExtention.Add(".fpx");
                ImageFileExtention.Add(".pict");
                ImageFileExtention.Add(".pct");
                ImageFileExtention.Add(".pntg");
                ImageFileExtention.Add(".qtif");
                ImageFileExtention.Add(".sgi");
                ImageFileExtention.Add(".tpic");
                ImageFileExtention.Add(".wmf");
                ImageFileExtention.Add(".wmz");
                ImageFileExtention.Add(".apng");
                ImageFileExtention.Add(".cur");

            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Rebuilds the list of document, spreadsheet, presentation and markup extensions,
        /// replacing any earlier list in the same way as FillImageExtention.
        /// </summary>
        private void FillOCRExtention()
        {
            try
            {
                OCRFileExtention = new List<string>();

                OCRFileExtention.Add(".csv");
                OCRFileExtention.Add(".dot");
                OCRFileExtention.Add(".doc");
                OCRFileExtention.Add(".docx");
                OCRFileExtention.Add(".dotx");
                OCRFileExtention.Add(".dotm");
                OCRFileExtention.Add(".docm");
                OCRFileExtention.Add(".dif");
                OCRFileExtention.Add(".dbf");
                OCRFileExtention.Add(".html");

                OCRFileExtention.Add(".pot");
                OCRFileExtention.Add(".ppa");
                OCRFileExtention.Add(".ppam");
                OCRFileExtention.Add(".pps");
                OCRFileExtention.Add(".ppsm");
                OCRFileExtention.Add(".pptm");
                OCRFileExtention.Add(".potx");
                OCRFileExtention.Add(".pdf");
                OCRFileExtention.Add(".ppt");
                OCRFileExtention.Add(".pptx");

                OCRFileExtention.Add(".mht");
                OCRFileExtention.Add(".mhtml");


                OCRFileExtention.Add(".odg");
                OCRFileExtention.Add(".otg");
                OCRFileExtention.Add(".ott");
                OCRFileExtention.Add(".otp");
                OCRFileExtention.Add(".ots");
                OCRFileExtention.Add(".odt");
                OCRFileExtention.Add(".odp");
                OCRFileExtention.Add(".sxw");
                OCRFileExtention.Add(".stw");
                OCRFileExtention.Add(".uot");
                OCRFileExtention.Add(".sxi");
                OCRFileExtention.Add(".sti");
                OCRFileExtention.Add(".sxc");
                OCRFileExtention.Add(".stc");

                OCRFileExtention.Add(".xlm");
                OCRFileExtention.Add(".xml");
                OCRFileExtention.Add(".xlr");
                OCRFileExtention.Add(".xlsm");
                OCRFileExtention.Add(".xps");
                OCRFileExtention.Add(".xls");
                OCRFileExtention.Add(".xlsx");
                OCRFileExtention.Add(".xlsb");
                OCRFileExtention.Add(".tex");
                OCRFileExtention.Add(".rtf");
                OCRFileExtention.Add(".wks");
                OCRFileExtention.Add(".wps");
                OCRFileExtention.Add(".wpd");
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Enumerates the shares on the given host and appends one UnixShareInfo for each usable
        /// share to m_UnixShareInfo. The list is never cleared here, so calling this again adds the
        /// same shares a second time.
        /// </summary>
        public void GetClusterSharePath(String strClusterIP)
        {
            try
            {
                List<GetNetShares.SHARE_INFO_2> lstShareInfo = GetNetShares.BuildNetShareEnumList(strClusterIP);
                foreach (GetNetShares.SHARE_INFO_2 objShareInfo_2 in lstShareInfo)
                {
                    // Skips whole-drive shares such as "C:\", shares with an empty path, and paths
                    // ending in "/".
                    if (!objShareInfo_2.Path.EndsWith(":\\") &&
                        !(objShareInfo_2.Path == "") &&
                        !(objShareInfo_2.Path.EndsWith("/"))
                        )
                    {
                        // In linux mode, share names ending in "$" are left out as well.
                        if (!((m_ComponentType == "linux") && (objShareInfo_2.NetName.EndsWith("$"))))
                        {
                            UnixShareInfo objUnixShareInfo = new UnixShareInfo();
                            // The logical path drops a drive prefix or a single leading slash.
                            // Example: host "srv", share "HR" at "D:\Data\HR" gives LogicalPath
                            // "Data\HR" and SharePath "\\srv\HR"; "/export/hr" gives "export/hr".
                            var index = objShareInfo_2.Path.IndexOf(":\\");
                            var index2 = objShareInfo_2.Path.IndexOf("/");
                            string LogicalPath = objShareInfo_2.Path;
                            if (index > 0)
                            {
                                LogicalPath = objShareInfo_2.Path.Substring(index + 2);
                            }
                            else if (index2 == 0)
                            {
                                LogicalPath = objShareInfo_2.Path.Substring(index2 + 1);
                            }
                            objUnixShareInfo.ShareName = objShareInfo_2.NetName;
                            objUnixShareInfo.SharePath = @"\\" + strClusterIP + @"\" + objShareInfo_2.NetName;
                            objUnixShareInfo.LogicalPath = LogicalPath;

                            m_UnixShareInfo.Add(objUnixShareInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Logs on with the supplied credentials, impersonates that user, and opens a connection to
        /// the server. It returns false only when the connection reports an error other than the
        /// three accepted codes. A failed logon or an exception, which is logged, still returns
        /// true.
        /// </summary>
        public bool MakeTempConnection(String ServerIP, string DomainNameWithUserName, string Password)
        {
            bool bIsFileScaningRequire = true;
            try
            {
                WindowsIdentity currentwi = WindowsIdentity.GetCurrent();
                IntPtr Token ;
                Token = IntPtr.Zero;
                Connection ObjConnection = new Connection();
                ErrorDetail ObjErrorDetail = new ErrorDetail();
                String UNCRemoteFolder = "";
                int errorcode = 0;
                var UserInfo= DomainNameWithUserName.Split('\\');
                string DomainName = "";
                if (UserInfo.First().Contains("."))
                {
                    // Drops the last dot-separated label of a dotted domain. Example:
                    // "corp.example.local" loses "local", giving "corp.example." and then
                    // "corp.example" after the trim.
                    DomainName = UserInfo.First().Remove((UserInfo.First().LastIndexOf(UserInfo.First().Split('.').Last())));
                    DomainName=DomainName.TrimEnd('.');
                }
                else
                {
                    DomainName = UserInfo.First();
                }
                if (LogonUser(UserInfo.Last(), DomainName.TrimEnd('.'), Password, 9
                   , 0, ref Token) != 0)
                {
                    // The impersonation context is stored in m_wic and is not undone by this
                    // method.
                    m_wic = new WindowsIdentity(Token).Impersonate();

                    ObjConnection.CheckOrCreateConnection(UserInfo.First(), UserInfo.Last(), Password, ServerIP, ref UNCRemoteFolder, "", ref  errorcode, ref ObjErrorDetail);

                    switch (errorcode)
                    {
                        case (int)GetNetShares.NET_API_STATUS.NERR_Success:
                            break;
                        case (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT:
                            break;
                        // Code 71 is the "no more connections" case from WindowsErrorCode. Like
                        // success and a credential conflict, it does not stop the scan.
                        case 71:
                            break;
                        default:
                            lock (Locker_FailedFilesCount)
                            {
                                bIsFileScaningRequire = false;
                            }
                            break;
                    }
                }
            }
            catch(Exception ex)
            {
                WriteErrorLog(ex.Message, "", this.m_LogFolderpath, false, false);
            }
            return bIsFileScaningRequire;
        }

        #region  IDisposable Members

        /// <summary>
        /// Releases resources through Dispose(true) and then suppresses finalization. It next
        /// forces a full collection and waits for finalizers under Locker_GC. Any exception from
        /// these steps is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                lock (Locker_GC)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The disposed flag turns every call after the first into a no-op. The component is
        /// disposed only on the explicit path, when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    component.Dispose();
                }
                disposed = true;
            }
        }

        #endregion
    }
}
