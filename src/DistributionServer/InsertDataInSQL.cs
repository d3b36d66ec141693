using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using XMLManager;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        /// <summary>
        /// Inserts the profile's classification results, the result files waiting under DDCModule\cache\TempFileServer\&lt;profile&gt;,
        /// into the RiskAnalysis table of the central database, and deletes each file once it is in.
        /// </summary>
        public class InsertDataInSQL
        {
            public InsertDataInSQL(Profile ObjProfile)
            {
                DistributedClassification ObjClassifier = new DistributedClassification();
                try
                {
                    ObjClassifier.m_ProfileName = ObjProfile.Name;
                    string strFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DDCModule\\Cache\\TempFileServer\\" + ObjProfile.Name;
                    FileInfo[] ObjFiles = Directory.Exists(strFolder) ? new DirectoryInfo(strFolder).GetFiles().OrderBy(f => f.CreationTime).ToArray() : new FileInfo[0];
                    if (ObjFiles.Length > 0)
                    {
                        if (ObjClassifier.ReadDBInfo(ObjProfile) && ObjClassifier.MakeSQLConnection(ObjClassifier.m_DBInfo))
                        {
                            foreach (FileInfo ObjFile in ObjFiles)
                            {
                                DataTable ObjRows = GetRiskAnalysisRows(File.ReadAllText(ObjFile.FullName));
                                using (SqlBulkCopy ObjBulkCopy = new SqlBulkCopy(ObjClassifier.m_SqlConnection))
                                {
                                    ObjBulkCopy.DestinationTableName = ObjRows.TableName;
                                    foreach (DataColumn ObjColumn in ObjRows.Columns)
                                    {
                                        ObjBulkCopy.ColumnMappings.Add(ObjColumn.ColumnName, ObjColumn.ColumnName);
                                    }
                                    ObjBulkCopy.WriteToServer(ObjRows);
                                }
                                File.Delete(ObjFile.FullName);
                            }
                        }
                        else
                        {
                            ObjClassifier.WriteErrorLog("InsertDataInSQL : central database can't be reached, " + ObjFiles.Length + " result file(s) wait", "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ObjClassifier.WriteErrorLog("InsertDataInSQL : " + ex.Message, "");
                }
                ObjClassifier.m_SqlConnection.Close();
            }

            /// <summary>
            /// The RiskAnalysis rows of a result file: one row for each pattern of each file's record.
            /// </summary>
            public static DataTable GetRiskAnalysisRows(string Content)
            {
                DataTable ObjRows = new DataTable("RiskAnalysis");
                ObjRows.Columns.Add("_When", typeof(DateTime));
                ObjRows.Columns.Add("FilePath", typeof(string));
                ObjRows.Columns.Add("ClassificationType", typeof(string));
                ObjRows.Columns.Add("RiskLevel", typeof(long));
                ObjRows.Columns.Add("InsertionTime", typeof(DateTime));
                ObjRows.Columns.Add("FileServer", typeof(string));
                ObjRows.Columns.Add("LastAccessedTime", typeof(DateTime));
                ObjRows.Columns.Add("ProfileID", typeof(int));
                ObjRows.Columns.Add("Confidence", typeof(string));
                ObjRows.Columns.Add("MonetaryValue", typeof(long));
                ObjRows.Columns.Add("Count", typeof(int));
                ObjRows.Columns.Add("Compliance", typeof(string));
                ObjRows.Columns.Add("FilePathChecksum", typeof(string));
                ObjRows.Columns.Add("FilePathLength", typeof(int));
                foreach (Match ObjRecord in Regex.Matches(Content, "<ps>(.*?)</ps>"))
                {
                    string strRecord = ObjRecord.Groups[1].Value;
                    string strFilePath = RecordValue(strRecord, "fp");
                    foreach (Match ObjPattern in Regex.Matches(strRecord, "<p>(.*?)</p>"))
                    {
                        string strPattern = ObjPattern.Groups[1].Value;
                        ObjRows.Rows.Add(RecordDate(RecordValue(strRecord, "lmdt")), strFilePath, RecordValue(strPattern, "n"), Convert.ToInt64(RecordValue(strPattern, "rl")),
                            DateTime.Now, RecordValue(strRecord, "srv"), RecordDate(RecordValue(strRecord, "lat")), Convert.ToInt32(RecordValue(strRecord, "pr")),
                            RecordValue(strPattern, "cn"), Convert.ToInt64(RecordValue(strPattern, "mv")), Convert.ToInt32(RecordValue(strPattern, "c")),
                            RecordValue(strPattern, "t"), FilePathChecksum(strFilePath), strFilePath.Length);
                    }
                }
                return ObjRows;
            }

            /// <summary>
            /// The value of the record's element (the OCR plugin's records name them fs_ and fd_), null when it has none.
            /// </summary>
            private static string RecordValue(string Record, string Name)
            {
                Match ObjValue = Regex.Match(Record, "<(?:f[sd]_)?" + Name + ">(.*?)</(?:f[sd]_)?" + Name + ">");
                return ObjValue.Success ? ObjValue.Groups[1].Value : null;
            }

            /// <summary>
            /// A record's date, written as yyyy_MM_dd_HH_mm_ss_tt.
            /// </summary>
            private static object RecordDate(string Value)
            {
                if (string.IsNullOrEmpty(Value))
                {
                    return DBNull.Value;
                }
                int[] Parts = Value.Split('_').Take(6).Select(int.Parse).ToArray();
                return new DateTime(Parts[0], Parts[1], Parts[2], Parts[3], Parts[4], Parts[5]);
            }

            private static string FilePathChecksum(string FilePath)
            {
                using (SHA256 ObjSha = SHA256.Create())
                {
                    return BitConverter.ToString(ObjSha.ComputeHash(Encoding.Unicode.GetBytes(FilePath.ToLower()))).Replace("-", "");
                }
            }
        }
    }
}
