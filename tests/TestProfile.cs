using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using DistributionServer;
using XMLManager;

namespace SysazoDDC.Tests
{
    /// <summary>
    /// Profiles, shares and results for the tests. A share \\127.0.0.1\name is the folder /127.0.0.1/name (stubs/winapi.c).
    /// </summary>
    public static class TestProfile
    {
        /// <summary>
        /// The dataset account of every test profile. New stores the password only in Encode'd
        /// form.
        /// </summary>
        public const string SshUser = "ddcssh";
        public const string SshPassword = "Ddc#Ssh2026";
        public static readonly string ProgramFolder = Path.GetDirectoryName(typeof(DistributedClassification).Assembly.Location);

        /// <summary>
        /// A new empty share of this machine, with the given files (name, text).
        /// </summary>
        public static string NewShare(string Name, params string[] NamesAndTexts)
        {
            // Any earlier folder is removed first, so files and streams left by an earlier run
            // cannot be tagged again.
            string strFolder = "/127.0.0.1/" + Name;
            if (Directory.Exists(strFolder))
            {
                Directory.Delete(strFolder, true);
            }
            Directory.CreateDirectory(strFolder);
            // Arguments come in (name, text) pairs, and a trailing name without text is ignored.
            for (int i = 0; i + 1 < NamesAndTexts.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(strFolder, NamesAndTexts[i]), NamesAndTexts[i + 1]);
            }
            return strFolder;
        }

        /// <summary>
        /// A profile of the share folders (names under \\127.0.0.1) with one template "PII" of the patterns;
        /// its central database is this machine's, where none listens.
        /// </summary>
        public static Profile New(string Name, string[] Shares, params Pattern[] Patterns)
        {
            return New(Name, true, Shares, Patterns);
        }

        /// <summary>
        /// The same, keeping the results of the profile's earlier scans when bClean is false.
        /// </summary>
        public static Profile New(string Name, bool bClean, string[] Shares, params Pattern[] Patterns)
        {
            // The cache and TempFileServer folders are removed only when bClean is true.
            // Otherwise, results of earlier scans remain and Records or Failures include them.
            foreach (string strFolder in new[] { "\\DDCModule\\Cache\\" + Name, "\\DDCModule\\Cache\\TempFileServer\\" + Name })
            {
                if (bClean && Directory.Exists(ProgramFolder + strFolder))
                {
                    Directory.Delete(ProgramFolder + strFolder, true);
                }
            }
            if (bClean)
            {
                // File.Delete does nothing when the file is absent.
                File.Delete(ProgramFolder + "/SQLite/" + Name + ".sqlite");
            }
            // ProfileID is always 7. The passwords go through Encode because the program reads
            // them through its decryption.
            return new Profile
            {
                Name = Name, ProfileID = 7, Description = "test", AgentHost = "127.0.0.1", DistributedClassifier = "127.0.0.1", Checksum = "1", ProfileChecksum = "2001",
                ClassifyNow = "1", LastScanStartTime = "", LastScanEndTime = "", LastScanStatus = "", LastScanError = "",
                DBConnectionString = "<Server>np:\\\\127.0.0.1\\pipe\\sql\\query</Server><Database>SysazoDDC</Database><UserName>sa</UserName><Password>" + Encode("Secret#1") + "</Password><WindowsAuthentication>0</WindowsAuthentication>",
                Dataset = new Dataset { Component = "windows", Username = "WORKGROUP\\" + SshUser, Password = Encode(SshPassword),
                    Sharefolders = Shares.Select(s => new Sharefolder { Server = "127.0.0.1", FolderPath = s }).ToList() },
                FileMask = new FileMask { Mode = "" },
                Templates = new Templates { TemplateList = { new Template { Name = "PII", Tags = new Tags { TagList = { new Tag { Patterns = new Patterns { PatternList = Patterns.ToList() } } } } } } }
            };
        }

        public static Pattern Regex(string Name, string SearchFor, string RiskLevel = "1")
        {
            // "Default" patterns are kept encrypted, while Text patterns keep SearchFor as plain
            // text.
            return new Pattern { Name = Name, Type = "Regular Expression", SearchType = "Default", SearchFor = Encrypt(SearchFor), RiskLevel = RiskLevel };
        }

