using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using DataAccessLayer;
using DistributionServer;
using Xunit;

namespace SysazoDDC.Tests
{
    public class StoreTests
    {
        [Fact]
        public void FailuresOfScansGoToTheSQLiteStore()
        {
            // data.bin is not a supported file type, so each scan records one failure instead of a
            // match.
            TestProfile.NewShare("storefail", "data.bin", "123-45-6789");
            // Only the first scan cleans the profile's store, so the failure rows add up to 1 and
            // then 2.
            for (int iScan = 1; iScan <= 2; iScan++)
            {
                Assert.True(new DistributedClassification().StartDistributedServer(TestProfile.New("StoreFail", iScan == 1, new[] { "storefail" }, TestProfile.Regex("US SSN", @"\d{3}-\d{2}-\d{4}")), 7));
                Assert.Equal(iScan, TestProfile.Failures("StoreFail").Count);
            }
            Assert.All(TestProfile.Failures("StoreFail"), r => Assert.Equal("/?/UNC/127.0.0.1/storefail/data.bin | File type is not supported.", r));
            Assert.Contains("MainSQLRunning : False", File.ReadAllText(TestProfile.ProgramFolder + "/Logs/DCLogs_StoreFail.txt"));
        }

        [Fact]
        public void StoredRowsAreReadAndDeletedPageByPage()
        {
            string strFolder = Path.Combine(Path.GetTempPath(), "storepages");
            Directory.CreateDirectory(strFolder);
            // Removing the old database ensures the five rows below are the only ones.
            File.Delete(strFolder + "/Pages.sqlite");
            SQLiteHelper ObjStore = new SQLiteHelper();
            ErrorDetail ObjErrorDetail = new ErrorDetail();
            Assert.True(ObjStore.CreateDataBase(strFolder, "Pages", ref ObjErrorDetail));
            ObjStore.BeginTransaction();
            for (int i = 1; i <= 5; i++)
            {
                // These are the 13 values of a row, one for each column Page checks. The fourth is
                // FilePath.
                ObjStore.InsertIntoDb("tblErrorInfo", "0,'DS','agent','file" + i + "','error','2026-01-01 00:00:00','','srv',7,0,0,'',''");
            }
            ObjStore.CommitTransaction();

            // The arguments are the offset and then the row count, so offset 2 with count 2 gives
            // the third and fourth rows.
            Assert.Equal(new[] { "file1", "file2" }, Page(ObjStore.GetDataFromSQLite("tblErrorInfo", 0, 2, "limit")));
            Assert.Equal(new[] { "file3", "file4" }, Page(ObjStore.GetDataFromSQLite("tblErrorInfo", 2, 2, "limit")));
            // This deletes the first 2 rows, leaving file3 to file5.
            ObjStore.DeleteDataFromSQLite("tblErrorInfo", 2);
            Assert.Equal(new[] { "file3", "file4", "file5" }, Page(ObjStore.GetDataFromSQLite("tblErrorInfo", 0, 1000, "limit")));
            ObjStore.CloseConnection();
        }

        private static string[] Page(SQLiteDataReader ObjReader)
        {
            DataTable ObjRows = new DataTable();
            ObjRows.Load(ObjReader);
            Assert.Equal(13, ObjRows.Columns.Count);
            return Array.ConvertAll(ObjRows.Select(), r => (string)r["FilePath"]);
        }

        [Fact]
        public void ResultRecordsBecomeRiskAnalysisRows()
        {
            // There are two records separated by "\r\n". The second follows a <REF> element and
            // uses the fs_/fd_ tag names. The first has two <p> and the second has one, giving 3
            // rows.
            string strContent = "<ps><fp>\\\\srv\\share\\a.txt</fp><lmdt>2026_01_02_13_04_05_PM</lmdt><lat>2026_01_03_01_02_03_AM</lat><srv>srv</srv><pr>7</pr>"
                + "<p><n>US SSN</n><rl>5</rl><c>2</c><cn>Low</cn><mv>100</mv><t>PII</t></p><p><n>Confidential</n><rl>1</rl><c>1</c><mv>1</mv><t>PII</t></p></ps>\r\n"
                + "<REF>x</REF><ps><fs_fp>\\\\srv\\share\\b.pdf</fs_fp><fd_lmdt>2026_01_02_13_04_05_PM</fd_lmdt><fd_lat>2026_01_02_13_04_05_PM</fd_lat><fd_srv>srv</fd_srv><pr>7</pr><OCR>1</OCR><p><n>Card</n><rl>3</rl><c>1</c></p></ps>";

            DataTable ObjRows = DistributedClassification.InsertDataInSQL.GetRiskAnalysisRows(strContent);

            Assert.Equal("RiskAnalysis", ObjRows.TableName);
            Assert.Equal(3, ObjRows.Rows.Count);
            DataRow ObjRow = ObjRows.Rows[0];
            Assert.Equal("\\\\srv\\share\\a.txt", ObjRow["FilePath"]);
            Assert.Equal("US SSN", ObjRow["ClassificationType"]);
            Assert.Equal(5L, ObjRow["RiskLevel"]);
            // The hour 13 with PM stays 13:04:05, and 01 with AM gives 01:02:03.
            Assert.Equal(new DateTime(2026, 1, 2, 13, 4, 5), ObjRow["_When"]);
            Assert.Equal(new DateTime(2026, 1, 3, 1, 2, 3), ObjRow["LastAccessedTime"]);
            Assert.Equal("srv", ObjRow["FileServer"]);
            Assert.Equal(7, ObjRow["ProfileID"]);
            Assert.Equal("Low", ObjRow["Confidence"]);
            Assert.Equal(100L, ObjRow["MonetaryValue"]);
            Assert.Equal(2, ObjRow["Count"]);
            Assert.Equal("PII", ObjRow["Compliance"]);
            // Rows from one file share a checksum, while a different path gives a different one.
            Assert.Equal(ObjRow["FilePathChecksum"], ObjRows.Rows[1]["FilePathChecksum"]);
            // "\\srv\share\a.txt" is 2+3+1+5+1+5 = 17 characters.
            Assert.Equal(17, ObjRow["FilePathLength"]);
            Assert.Equal("\\\\srv\\share\\b.pdf", ObjRows.Rows[2]["FilePath"]);
            Assert.NotEqual(ObjRow["FilePathChecksum"], ObjRows.Rows[2]["FilePathChecksum"]);
        }
    }
}
