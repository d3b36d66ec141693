using System;
using System.Collections.Generic;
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
                iCount = EnumerateFiles(new DirectoryInfo(FolderPath), "*").Count();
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
                ObjFiles = EnumerateFiles(new DirectoryInfo(FolderPath), string.IsNullOrEmpty(SearchPattern) ? "*" : SearchPattern).Take(Count).ToArray();
            }
            catch (Exception)
            {
            }
            return ObjFiles;
        }

        /// <summary>
        /// The files of the folder and its sub-folders that match SearchPattern; a folder that can't be read is passed over.
        /// </summary>
        private static IEnumerable<FileInfo> EnumerateFiles(DirectoryInfo ObjFolder, string SearchPattern)
        {
            FileInfo[] ObjFiles = new FileInfo[0];
            DirectoryInfo[] ObjFolders = new DirectoryInfo[0];
            try
            {
                ObjFiles = ObjFolder.GetFiles(SearchPattern);
                ObjFolders = ObjFolder.GetDirectories();
            }
            catch (Exception)
            {
            }
            return ObjFiles.Concat(ObjFolders.SelectMany(ObjSubFolder => EnumerateFiles(ObjSubFolder, SearchPattern)));
        }
    }
}
