using System.IO;
using System.Xml.Serialization;
using DistributionServer;
using XMLManager;
using Xunit;

namespace SysazoDDC.Tests
{
    public class StartTests
    {
        [Fact]
        public void ProgramScansProfileFileAndFinishes()
        {
            string strShare = TestProfile.NewShare("start", "memo.txt", "Employee SSN 123-45-6789", "plain.txt", "nothing to see");
            Profile ObjProfile = TestProfile.New("Start", new[] { "start" }, TestProfile.Regex("US SSN", @"\b\d{3}-\d{2}-\d{4}\b"));
            // Main reads the profile from this serialized file. The second argument is the same 7
            // the test profiles use as ProfileID.
            string strProfileFile = Path.Combine(TestProfile.ProgramFolder, "start-profile.xml");
            using (FileStream ObjFile = File.Create(strProfileFile))
            {
                new XmlSerializer(typeof(Profile)).Serialize(ObjFile, ObjProfile);
            }

            // 0 is the exit code of a finished scan.
            Assert.Equal(0, Program.Main(new[] { strProfileFile, "7" }));

            Assert.Contains("memo.txt</fp>", TestProfile.Records("Start"));
            Assert.DoesNotContain("plain.txt", TestProfile.Records("Start"));
            // There is one <p> per matched pattern. The 1 in rl is the default risk level from
            // TestProfile.Regex.
            Assert.Equal("<ps><p><n>US SSN</n><rl>1</rl><c>1</c><cn>Low</cn><mv>1</mv></p></ps>", TestProfile.Stream(strShare + "/memo.txt", "lp_ddc"));
            // The "pi" stream holds the second argument given to Main.
            Assert.Equal("7", TestProfile.Stream(strShare + "/memo.txt", "pi"));
            Assert.Equal("", TestProfile.Stream(strShare + "/plain.txt", "lp_ddc"));
            // The log is named after the profile. It must show the SQL writer stopped even though
            // no central database listens.
            Assert.Contains("MainSQLRunning : False", File.ReadAllText(TestProfile.ProgramFolder + "/Logs/DCLogs_Start.txt"));
        }
    }
}
