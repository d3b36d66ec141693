using System;
using System.IO;
using System.Linq;

namespace DocumentProcessor
{
    /// <summary>
    /// Lists the files of a folder and its sub-folders for the folder scan.
    /// </summary>
    public class Parser
    {
        public int GetFileCount(string FolderPath)
        {
            int iCount = 0;
            try
            {
                iCount = Directory.EnumerateFiles(FolderPath, "*", SearchOption.AllDirectories).Count();
            }
            catch (Exception)
            {
            }
            return iCount;
        }

        /// <summary>
        /// At most Count files that match SearchPattern ("" for all).
        /// </summary>
        public FileInfo[] GetFilesListFromDirectory(string FolderPath, string SearchPattern, int Count)
        {
            FileInfo[] ObjFiles = new FileInfo[0];
            try
            {
                ObjFiles = new DirectoryInfo(FolderPath).EnumerateFiles(string.IsNullOrEmpty(SearchPattern) ? "*" : SearchPattern, SearchOption.AllDirectories).Take(Count).ToArray();
            }
            catch (Exception)
            {
            }
            return ObjFiles;
        }
    }
}
