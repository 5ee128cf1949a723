/*
 * Runs a crawl over a user-entered list of websites and keeps the window's counters current while
 * it runs. StartMe validates the list and then starts two background tasks. One task crawls the
 * sites in parallel through DomainCrawler, with every site sharing one pair of crawl objects. The
 * other wakes every 500 ms to copy counters and newly found expired domains into the window. The
 * crawl task sets EndOfCheck when it finishes, which ends the display loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Expired_Domain_Finder
{
    public class WebsiteListStartCrawl
    {
        public MainWindow _MainWindow;
        public CrawlingDetailsObject CrawlingDetailsObject;
        public CrawlingDataObject CrawlingDataObject;
        public System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
        public int WebsitesToCrawl;
        public int WebsitesCrawled;

        /// <summary>
        /// Returns right after starting both tasks. The controls stay disabled until the display
        /// loop enables them again.
        /// </summary>
        public void StartMe()
        {
            _MainWindow = ((MainWindow)System.Windows.Application.Current.MainWindow);
            bool EndOfCheck = false;
            
            // Takes one domain per line, and blank lines are dropped before cleaning and
            // validation.
            string[] WebsiteListDomains = _MainWindow.WebsiteListDomainSeedTextbox.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            WebsiteListDomains = InputChecker.CleanWebsiteList(WebsiteListDomains);
            // If any domain fails validation, an error is shown and nothing starts, so the
            // controls are left enabled.
            if (!InputChecker.CheckInputDomainsAreValid(WebsiteListDomains))
            {
                new ShowErrors(new List<string> { "It appears you have entered some invalid domains" });
                return;
            }

            System.Threading.Tasks.ParallelOptions po = new System.Threading.Tasks.ParallelOptions();
            // Creates a new token source on every run, because the previous one is disposed in the
            // finally block when its crawl ends. That block disposes this run's own source, which
            // the cts field may no longer hold by then.
            cts = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationTokenSource RunCancellationTokenSource = cts;
            po.CancellationToken = cts.Token;
            // Limits how many sites are crawled at once. Each site runs its own
            // ConcurrentThreadsPerWebsiteCrawl workers, so 5 sites with 10 workers each gives up
            // to 50 page workers.
            po.MaxDegreeOfParallelism = Properties.Settings.Default.ConcurrentWebsitesToCrawl;

            // Fresh objects reset all counters for each run. The same instances go to every site,
            // so an external domain already checked for one site is skipped for all the others.
            CrawlingDetailsObject = new CrawlingDetailsObject();
            CrawlingDetailsObject.CrawlType = "WebsiteListCrawl";
            CrawlingDataObject = new CrawlingDataObject();

            WebsitesToCrawl = WebsiteListDomains.Count();
            WebsitesCrawled = 0;
            object WebsiteListCrawlMethodLock = new object();

            Logger.AddToActivityLog("Crawling...", "WebsiteListCrawl");
            GUIManager.DisableGUIForWebsiteListCrawl(_MainWindow);

            Task.Run(() =>
            {
                // Parallel.ForEach throws OperationCanceledException once the token is cancelled.
                // Catching it lets the finally block dispose this run's token source and lets
                // EndOfCheck still be set.
                try
                {
                    System.Threading.Tasks.Parallel.ForEach(WebsiteListDomains, po, (string WebsiteToCrawl) =>
                    {
                        DomainCrawler DomainCrawler = new DomainCrawler();
                        // StartCrawlOfDomain swallows the exceptions on its own thread, so each
                        // site reaches the counter updates below when its crawl ends.
                        DomainCrawler.StartCrawlOfDomain(WebsiteToCrawl, CrawlingDetailsObject, CrawlingDataObject, po.CancellationToken);
                        lock (WebsiteListCrawlMethodLock)
                        {
                            WebsitesToCrawl--;
                        }
                        lock (WebsiteListCrawlMethodLock)
                        {
                            WebsitesCrawled++;
                        }
                        return;
                    });
                }
                catch (OperationCanceledException ex)
                {
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    RunCancellationTokenSource.Dispose();
                }
                // Tells the display loop that every site has finished or that the run was
                // cancelled.
                EndOfCheck = true;
                return;
            }, po.CancellationToken);

            /////////////////////////////////////////////////////////////////////
            // Loop to Update GUI
            /////////////////////////////////////////////////////////////////////

            Task.Run(() =>
            {
                DateTime WhenStarted = DateTime.UtcNow;
                // basePagePerMinCount holds PagesCrawled as sampled at a tick whose seconds read
                // 00, and the difference is shown at a tick reading 59. For example, 120 pages at
                // :00 and 180 at :59 shows 60 pages per minute.
                int basePagePerMinCount = 0;
                int totalOverOneMin = 0;
                do
                {
                    System.Threading.Thread.Sleep(500);

                    // Controls are touched only on the UI thread, and Invoke blocks this loop
                    // until the update is done.
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        TimeSpan CrawlDuration = DateTime.UtcNow - WhenStarted;
                        // Only the hours component of the duration is used, and each part is
                        // padded to two digits, so 1 h 5 min 7 s displays as 01:05:07.
                        string hours = CrawlDuration.Hours.ToString();
                        string minutes = CrawlDuration.Minutes.ToString();
                        string seconds = CrawlDuration.Seconds.ToString();
                        if (hours.Length == 1) { hours = "0" + hours; }
                        if (minutes.Length == 1) { minutes = "0" + minutes; }
                        if (seconds.Length == 1) { seconds = "0" + seconds; }
                        _MainWindow.WebsiteListCrawlCrawlDuration.Content = $"Run duration: {hours}:{minutes}:{seconds}";

                        if (seconds == "00")
                        {
                            basePagePerMinCount = CrawlingDetailsObject.PagesCrawled;
                        }
                        if (seconds == "59")
                        {
                            totalOverOneMin = (CrawlingDetailsObject.PagesCrawled - basePagePerMinCount);
                            _MainWindow.WebsiteListPagesCrawledPerMinute.Content = "Pages crawled per minute: " + totalOverOneMin.ToString();
                        }

                        lock (CrawlingDetailsObject)
                        {
                            _MainWindow.WebsiteListCrawlPagesCrawled.Content = "Pages crawled: " + CrawlingDetailsObject.PagesCrawled.ToString();
                        }
                        _MainWindow.WebsiteListCrawlExternalDomainsFound.Content = "External domains found: " + CrawlingDataObject.ExternalWebsitesWeHaveChecked.Count.ToString();
                        lock (CrawlingDetailsObject)
                        {
                            // Drains the hits queued by the crawler workers under their own lock
                            // and clears the list, so each hit is added once. Each hit gets a
                            // running ID starting at 1.
                            if (CrawlingDetailsObject.ExpiredDomainsToAddToDataGrid.Count > 0)
                            {
                                foreach (ExpiredDomain ExpiredDomain in CrawlingDetailsObject.ExpiredDomainsToAddToDataGrid)
                                {
                                    CrawlingDetailsObject.WebsiteDataGridIDCounter++;
                                    ExpiredDomain.ID = CrawlingDetailsObject.WebsiteDataGridIDCounter;
                                    _MainWindow.WebsiteListExpiredDomainsFound.Items.Add(ExpiredDomain);
                                }
                                CrawlingDetailsObject.ExpiredDomainsToAddToDataGrid.Clear();
                            }
                        }
                        lock (CrawlingDetailsObject)
                        {
                            _MainWindow.WebsiteListCrawlExpiredDomainsFound.Content = "Expired domains found: " + CrawlingDetailsObject.ExpiredDomainsFound.ToString();
                        }
                        lock (WebsiteListCrawlMethodLock)
                        {
                            _MainWindow.WebsiteListCrawlWebsitesLeftToCrawl.Content = "Websites left to crawl: " + WebsitesToCrawl.ToString();
                        }
                        lock (WebsiteListCrawlMethodLock)
                        {
                            _MainWindow.WebsiteListCrawlWebsitesCrawled.Content = "Websites crawled: " + WebsitesCrawled.ToString();
                        }
                        lock (CrawlingDetailsObject)
                        {
                            _MainWindow.WebsiteListCrawlWebsitesBlockingCrawl.Content = "Websites blocking crawl: " + CrawlingDetailsObject.WebsitesBlockingCrawls.ToString();
                        }
                    }));
                    
                    // Checked after the update, so the displayed counters include the last changes
                    // before the stop.
                    if (po.CancellationToken.IsCancellationRequested)
                    {
                        Logger.AddToActivityLog("Tasks stopped by user", "WebsiteListCrawl");
                        GUIManager.EnableGUIForWebsiteListCrawl(_MainWindow);
                        return;
                    }
                }
                while (EndOfCheck == false);
                // Reached once the crawl task sets EndOfCheck, after a final update of the
                // counters.
                Logger.AddToActivityLog("Crawl complete.", "WebsiteListCrawl");
                GUIManager.EnableGUIForWebsiteListCrawl(_MainWindow);
                return;
            }, po.CancellationToken);
        }
    }
}
