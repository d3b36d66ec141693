using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using XMLManager;

namespace DistributionServer
{
    public static class SqlHelper
    {
        /// <summary>
        /// Connection string of the central database, set when the connection to it is made.
        /// </summary>
        public static string ConnectionString = "";

        private static readonly object Locker_ScanFolder = new object();

        /// <summary>
        /// Writes the records as a new result file of the profile, under DDCModule\Cache\&lt;profile&gt; beside the program; true when it wrote it.
        /// </summary>
        public static bool CommitToFile(string Content, string Extension, string ProfileName)
        {
            bool bIsSuccess = false;
            try
            {
                if (!string.IsNullOrEmpty(Content))
                {
                    string strFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DDCModule\\Cache\\" + ProfileName;
                    Directory.CreateDirectory(strFolder);
                    File.WriteAllText(strFolder + "\\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N") + Extension, Content);
                    bIsSuccess = true;
                }
            }
            catch (Exception ex)
            {
                new Connection().WriteErrorLog("CommitToFile : " + ex.Message, "");
            }
            return bIsSuccess;
        }

        /// <summary>
        /// Folder classification: the record of the file, from its name matched against the patterns; "" when nothing matches.
        /// </summary>
        public static string ScanFolder(DateTime CreationTime, string Name, string FullName, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection,
            List<Pattern> ICaseStringProfileCollection, bool bIsFirst, Profile ObjProfile, string FileServer)
        {
            string strRecord = "";
            try
            {
                DistributedClassification ObjClassifier = new DistributedClassification();
                foreach (Template ObjTemplate in ObjProfile.Templates.TemplateList)
                {
                    ObjClassifier.mappedList.Add(new TempVsPattern { Temp = ObjTemplate.Name, Pattern = ObjTemplate.Tags.TagList.SelectMany(t => t.Patterns.PatternList).Select(p => p.Name).ToList() });
                }
                int[] iMatchCount = new int[IRegexProfileCollection.Count + IStringProfileCollection.Count + ICaseStringProfileCollection.Count];
                ErrorDetail ObjErrorDetail = new ErrorDetail();
                List<string> TempList = new List<string>();
                List<string> PatternTempList = new List<string>();
                string strCombinedTemp = "";
                string strTags;
                lock (Locker_ScanFolder)
                {
                    ObjClassifier.ClassifyinChunks(Name, "", IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetail);
                    strTags = ObjClassifier.PrepareTaggingString(ObjProfile.Templates, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, iMatchCount, ref TempList, ref strCombinedTemp, ref PatternTempList);
                }
                if (strTags.Length >= 10)
                {
                    string strDate = string.Format("{0:yyyy_MM_dd_HH_mm_ss_tt}", CreationTime);
                    strRecord = strTags.Replace("<ps>", string.Format("<ps><fp>{0}</fp><lmdt>{1}</lmdt><lat>{1}</lat><srv>{2}</srv><pr>{3}</pr>",
                        FullName.Replace("\\\\?\\UNC\\", "\\\\"), strDate, FileServer, ObjProfile.ProfileID)) + Environment.NewLine;
                }
            }
            catch (Exception ex)
            {
                new Connection().WriteErrorLog("ScanFolder : " + FullName + " " + ex.Message, "");
            }
            return strRecord;
        }

        /// <summary>
        /// Runs the stored procedure on the central database with the properties of Parameters as its parameters; a failure is logged.
        /// </summary>
        public static bool ExecuteProcedure(string ProcedureName, object Parameters)
        {
            bool bIsSuccess = false;
            try
            {
                using (SqlConnection ObjConnection = new SqlConnection(ConnectionString))
                using (SqlCommand ObjCommand = new SqlCommand(ProcedureName, ObjConnection))
                {
                    ObjCommand.CommandType = CommandType.StoredProcedure;
                    foreach (PropertyInfo ObjProperty in Parameters.GetType().GetProperties())
                    {
                        ObjCommand.Parameters.AddWithValue("@" + ObjProperty.Name, ObjProperty.GetValue(Parameters) ?? DBNull.Value);
                    }
                    ObjConnection.Open();
                    ObjCommand.ExecuteNonQuery();
                    bIsSuccess = true;
                }
            }
            catch (Exception ex)
            {
                new Connection().WriteErrorLog("ExecuteProcedure " + ProcedureName + " : " + ex.Message, "", "", false, true);
            }
            return bIsSuccess;
        }
    }
}
