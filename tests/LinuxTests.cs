using System.Diagnostics;
using System.IO;
using DistributionServer;
using Renci.SshNet;
using Renci.SshNet.Common;
using XMLManager;
using Xunit;

namespace SysazoDDC.Tests
{
    /// <summary>
    /// Linux servers: tags kept as extended attributes over SSH on the local OpenSSH server (.ci/run).
    /// </summary>
    public class LinuxTests
    {
        private readonly LinuxExtAttribute m_LinuxExtAttribute = new LinuxExtAttribute();

        /// <summary>
        /// A scan of the share \\127.0.0.1\Name by a "linux" profile (a new one each time: a scan decrypts its patterns in place).
        /// </summary>
        private static bool Scan(string Name, string strPassword, bool bClean)
        {
            Profile ObjProfile = TestProfile.New(Name, bClean, new[] { @"\\127.0.0.1\" + Name }, TestProfile.Regex("US SSN", @"\b\d{3}-\d{2}-\d{4}\b"));
            ObjProfile.Dataset.Component = "linux";
            // Stored encoded, as a profile keeps it; the scan decodes it before logging on.
            ObjProfile.Dataset.Password = TestProfile.Encode(strPassword);
            return new DistributedClassification().StartDistributedServer(ObjProfile, 7);
        }

        /// <summary>
        /// A new share whose files the SSH user may tag (user attributes need write permission).
        /// </summary>
        private static void NewShare(string Name, params string[] NamesAndTexts)
        {
            // Applied recursively, so every file of the share can take user attributes from the
            // SSH user.
            Process.Start("chmod", "-R o+w " + TestProfile.NewShare(Name, NamesAndTexts)).WaitForExit();
        }

        [Fact]
        public void LinuxScanTagsSkipsUnchangedAndClearsFiles()
        {
            NewShare("linuxscan", "memo.txt", "Employee SSN 123-45-6789", "plain.txt", "nothing to see");
            string strMemo = "/127.0.0.1/linuxscan/memo.txt";
            using (SshClient ObjSshClient = m_LinuxExtAttribute.LinuxSSHConnection("127.0.0.1", "WORKGROUP\\" + TestProfile.SshUser, TestProfile.SshPassword))
            {
                Assert.True(Scan("linuxscan", TestProfile.SshPassword, true));
                Assert.Equal("<ps><p><n>US SSN</n><rl>1</rl><c>1</c><cn>Low</cn><mv>1</mv></p></ps>", m_LinuxExtAttribute.GetAttribute(ObjSshClient, strMemo, "lp_ddc"));
                Assert.Equal("7", m_LinuxExtAttribute.GetAttribute(ObjSshClient, strMemo, "pi"));
                Assert.StartsWith("<PCHK>2001</PCHK><DATE>", m_LinuxExtAttribute.GetAttribute(ObjSshClient, strMemo, "DATE_SIZE"));
                Assert.NotEqual("", m_LinuxExtAttribute.GetAttribute(ObjSshClient, strMemo, "lp_comp"));
                Assert.NotEqual("", m_LinuxExtAttribute.GetAttribute(ObjSshClient, strMemo, "ct"));
                // A missing attribute reads as "" instead of throwing.
                Assert.Equal("", m_LinuxExtAttribute.GetAttribute(ObjSshClient, "/127.0.0.1/linuxscan/plain.txt", "lp_ddc"));

                // An unchanged file is skipped: the next scan leaves its tags as they are.
                Assert.True(m_LinuxExtAttribute.SetAttribute(ObjSshClient, strMemo, "ct", "kept"));
                Assert.True(Scan("linuxscan", TestProfile.SshPassword, false));
                Assert.Equal("kept", m_LinuxExtAttribute.GetAttribute(ObjSshClient, strMemo, "ct"));

                // A file that is no longer sensitive loses its tags.
                File.WriteAllText(strMemo, "Employee left");
                Assert.True(Scan("linuxscan", TestProfile.SshPassword, false));
                // All five attributes go, not just lp_ddc.
                foreach (string strName in new[] { "lp_ddc", "pi", "DATE_SIZE", "lp_comp", "ct" })
                {
                    Assert.Equal("", m_LinuxExtAttribute.GetAttribute(ObjSshClient, strMemo, strName));
                }
            }
        }

        [Fact]
        public void LinuxAttributeUnsetDeleteAndWrongPassword()
        {
            NewShare("linuxwrong", "memo.txt", "Employee SSN 123-45-6789");
            string strMemo = "/127.0.0.1/linuxwrong/memo.txt";
            using (SshClient ObjSshClient = m_LinuxExtAttribute.LinuxSSHConnection("127.0.0.1", "WORKGROUP\\" + TestProfile.SshUser, TestProfile.SshPassword))
            {
                // memo.txt has never been scanned here, so it has no tag yet.
                Assert.Equal("", m_LinuxExtAttribute.GetAttribute(ObjSshClient, strMemo, "lp_ddc"));
                Assert.True(m_LinuxExtAttribute.SetAttribute(ObjSshClient, strMemo, "pi", "3"));
                Assert.True(m_LinuxExtAttribute.DeleteAttribute(ObjSshClient, strMemo, "pi"));
                Assert.Equal("", m_LinuxExtAttribute.GetAttribute(ObjSshClient, strMemo, "pi"));
            }
            // A wrong password fails at connect time with the SSH.NET authentication exception.
            Assert.Throws<SshAuthenticationException>(() => m_LinuxExtAttribute.LinuxSSHConnection("127.0.0.1", "WORKGROUP\\" + TestProfile.SshUser, "Wrong#1"));

            // The scan still returns true; the only trace of the refused logon is the log named
            // after the profile.
            Assert.True(Scan("linuxwrong", "Wrong#1", true));
            Assert.Contains("Permission denied", File.ReadAllText(TestProfile.ProgramFolder + "/Logs/DCLogs_linuxwrong.txt"));
        }
    }
}
