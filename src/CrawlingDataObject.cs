/*
 * Holds the state that one crawl run shares among all its sites and worker threads.
 * CrawlingDetailsObject carries the counters and the list of found expired domains waiting for the
 * GUI, and its users lock the object itself around most updates. CrawlingDataObject carries bags
 * of external domains, used to skip repeats.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Expired_Domain_Finder
{
    public class CrawlingDetailsObject
    {
        public int WebsitesLeftToCrawl;
        public int PagesCrawled;
        public int WebsiteCrawled;
        public int ExternalDomainsFound;
        public int ExpiredDomainsFound;
        public int WebsitesBlockingCrawls;
        public int WebsiteDataGridIDCounter;
        public int GoogleBlocks;
        public int GoogleScrapeErrors;
        public int RegistrarErrors;
        public int RegistrarRequests;
        public string CrawlType;
        public List<ExpiredDomain> ExpiredDomainsToAddToDataGrid = new List<ExpiredDomain>();
    }
    public class CrawlingDataObject
    {
        public ConcurrentBag<string> ExternalWebsitesWeHaveChecked = new ConcurrentBag<string>();
        public ConcurrentBag<string> ExternalWebsitesWeNeedToCrawl = new ConcurrentBag<string>();
        public ConcurrentBag<string> ExternalWebsitesHaveAlreadyCrawled = new ConcurrentBag<string>();
    }
}
