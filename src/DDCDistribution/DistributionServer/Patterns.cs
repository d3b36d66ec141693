using System.Collections.Generic;

namespace DistributionServer
{
    public class Patterns
    {
        public string Name { get; set; }

        public int CheckSum { get; set; }

        public List<Pattern> Regex { get; set; }

        public string Rule { get; set; }

    }

    public class Pattern
    {
        public string Name { get; set; }

        public string Regex { get; set; }
    }
}
