using System.Collections.Generic;

namespace Expired_Domain_Finder
{
    /// <summary>
    /// Moz's Domain Authority and Page Authority for one URL.
    /// </summary>
    public class MozStats
    {
        public string URL;
        public double DA;
        public double PA;
    }

    /// <summary>
    /// The answer to one batch request to Moz: the stats, or error set and an empty list.
    /// </summary>
    public class MozStatsObjectBulk
    {
        public bool error;
        public List<MozStats> MozStatList = new List<MozStats>();
    }
}
