using System.Collections.Generic;
using System.Xml.Serialization;
using DistributionServer;

namespace XMLManager
{
    /// <summary>
    /// Classification profile, loaded from the profile XML file with XmlSerializer.
    /// </summary>
    [XmlRoot("Profile")]
    public class Profile
    {
        public string Name { get; set; }

        [XmlIgnore]
        public string ProfileName { get { return Name; } set { Name = value; } }

        public int ProfileID { get; set; }

        public string Description { get; set; }

        public string AgentHost { get; set; }

        public string DistributedClassifier { get; set; }

        public string Checksum { get; set; }

        public string ProfileChecksum { get; set; }

        public string ClassifyNow { get; set; }

        public string LastScanStartTime { get; set; }

        public string LastScanEndTime { get; set; }

        public string LastScanStatus { get; set; }

        public string LastScanError { get; set; }

        public int ShowRegexCount { get; set; }

        /// <summary>
        /// Text of the central database: &lt;Server&gt;..&lt;/Server&gt;&lt;Database&gt;..&lt;/Database&gt;&lt;UserName&gt;..&lt;/UserName&gt;&lt;Password&gt;..&lt;/Password&gt;&lt;WindowsAuthentication&gt;0|1&lt;/WindowsAuthentication&gt;
        /// </summary>
        public string DBConnectionString { get; set; }

        [XmlElement("FolderPath")]
        public List<string> FolderPath { get; set; } = new List<string>();

        [XmlIgnore]
        public PInvokeWin32Api PInvokeWin32Api { get; set; } = new PInvokeWin32Api();

        public Dataset Dataset { get; set; }

        public FileMask FileMask { get; set; }

        public Templates Templates { get; set; }
    }

    public class Dataset
    {
        public string Component { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// Stored as SysazoEncryption.DecryptString reads it.
        /// </summary>
        public string Password { get; set; }

        [XmlElement("Sharefolder")]
        public List<Sharefolder> Sharefolders { get; set; } = new List<Sharefolder>();
    }

    public class Sharefolder
    {
        public string Server { get; set; }

        public string FolderPath { get; set; }
    }

    public class FileMask
    {
        /// <summary>
        /// "Include Selected", "Exclude Selected" or empty for all files.
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// Size limit in KB, 0 for none.
        /// </summary>
        public long FileSizeLimit { get; set; }

        public int OCREnabled { get; set; }

        public Masks Masks { get; set; } = new Masks();
    }

    public class Masks
    {
        [XmlElement("FileType")]
        public List<string> FileTypes { get; set; } = new List<string>();
    }

    public class Templates
    {
        [XmlElement("Template")]
        public List<Template> TemplateList { get; set; } = new List<Template>();
    }

    public class Template
    {
        public string Name { get; set; }

        public Tags Tags { get; set; }
    }

    public class Tags
    {
        [XmlElement("Tag")]
        public List<Tag> TagList { get; set; } = new List<Tag>();
    }

    public class Tag
    {
        [XmlElement("patterns")]
        public Patterns Patterns { get; set; }
    }

    public class SupportEvidence
    {
        /// <summary>
        /// 0 when the supporting evidence is in use.
        /// </summary>
        public int Enabled { get; set; }

        public int Proximity { get; set; }

        public Keywords KeywordsMinusList { get; set; } = new Keywords();

        public Keywords KeywordsPlusList { get; set; } = new Keywords();
    }

    public class Keywords
    {
        [XmlElement("Keyword")]
        public List<string> Keyword { get; set; } = new List<string>();

        [XmlElement("Regex")]
        public List<string> Regex { get; set; } = new List<string>();
    }
}
