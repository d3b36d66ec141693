using System.Collections.Generic;

namespace DistributionServer
{
    /// <summary>
    /// A share folder of the profile with its credentials and the local path of the share on its server.
    /// </summary>
    public class FSAShareInfo
    {
        public string DomainNameWithUserName { get; set; }

        public string Password { get; set; }

        public string SharePath { get; set; }

        public string LogicalPath { get; set; }

        public string ClusterLogicalPath { get; set; }

        public string ServerIP { get; set; }

        public string ServerName { get; set; }
    }

    /// <summary>
    /// A share of a Linux or Unix server, as NetShareEnum lists it.
    /// </summary>
    public class UnixShareInfo
    {
        public string ShareName { get; set; }

        public string SharePath { get; set; }

        public string LogicalPath { get; set; }
    }

    /// <summary>
    /// A template and the names of the patterns under it.
    /// </summary>
    public class TempVsPattern
    {
        public string Temp { get; set; }

        public List<string> Pattern { get; set; }
    }

    public enum EClassificationStatus
    {
        None,
        Classify,
        Reclassify,
        Declassify
    }
}
