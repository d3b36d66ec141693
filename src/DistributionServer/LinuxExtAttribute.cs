using System;
using System.Linq;
using Renci.SshNet;

namespace DistributionServer
{
    /// <summary>
    /// Tags of the files of a Linux server, kept as extended attributes in the user namespace, set and read over SSH with getfattr and setfattr.
    /// </summary>
    public class LinuxExtAttribute
    {
        public SshClient LinuxSSHConnection(string IP, string UserWithDomainName, string Password)
        {
            SshClient ObjSshClient = new SshClient(IP, 22, UserWithDomainName.Split('\\').Last(), Password);
            ObjSshClient.Connect();
            return ObjSshClient;
        }

        /// <summary>
        /// The attribute's value, "" when it is not set.
        /// </summary>
        public string GetAttribute(SshClient ObjSshClient, string FilePath, string Name)
        {
            string strValue = "";
            try
            {
                SshCommand ObjCommand = ObjSshClient.RunCommand("getfattr --only-values -n " + Quote("user." + Name) + " -- " + Quote(UnixPath(FilePath)));
                if (ObjCommand.ExitStatus == 0)
                {
                    strValue = ObjCommand.Result;
                }
            }
            catch (Exception)
            {
            }
            return strValue;
        }

        public bool SetAttribute(SshClient ObjSshClient, string FilePath, string Name, string Value)
        {
            return Run(ObjSshClient, "setfattr -n " + Quote("user." + Name) + " -v " + Quote(Value ?? "") + " -- " + Quote(UnixPath(FilePath)));
        }

        public bool DeleteAttribute(SshClient ObjSshClient, string FilePath, string Name)
        {
            return Run(ObjSshClient, "setfattr -x " + Quote("user." + Name) + " -- " + Quote(UnixPath(FilePath)));
        }

        private static bool Run(SshClient ObjSshClient, string Command)
        {
            bool bIsSuccess = false;
            try
            {
                bIsSuccess = ObjSshClient.RunCommand(Command).ExitStatus == 0;
            }
            catch (Exception)
            {
            }
            return bIsSuccess;
        }

        /// <summary>
        /// The path on the Linux server: the logical path with / separators, from the root.
        /// </summary>
        private static string UnixPath(string FilePath)
        {
            return "/" + FilePath.Replace('\\', '/').TrimStart('/');
        }

        private static string Quote(string Value)
        {
            return "'" + Value.Replace("'", "'\\''") + "'";
        }
    }
}
