/*
 * XML-serialization model for a pattern set: a <patterns> root holds a name, a rule and repeated
 * <pattern> elements. Each of those describes one search rule through its name, risk level, match
 * count and search settings.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace XMLManager
{
    [XmlRoot("patterns")]
    public class Patterns
    {
        public string Name { get; set; }

        /// <summary>
        /// Excluded from the XML, so it is never written out and stays 0 after deserializing.
        /// </summary>
        [XmlIgnore]
        public int CheckSum { get; set; }

        public List<Pattern> Regex { get; set; }

        public string Rule { get; set; }

        /// <summary>
        /// With XmlElement, each item appears as a bare &lt;pattern&gt; element directly under the
        /// root, with no wrapping list element.
        /// </summary>
        [XmlElement("pattern")]
        public List<Pattern> PatternList { get; set; } = new List<Pattern>();
    }

    public class Pattern
    {
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("risklevel")]
        public string RiskLevel { get; set; }

        [XmlElement("matchcount")]
        public int MatchCount { get; set; }

        public string Confidence { get; set; }

        [XmlElement("monetaryvalue")]
        public string MonetaryValue { get; set; }

        [XmlElement("templates")]
        public string Templates { get; set; }

        [XmlElement("type")]
        public string Type { get; set; }

        [XmlElement("searchtype")]
        public string SearchType { get; set; }

        [XmlElement("searchfor")]
        public string SearchFor { get; set; }

        [XmlElement("checksum")]
        public string Checksum { get; set; }

        public SupportEvidence supportEvidence { get; set; }

        public string Regex { get; set; }
    }
}