        public static Pattern Text(string Name, string SearchFor, bool bCaseSensitive = false)
        {
            return new Pattern { Name = Name, Type = bCaseSensitive ? "Case Sensitive String" : "String", SearchFor = SearchFor, RiskLevel = "1" };
        }

        /// <summary>
        /// A built-in ("Default") pattern as the profiles hold it: AES with the program's key, in base64.
        /// </summary>
        public static string Encrypt(string Text)
        {
            // The key and IV must be the program's, or it cannot read the pattern. Aes.Create
            // gives CBC with PKCS7 padding.
            using (Aes ObjAes = Aes.Create())
            using (ICryptoTransform ObjEncryptor = ObjAes.CreateEncryptor(Convert.FromBase64String("zmp1RDH9unZi4ZCC9AgOvhUfO9fEngkO6ns9UbPy4Ok="), Convert.FromBase64String("pwQbvm5JN4VL/uUI3w9bBA==")))
            {
                byte[] Data = System.Text.Encoding.UTF8.GetBytes(Text);
                return Convert.ToBase64String(ObjEncryptor.TransformFinalBlock(Data, 0, Data.Length));
            }
        }

        /// <summary>
        /// A password as SysazoEncryption.DecryptString reads it.
        /// </summary>
        public static string Encode(string Text)
        {
            // Only the low byte of c ^ 9000 survives as two hex digits, and the whole string is
            // then reversed. For example, 'A' is 0x41, 0x41 ^ 0x28 gives "69", and the result is
            // "96".
            return new string(string.Concat(Text.Select(c => ((byte)(c ^ 9000)).ToString("X2"))).Reverse().ToArray());
        }

        /// <summary>
        /// A document package (docx, xlsx, pptx, odt, ods) of the given parts (name, text).
        /// </summary>
        public static void Zip(string FilePath, params string[] NamesAndTexts)
        {
            // Create mode opens the file with CreateNew, so an existing file makes this throw.
            using (ZipArchive ObjArchive = ZipFile.Open(FilePath, ZipArchiveMode.Create))
            {
                for (int i = 0; i + 1 < NamesAndTexts.Length; i += 2)
                {
                    // Each entry's writer is disposed before the next entry is created, because a
                    // Create-mode archive allows only one open entry.
                    using (StreamWriter ObjWriter = new StreamWriter(ObjArchive.CreateEntry(NamesAndTexts[i]).Open()))
                    {
                        ObjWriter.Write(NamesAndTexts[i + 1]);
                    }
                }
            }
        }

        public static string Stream(string FilePath, string StreamName)
        {
            // The tests treat "" as no stream.
            return PInvokeWin32Api.ReadAlternateStream(FilePath, StreamName);
        }

        /// <summary>
        /// The records of the result files that a scan of the profile moved to DDCModule\Cache\TempFileServer.
        /// </summary>
        public static string Records(string ProfileName, string Folder = "TempFileServer/")
        {
            string strFolder = ProgramFolder + "/DDCModule/Cache/" + Folder + ProfileName;
            // All .dag files are joined into one string. The result is "" when the scan never
            // produced the folder, as after a stop.
            return Directory.Exists(strFolder) ? string.Concat(Directory.GetFiles(strFolder, "*.dag").Select(File.ReadAllText)) : "";
        }

        /// <summary>
        /// FilePath and ErrorMessage of the rows of the profile's SQLite failure store.
        /// </summary>
        public static List<string> Failures(string ProfileName)
        {
            List<string> Rows = new List<string>();
            using (SQLiteConnection ObjConnection = new SQLiteConnection("Data Source=" + ProgramFolder + "/SQLite/" + ProfileName + ".sqlite"))
            {
                ObjConnection.Open();
                using (SQLiteDataReader ObjReader = new SQLiteCommand("SELECT FilePath, ErrorMessage FROM tblErrorInfo", ObjConnection).ExecuteReader())
                {
                    while (ObjReader.Read())
                    {
                        // Each row is "FilePath | ErrorMessage", the form StoreTests compares
                        // against.
                        Rows.Add(ObjReader.GetString(0) + " | " + ObjReader.GetString(1));
                    }
                }
            }
            return Rows;
        }

        /// <summary>
        /// A private member of the classifier, for what the classifier keeps only there.
        /// </summary>
        public static T Field<T>(object Owner, string Name)
        {
            // A wrong name makes GetField return null, so this throws a NullReferenceException.
            return (T)Owner.GetType().GetField(Name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(Owner);
        }
    }
}
