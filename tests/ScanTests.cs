using System.IO;
using System.Linq;
using DistributionServer;
using XMLManager;
using Xunit;

namespace SysazoDDC.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// The text matches the "US SSN" pattern that NewProfile builds, so every scanned file
        /// holding it gets tagged.
        /// </summary>
        private const string Ssn = "Employee SSN 123-45-6789 on file";

        private static Profile NewProfile(string Name, params string[] Shares)
        {
            return TestProfile.New(Name, Shares, TestProfile.Regex("US SSN", @"\b\d{3}-\d{2}-\d{4}\b"));
        }

        /// <summary>
        /// A mask may be ".txt", "txt" or "*.c?v", and all three forms select files. A size limit
        /// of 0 leaves big.txt scanned. A limit of 1 KB with no mode skips only big.txt.
        /// </summary>
        [Theory]
        [InlineData("Include Selected", ".txt,*.c?v", 0, "a.txt,big.txt,b.csv")]
        [InlineData("Exclude Selected", "txt,*.c?v", 0, "c.htm")]
        [InlineData("", "", 1, "a.txt,b.csv,c.htm")]
        public void FileMasksChooseTheScannedFiles(string Mode, string Masks, long SizeLimitKB, string Tagged)
        {
            // big.txt is the SSN text plus 2048 spaces, so it is over 2 KB and so over the 1 KB
            // limit of the third row.
            string strShare = TestProfile.NewShare("scanmask", "a.txt", Ssn, "b.csv", Ssn, "c.htm", "<p>" + Ssn + "</p>", "big.txt", Ssn + new string(' ', 2048));
            Profile ObjProfile = NewProfile("ScanMask", "scanmask");
            ObjProfile.FileMask = new FileMask { Mode = Mode, FileSizeLimit = SizeLimitKB, Masks = new Masks { FileTypes = Masks.Split(',').ToList() } };

            Assert.True(new DistributedClassification().StartDistributedServer(ObjProfile, 7));

            // A file counts as tagged when its lp_ddc stream is not empty. Both lists are sorted
            // so the order from GetFiles does not matter.
            string[] TaggedFiles = Directory.GetFiles(strShare).Where(f => TestProfile.Stream(f, "lp_ddc") != "").Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(Tagged.Split(',').OrderBy(f => f), TaggedFiles);
        }

        [Fact]
        public void MissingShareFolderIsReportedAndTheNextOneScanned()
        {
            string strShare = TestProfile.NewShare("scanafter", "a.txt", Ssn);
            DistributedClassification ObjClassifier = new DistributedClassification();

            // The "scanmissing" share is never created, yet the scan still returns true and goes
            // on to "scanafter".
            Assert.True(ObjClassifier.StartDistributedServer(NewProfile("ScanMissing", "scanmissing", "scanafter"), 7));

            Assert.Equal("One or more folders failed to scan.", ObjClassifier.ErrorString);
            Assert.Contains("<n>US SSN</n>", TestProfile.Stream(strShare + "/a.txt", "lp_ddc"));
        }

        [Fact]
        public void StoppedScanEndsBeforeCompletion()
        {
            string strShare = TestProfile.NewShare("scanstop", "a.txt", Ssn);
            DistributedClassification ObjClassifier = new DistributedClassification();

            // The stop comes before the start, and the test expects the start to honour it and
            // return false.
            ObjClassifier.StopDistributedClassification();
            Assert.False(ObjClassifier.StartDistributedServer(NewProfile("ScanStop", "scanstop"), 7));

            // The trailing space is part of the message.
            Assert.Equal("Last scan stopped before completion ", ObjClassifier.ErrorString);

            // A stopped scan leaves neither a stream nor result records.
            Assert.Equal("", TestProfile.Stream(strShare + "/a.txt", "lp_ddc"));
            Assert.Equal("", TestProfile.Records("ScanStop"));
        }

        [Fact]
        public void ClassificationStatusFollowsTheFsrmStream()
        {
            string strShare = TestProfile.NewShare("scanstatus", "a.txt", Ssn);
            FileInfo ObjFile = new FileInfo(strShare + "/a.txt");
            DistributedClassification ObjClassifier = new DistributedClassification();

            // With no SYSAZO_FSRM stream and a non-empty first argument, the status is Declassify.
            // Once the stream exists, an empty first argument gives Classify and "<ps/>" gives
            // Reclassify.
            Assert.Equal(EClassificationStatus.Declassify, ObjClassifier.GetClassificationStatus("<ps/>", ObjFile, null));
            Assert.True(new PInvokeWin32Api().WriteAlternateStream(ObjFile.FullName, "SYSAZO_FSRM", "<ps/>"));
            Assert.Equal(EClassificationStatus.Classify, ObjClassifier.GetClassificationStatus("", ObjFile, null));
            Assert.Equal(EClassificationStatus.Reclassify, ObjClassifier.GetClassificationStatus("<ps/>", ObjFile, null));
        }
    }
}
