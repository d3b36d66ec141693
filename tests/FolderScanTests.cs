using System.IO;
using System.Linq;
using DistributionServer;
using XMLManager;
using Xunit;

namespace SysazoDDC.Tests
{
    public class FolderScanTests
    {
        private static Profile NewProfile(params string[] Folders)
        {
            // With no shares, only the folders added to FolderPath are scanned.
            Profile ObjProfile = TestProfile.New("FolderScan", new string[0], TestProfile.Regex("US SSN", @"\b\d{3}-\d{2}-\d{4}\b"));
            ObjProfile.FolderPath.AddRange(Folders);
            return ObjProfile;
        }

        [Fact]
        public void FolderScanTagsRecordsAndClearsFiles()
        {
            // broken.docx is not a zip package, so it must end up with neither a tag nor a record.
            string strOne = TestProfile.NewShare("folderone", "a.txt", "SSN 123-45-6789", "plain.txt", "nothing", "broken.docx", "not a package");
            string strTwo = TestProfile.NewShare("foldertwo", "b.csv", "id,987-65-4321");

            // The 7 passed here is stored as each tagged file's pi stream.
            new DistributedClassification().GetSensitiveFolderInfo(NewProfile(strOne, strTwo), "127.0.0.1", 7);

            foreach (string strFile in new[] { strOne + "/a.txt", strTwo + "/b.csv" })
            {
                // Here the tag includes <t>PII</t>, whereas a share scan writes the tag without
                // it.
                Assert.Equal("<ps><p><n>US SSN</n><rl>1</rl><c>1</c><cn>Low</cn><mv>1</mv><t>PII</t></p></ps>", TestProfile.Stream(strFile, "lp_ddc"));
                Assert.Equal("7", TestProfile.Stream(strFile, "pi"));
                Assert.StartsWith("<PCHK>2001</PCHK><DATE>", TestProfile.Stream(strFile, "DATE_SIZE"));
                Assert.NotEqual("", TestProfile.Stream(strFile, "ct"));
            }
            string strRecords = TestProfile.Records("FolderScan", "");
            Assert.Contains("<ps><fs_fp>" + strOne + "/a.txt</fs_fp>", strRecords);
            Assert.Contains("<ps><fs_fp>" + strTwo + "/b.csv</fs_fp>", strRecords);
            Assert.DoesNotContain("plain.txt", strRecords);
            Assert.DoesNotContain("broken.docx", strRecords);
            Assert.Equal("", TestProfile.Stream(strOne + "/broken.docx", "lp_ddc"));

            // a file that no longer matches loses its tags
            File.WriteAllText(strOne + "/a.txt", "nothing now");
            // Only the first folder is scanned again. a.txt now lacks the SSN, so both its tag and
            // its pi are removed.
            new DistributedClassification().GetSensitiveFolderInfo(NewProfile(strOne), "127.0.0.1", 7);
            Assert.Equal("", TestProfile.Stream(strOne + "/a.txt", "lp_ddc"));
            Assert.Equal("", TestProfile.Stream(strOne + "/a.txt", "pi"));
        }

        [Fact]
        public void TextResultModeTagsFilesAndWritesTextRecords()
        {
            string strFolder = TestProfile.NewShare("foldertext", "a.txt", "SSN 123-45-6789", "plain.txt", "nothing");

            // Setting m_Extension to ".txt" makes the records land in .txt files under
            // Cache/FolderScan.
            new DistributedClassification { m_Extension = ".txt" }.GetSensitiveFolderInfo(NewProfile(strFolder), "127.0.0.1", 7);

            Assert.Equal("7", TestProfile.Stream(strFolder + "/a.txt", "pi"));
            Assert.Equal("", TestProfile.Stream(strFolder + "/plain.txt", "pi"));
            // All files are joined because the record file's name is not fixed.
            string strRecords = string.Concat(Directory.GetFiles(TestProfile.ProgramFolder + "/DDCModule/Cache/FolderScan", "*.txt").Select(File.ReadAllText));
            Assert.Contains("<ps><fs_fp>" + strFolder + "/a.txt</fs_fp>", strRecords);
            Assert.DoesNotContain("plain.txt", strRecords);
        }

        [Fact]
        public void DirectoryListingTakesPatternAndDepth()
        {
            string strFolder = TestProfile.NewShare("folderlist");
            Directory.CreateDirectory(strFolder + "/a1/a2");
            Directory.CreateDirectory(strFolder + "/b1/a3");
            DistributedClassification ObjClassifier = new DistributedClassification();

            // The pattern is tested at every depth: b1 is left out, but its child a3 is listed.
            // Sorting is needed because the listing order is not fixed.
            Assert.Equal(new[] { "a1" }, ObjClassifier.EnumerateDirectory(strFolder, "a*", SearchOption.TopDirectoryOnly).Select(Path.GetFileName));
            Assert.Equal(new[] { "a1", "a2", "a3" }, ObjClassifier.EnumerateDirectory(strFolder, "a*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(s => s));
        }
    }
}
