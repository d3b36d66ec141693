using System.Text.RegularExpressions;

namespace DistributionServer
{
    /// <summary>
    /// A regular expression built from a file pattern with * and ? wildcards.
    /// </summary>
    public class Wildcard : Regex
    {
        public Wildcard(string strPattern, RegexOptions ObjOptions)
            : base(WildcardToRegex(strPattern), ObjOptions)
        {
        }

        public static string WildcardToRegex(string strPattern)
        {
            return "^" + Regex.Escape(strPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        }
    }
}
