using System.IO;
using System.Linq;
using DistributionServer;
using XMLManager;
using Xunit;

namespace SysazoDDC.Tests
{
    public class ClassifyTests
    {
        /// <summary>
        /// Holds exactly one match of the US SSN regex, so each file carrying it gets a count of 1.
        /// </summary>
        private const string Ssn = "Employee SSN 123-45-6789 on file";

        private static Profile NewProfile(string Name, string Share)
        {
            // The "5" shows up as <rl>5</rl>. Judging by lower.txt below, the third pattern
            // matches only "PROJECT-X" in that exact case.
            return TestProfile.New(Name, new[] { Share }, TestProfile.Regex("US SSN", @"\b\d{3}-\d{2}-\d{4}\b", "5"),
                TestProfile.Text("Confidential", "confidential"), TestProfile.Text("Project X", "PROJECT-X", true));
        }

        [Fact]
        public void GetSensitiveTagsAndRecordsEachFileType()
        {
            // Arguments alternate between file name and content. data.bin holds the SSN, but its
            // type is unsupported, and empty.txt has no content at all.
            string strShare = TestProfile.NewShare("classify", "memo.txt", Ssn + "\nThis memo is Confidential.", "note.csv", "code,PROJECT-X", "lower.txt", "project-x is not the name",
                "plain.txt", "nothing to see", "data.bin", Ssn, "empty.txt", "");
            TestProfile.Zip(strShare + "/a.docx", "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>" + Ssn + "</w:t></w:r></w:p></w:body></w:document>");
            TestProfile.Zip(strShare + "/b.xlsx", "xl/sharedStrings.xml", "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><si><t>" + Ssn + "</t></si></sst>");
            TestProfile.Zip(strShare + "/c.pptx", "ppt/slides/slide1.xml", "<p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:t>" + Ssn + "</a:t></p:sld>");
            string strOdf = "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><text:p>" + Ssn + "</text:p></office:document-content>";
            TestProfile.Zip(strShare + "/d.odt", "content.xml", strOdf);
            TestProfile.Zip(strShare + "/e.ods", "content.xml", strOdf);

            Assert.True(new DistributedClassification().StartDistributedServer(NewProfile("Classify", "classify"), 7));

            string strRecords = TestProfile.Records("Classify");
            foreach (string strName in new[] { "a.docx", "b.xlsx", "c.pptx", "d.odt", "e.ods" })
            {
                Assert.Contains(strName + "</fp><lmdt>", strRecords);
                // The file tag carries no <t> template, unlike the record lines checked below.
                Assert.Equal("<ps><p><n>US SSN</n><rl>5</rl><c>1</c><cn>Low</cn><mv>1</mv></p></ps>", TestProfile.Stream(strShare + "/" + strName, "lp_ddc"));
            }
            Assert.Contains("<p><n>US SSN</n><rl>5</rl><c>1</c><cn>Low</cn><mv>1</mv><t>PII</t></p><p><n>Confidential</n><rl>1</rl><c>1</c><mv>1</mv><t>PII</t></p></ps>", strRecords);
            // rlt 6 is 5 × 1 + 1 × 1 (risk level times count), mvt 2 is 1 + 1, and count 2 is the
            // total of matches.
            Assert.Equal("<crm><cps><t>PII</t></cps><rlt>6</rlt><mvt>2</mvt><count>2</count></crm>", TestProfile.Stream(strShare + "/memo.txt", "lp_comp"));
            Assert.Contains("<n>Project X</n>", TestProfile.Stream(strShare + "/note.csv", "lp_ddc"));
            Assert.StartsWith("<PCHK>2001</PCHK><DATE>", TestProfile.Stream(strShare + "/memo.txt", "DATE_SIZE"));
            foreach (string strName in new[] { "lower.txt", "plain.txt", "empty.txt", "data.bin" })
            {
                Assert.DoesNotContain(strName, strRecords);
                Assert.Equal("", TestProfile.Stream(strShare + "/" + strName, "lp_ddc"));
            }
            // An unsupported file is listed as a failure rather than skipped without trace.
            Assert.Contains(TestProfile.Failures("Classify"), r => r.EndsWith("data.bin | File type is not supported."));

            // a second scan skips the unchanged files, a file that is no longer sensitive loses its tags
            File.WriteAllText(strShare + "/note.csv", "code,none");
            // Unchanged files are skipped, and the cleared note.csv adds no line, so the records
            // stay byte for byte the same.
            Assert.True(new DistributedClassification().StartDistributedServer(TestProfile.New("Classify", false, new[] { "classify" }), 7));
            Assert.Equal(strRecords, TestProfile.Records("Classify"));
            Assert.Equal("", TestProfile.Stream(strShare + "/note.csv", "lp_ddc"));
            Assert.NotEqual("", TestProfile.Stream(strShare + "/memo.txt", "lp_ddc"));
        }

        [Fact]
        public void GetSensitiveFolderRecordsFilesByName()
        {
            string strShare = TestProfile.NewShare("classifyfolder", "Confidential-plan.txt", "no content match", "other.txt", "confidential content");
            // In folder mode only the file name is matched. "Confidential-plan" matches the
            // lower-case text pattern, while other.txt, whose content matches, is not recorded.
            DistributedClassification ObjClassifier = new DistributedClassification { m_FolderClassification = true };

            Assert.True(ObjClassifier.StartDistributedServer(NewProfile("ClassifyFolder", "classifyfolder"), 7));

            string strRecords = TestProfile.Records("ClassifyFolder");
            Assert.Contains("Confidential-plan.txt</fp>", strRecords);
            // The 7 given to StartDistributedServer comes back as <pr>.
            Assert.Contains("<pr>7</pr><p><n>Confidential</n><rl>1</rl><c>1</c><mv>1</mv><t>PII</t></p></ps>", strRecords);
            Assert.DoesNotContain("other.txt</fp>", strRecords);
        }
    }
}
