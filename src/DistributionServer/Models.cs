/*
 * Plain data holders: a regex rule with its type, match count and risk level, and a file path with
 * its tag.
 */
namespace DistributionServer
{
    public class RegexProfile
    {
        public string RegexPattern { get; set; }

        public string RegexType { get; set; }

        public int iMatchCount { get; set; }

        public int iRiskLevel { get; set; }
    }
    
    public class DeClassifyFiles
    {
        public string FilePath { get; set; }

        public string Tag { get; set; }
    }

}
