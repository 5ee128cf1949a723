/*
 * Holds the outcome of checking one URL: its ID, address and host, a counter, error and blocked
 * flags, and two lists. Both lists start empty, so callers can add to them without a null check.
 */
using System.Collections.Generic;

namespace Expired_Domain_Finder
{
    public class URLCheckResultObject
    {
        public int URLID {get; set;}
        public string URLAddress {get; set;}
        public string Host;
        public int Checkcounter;
        public bool didErrorOccur;
        public bool CrawlerBlocked;

        public List<LinkObject> NewListOfURLsToCheck = new List<LinkObject>();
        public List<string> ListOfExternalDomainsFromURL = new List<string>();
    }
}
