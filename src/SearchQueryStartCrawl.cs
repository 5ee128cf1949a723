/*
 * Runs a crawl seeded from search queries. Each line of the query box is sent to GoogleScrape page
 * by page, and the returned sites are optionally filtered by a meta-word check and then queued. A
 * pool of workers pulls sites from that queue and hands each one to DomainCrawler. The producer
 * task and the workers share the queue, a list of crawled sites and several counters, and they
 * coordinate shutdown through EndOfSearches and one cancellation token. A third task polls every
 * half second on the UI dispatcher, copies counters and newly found expired domains into the
 * window, and re-enables the GUI on cancel or once all workers finish. StartMe returns as soon as
 * the tasks are started; cancelling cts later stops all three loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Collections.Concurrent;
using MahApps.Metro;
using MahApps.Metro.Controls;

namespace Expired_Domain_Finder
{
    public class SearchQueryStartCrawl
    {
        /// <summary>
        /// Set from Application.Current.MainWindow at the start of StartMe; the monitor task writes
        /// its labels and grid through it.
        /// </summary>
        public MainWindow _MainWindow;
        /// <summary>
        /// Replaced with a fresh instance on each StartMe; it is passed to every DomainCrawler, and
        /// the monitor reads its counts and pending expired domains while locking on the object
        /// itself.
        /// </summary>
        public CrawlingDetailsObject CrawlingDetailsObject;
        /// <summary>
        /// Also fresh per run and passed to every DomainCrawler; the monitor shows the count of its
        /// ExternalWebsitesWeHaveChecked.
        /// </summary>
        public CrawlingDataObject CrawlingDataObject;
        /// <summary>
        /// Replaced in StartMe, so a run uses the token created at its start; cancelling this field
        /// ends the producer, the workers and the monitor.
        /// </summary>
        public CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// SearchQueriesToCrawl counts down and SearchQueriesCrawled counts up as each query
        /// finishes; BlockedSearchQueries and SearchQueriesSent feed the blocked/sent label;
        /// DomainsCurrentlyCrawling rises and falls around each DomainCrawler call.
        /// </summary>
        public int SearchQueriesToCrawl, SearchQueriesCrawled, DomainsCurrentlyCrawling, BlockedSearchQueries, SearchQueriesSent;

        public void StartMe()
        {
            // The cast requires the application's main window to be a MainWindow; its text boxes
            // supply the queries and meta words.
            _MainWindow = (MainWindow)Application.Current.MainWindow;
            // Set once every worker has exited; it ends the monitor loop.
            var EndOfCheck = false;
            // Set when the producer has been through every query; only then does an empty queue
            // let a worker quit.
            var EndOfSearches = false;

            // One query per line with blank lines dropped, so the lines "a", "", "b" give two
            // queries.
            var SearchQueryList = _MainWindow.SearchQueryCrawlQueryTextbox.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            var MetaTagWordsToCheckFor = new string[] { };
            // Meta filtering is on only when the trimmed meta box holds at least two characters;
            // otherwise the array stays empty and every returned site is queued unchecked.
            if (_MainWindow.SearchQueryCrawlMetaTextBox.Text.Trim().Length >= 2)
            {
                MetaTagWordsToCheckFor = _MainWindow.SearchQueryCrawlMetaTextBox.Text.Trim().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }
            
            #region Check Search Queries are Entered such as "a"
            // ShowErrors blocks until it is dismissed; the method then returns before any field is
            // reset or the GUI is disabled.
            if (!InputChecker.CheckSearchQueriesAreEntered(_MainWindow.SearchQueryCrawlQueryTextbox.Text))
            {
                new ShowErrors(new List<string>{"Please enter your Google search queries to crawl from"});
                return;
            }
            #endregion

            // One token feeds the three Task.Run calls, the worker loops and DomainCrawler; po
            // itself is only read for its token, and the worker count comes from the same setting
            // in the for loop below.
            ParallelOptions po = new ParallelOptions();
            cts = new CancellationTokenSource();
            po.CancellationToken = cts.Token;

            po.MaxDegreeOfParallelism = Properties.Settings.Default.ConcurrentWebsitesToCrawl;

            CrawlingDetailsObject = new CrawlingDetailsObject();
            CrawlingDetailsObject.CrawlType = "SearchQueryCrawl";
            CrawlingDataObject = new CrawlingDataObject();

            // Shown as "Queries left to search" and decremented as each query finishes.
            SearchQueriesToCrawl = SearchQueryList.Count();
            SearchQueriesCrawled = 0;

            // SearchQueryLockObject guards the two query counters; GenericStatLockObject guards
            // the updates to WebsitesLeftToCrawl and DomainsCurrentlyCrawling.
            var SearchQueryLockObject = new Object();
            var GenericStatLockObject = new Object();

            Logger.AddToActivityLog("Crawling...", "SearchQueryCrawl");
            // Re-enabled only by the monitor task, when it sees a cancel or EndOfCheck.
            GUIManager.DisableGUIForSearchQueryCrawl(_MainWindow);
            
            // The outer task starts the producer and workers, then waits for every worker to
            // stop before it sets EndOfCheck.
            Task.Run(() => 
            {
                // Records every site a worker has taken, for the whole run; used as its own lock.
                var AlreadyCrawledDomains = new List<string>();
                // Queue that the producer appends to and the workers take from the front of; also
                // used as its own lock.
                var WebsitesRemainingToCrawl = new List<string>();

                var WorkerTasks = new List<Task>();

                // Producer: runs the queries one after another, while the workers started below
                // run alongside it from the start.
                Task.Run(() =>
                {
                #region Go off and grab a list based on Google search keywords
                    foreach (var keyword in SearchQueryList)
                    {
                        // Fresh per keyword, so the flags and PageResultCounter read in the loop
                        // start from their initial state for each query.
                        var GoogleScrape = new GoogleScrape();

                        GoogleScrape.keyword = keyword;

                        // ResultsReturned sums the sites from every page of this query;
                        // StoppedEarly marks a cancel or the results limit and skips the
                        // end-of-query stats.
                        int ResultsReturned = 0;
                        var StoppedEarly = false;
                        while (true)
                        {
                            // Checked both before and after each request, so a cancel is noticed
                            // without sending another query.
                            if (cts.IsCancellationRequested)
                            {
                                StoppedEarly = true;
                                break;
                            }

                            Logger.AddToActivityLog("Sending query to Google for keyword " + keyword + " page " + (GoogleScrape.PageResultCounter + 1), "SearchQueryCrawl");
                            // Flags left by the previous GoogleStartGrab end the query; besides
                            // this, only the limit and a cancel leave the loop.
                            if (GoogleScrape.NoMoreWebsitesToReturn || GoogleScrape.ErrorHasOccured)
                            {
                                break;
                            }

                            GoogleScrape.GoogleStartGrab(cts);

                            // IPBlocked is counted here for each request, while GoogleBlocks below
                            // is counted once per query that did not stop early.
                            if (GoogleScrape.IPBlocked)
                            {
                                BlockedSearchQueries++;
                            }
                            SearchQueriesSent++;

                            if (cts.IsCancellationRequested)
                            {
                                StoppedEarly = true;
                                break;
                            }

                            // For example, three pages of 100 sites make 300.
                            ResultsReturned += GoogleScrape.ListOfWebsites.Count();
                            // Stops only when the limit setting is on and at least 100 results
                            // have come back, so a limit below 100 acts as 100. With a limit of
                            // 250 and 100 results per page, the third page brings 300; its sites
                            // are queued and then the query ends.
                            if (ResultsReturned >= 100 && ( Expired_Domain_Finder.Properties.Settings.Default.LimitResultsToCrawlPerSearchQuery && ResultsReturned >= Expired_Domain_Finder.Properties.Settings.Default.AmountToLimitTo ))
                            {
                                Logger.AddToActivityLog("Hit results limit of " + Expired_Domain_Finder.Properties.Settings.Default.AmountToLimitTo + " for search term " + keyword + " on page " + GoogleScrape.PageResultCounter, "SearchQueryCrawl");
                                StoppedEarly = true;
                            }


                            #region Add to list to crawl - Check List
                            if (GoogleScrape.ListOfWebsites.Count > 0)
                            {
                                // With meta words set, each site's home page is checked first and
                                // only matching sites are queued.
                                if (MetaTagWordsToCheckFor.Length > 0)
                                {
                                    // One HomePageChecker is shared by up to 100 parallel checks;
                                    // ForEach returns only when all of them are done, so the next
                                    // page waits for them.
                                    var HomePageChecker = new HomePageChecker();    

                                    Parallel.ForEach(GoogleScrape.ListOfWebsites, new ParallelOptions { MaxDegreeOfParallelism = 100 },(WebsiteToCheck) => 
                                    {
                                        if (HomePageChecker.DoCheck(WebsiteToCheck, MetaTagWordsToCheckFor))
                                        {
                                            // The queue lock guards the add; the count is then
                                            // copied to the shared details object under the stats
                                            // lock for the monitor to show.
                                            lock (WebsitesRemainingToCrawl)
                                            {
                                                WebsitesRemainingToCrawl.Add(WebsiteToCheck);
                                            }
                                            lock (GenericStatLockObject)
                                            {
                                                CrawlingDetailsObject.WebsitesLeftToCrawl = WebsitesRemainingToCrawl.Count;
                                            }
                                        }
                                    });

                                }
                                else
                                {
                                    // Without meta words the whole page is queued in one locked
                                    // AddRange.
                                    lock (WebsitesRemainingToCrawl)
                                    {
                                        WebsitesRemainingToCrawl.AddRange(GoogleScrape.ListOfWebsites);
                                    }
                                    lock (GenericStatLockObject)
                                    {
                                        CrawlingDetailsObject.WebsitesLeftToCrawl = WebsitesRemainingToCrawl.Count;
                                    }
                                }
                            }
                            #endregion

                            if (StoppedEarly)
                            {
                                break;
                            }
                        }

                        // Skipped after a cancel or the results limit, so the block and error
                        // counts and their log lines only cover queries that ended on
                        // GoogleScrape's flags.
                        if (!StoppedEarly)
                        {
                            if (GoogleScrape.IPBlocked) { CrawlingDetailsObject.GoogleBlocks++; }
                            if (GoogleScrape.ErrorHasOccured) { CrawlingDetailsObject.GoogleScrapeErrors++; }

                            if (GoogleScrape.NoMoreWebsitesToReturn)
                            {
                                Logger.AddToActivityLog("No more results from Google for " + keyword, "SearchQueryCrawl");
                            }

                            if (GoogleScrape.ErrorHasOccured)
                            {
                                Logger.AddToActivityLog("Error with keyword " + keyword + " page " + GoogleScrape.PageResultCounter + " on Google", "SearchQueryCrawl");
                            }
                        }

                        // Reached for every keyword, including ones stopped early, so each
                        // finished query moves both counters by one.
                        lock (SearchQueryLockObject)
                        {
                            SearchQueriesToCrawl--;
                        }
                        lock (SearchQueryLockObject)
                        {
                            SearchQueriesCrawled++;
                        }
                    }
                #endregion

                    // Set even after a cancel: each remaining keyword leaves its while loop at the
                    // first check, so the foreach still completes.
                    EndOfSearches = true;

                }, po.CancellationToken);

                // Starts ConcurrentWebsitesToCrawl workers at once, while the producer is still
                // fetching; with a setting of 0 none start and WaitAll on the empty array returns
                // straight away.
                for (int i = 0; i < Properties.Settings.Default.ConcurrentWebsitesToCrawl; i++)
                {
                    // LongRunning hints the scheduler to give each worker its own thread, since a
                    // worker loops and sleeps for the whole run.
                    var WorkerTask = Task.Factory.StartNew(() =>
                    {
                        // Set when the queue was found empty, so the next pass sleeps 500 ms
                        // before polling again.
                        var NoWebsitesAvailableToCrawl = false;
                        while (true)
                        {
                            string WebsiteToCheck = null;

                            // A cancel ends the worker between sites; a crawl already in progress
                            // receives the same token.
                            if (po.CancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            if (NoWebsitesAvailableToCrawl)
                            {
                                Thread.Sleep(500);
                            }

                            lock (WebsitesRemainingToCrawl)
                            {
                                // Empty list after the last query means this worker is done;
                                // the others may still be crawling their last sites.
                                if (WebsitesRemainingToCrawl.Count == 0 && EndOfSearches) 
                                {
                                    break; 
                                }

                                // The queue is empty but the producer is still running: continue
                                // releases the lock and retries after the sleep.
                                if (WebsitesRemainingToCrawl.Count == 0)
                                {
                                    NoWebsitesAvailableToCrawl = true;
                                    continue;
                                }

                                // Takes the oldest entry; RemoveAt(0) shifts the rest along, so
                                // sites are crawled in the order they were queued.
                                WebsiteToCheck = WebsitesRemainingToCrawl.First();
                                WebsitesRemainingToCrawl.RemoveAt(0);
                                NoWebsitesAvailableToCrawl = false;
                            }
                            lock (GenericStatLockObject)
                            {
                                CrawlingDetailsObject.WebsitesLeftToCrawl = WebsitesRemainingToCrawl.Count;
                            }
                            #region Check if we've already crawled this website
                            // A site listed by several queries is crawled once; the check and
                            // the add happen under one lock, as every worker uses this list.
                            lock (AlreadyCrawledDomains)
                            {
                                // A duplicate skips the crawl and the DomainsCurrentlyCrawling
                                // change and goes straight to the next queue entry.
                                if (AlreadyCrawledDomains.Contains(WebsiteToCheck)) continue;
                                else { AlreadyCrawledDomains.Add(WebsiteToCheck); }
                            }
                            #endregion

                            // Raised before and lowered after the blocking crawl call, so the
                            // label shows how many workers are inside DomainCrawler.
                            lock (GenericStatLockObject)
                            {
                                DomainsCurrentlyCrawling++;
                            }
                            
                            var DomainCrawler = new DomainCrawler();

                            // The worker takes no other site until this call returns; the monitor
                            // reads PagesCrawled, the pending expired domains and the other
                            // counters from the objects passed in.
                            DomainCrawler.StartCrawlOfDomain(WebsiteToCheck, CrawlingDetailsObject, CrawlingDataObject, po.CancellationToken);
                            lock (GenericStatLockObject)
                            {
                                DomainsCurrentlyCrawling--;
                            }
                        }
                    }, TaskCreationOptions.LongRunning);
                    WorkerTasks.Add(WorkerTask);
                }
                Task.WaitAll(WorkerTasks.ToArray());
                EndOfCheck = true;
            }, po.CancellationToken);

            // Monitor: wakes every 500 ms, copies the stats to the window, then checks whether to
            // stop.
            Task.Run(() => 
            {
                // basePagePerMinCount holds PagesCrawled at second 00 of each elapsed minute;
                // totalOverOneMin is the gain measured at second 59.
                DateTime WhenStarted = DateTime.UtcNow;
                var basePagePerMinCount = 0;
                var totalOverOneMin = 0;

                while (true)
                {
                    // An exception in a tick, including one raised inside the Invoke block, is
                    // swallowed by the empty catch and the loop carries on after the next sleep.
                    try
                    {
                        Thread.Sleep(500);
                        // Invoke runs the block synchronously on the UI thread, which WPF controls
                        // require; this task waits for it before checking the stop conditions.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var timeDifference = DateTime.UtcNow - WhenStarted;

                            // Each part is padded to two digits, so 1 h 5 min 7 s shows as
                            // 01:05:07; Days is not shown, so the hours wrap after 24.
                            var hour = timeDifference.Hours.ToString();
                            var min = timeDifference.Minutes.ToString();
                            var seconds = timeDifference.Seconds.ToString();

                            if (hour.Length == 1) hour = "0" + hour;
                            if (min.Length == 1) min = "0" + min;
                            if (seconds.Length == 1) seconds = "0" + seconds;

                            _MainWindow.SearchQueryCrawlCrawlDuration.Content = String.Format("Run duration: {0}:{1}:{2}", hour, min, seconds);

                            // With 1200 pages at second 00 and 1500 at second 59, the label shows
                            // 300.
                            if (seconds == "00")
                            {
                                basePagePerMinCount = CrawlingDetailsObject.PagesCrawled;
                            }

                            if (seconds == "59")
                            {
                                totalOverOneMin = (CrawlingDetailsObject.PagesCrawled - basePagePerMinCount);
                                _MainWindow.SearchQueryCrawledPerMinute.Content = "Pages crawled per minute: " + totalOverOneMin;
                            }

                            lock (CrawlingDetailsObject)
                            {
                                _MainWindow.SearchQueryCrawlCrawlPagesCrawled.Content = "Pages crawled: " + CrawlingDetailsObject.PagesCrawled;
                            }

                            _MainWindow.SearchQueryCrawlCrawlExternalDomainsFound.Content = "External domains found: " + CrawlingDataObject.ExternalWebsitesWeHaveChecked.Count;

                            lock (CrawlingDetailsObject)
                            {
                                #region Add any new website to DataGrid
                                // Pending domains get consecutive IDs from
                                // WebsiteDataGridIDCounter as they are added: with the counter at
                                // 4 and two pending, they get 5 and 6. The list is then cleared
                                // under the same lock, so each domain is added only once.
                                if (CrawlingDetailsObject.ExpiredDomainsToAddToDataGrid.Count > 0)
                                {
                                    foreach (var WebsiteToAdd in CrawlingDetailsObject.ExpiredDomainsToAddToDataGrid)
                                    {
                                        CrawlingDetailsObject.WebsiteDataGridIDCounter++;
                                        WebsiteToAdd.ID = CrawlingDetailsObject.WebsiteDataGridIDCounter;
                                        this._MainWindow.SearchQueryCrawlExpiredDomainsFound.Items.Add(WebsiteToAdd);
                                    }

                                    CrawlingDetailsObject.ExpiredDomainsToAddToDataGrid.Clear();
                                }
                                #endregion

                            }
                            lock (CrawlingDetailsObject)
                            {
                                _MainWindow.SearchQueryCrawlCrawlExpiredDomainsFound.Content = "Expired domains found: " + CrawlingDetailsObject.ExpiredDomainsFound;
                            }
                            lock (SearchQueryLockObject)
                            {
                                _MainWindow.SearchQueryCrawlCrawlQueriesLeftToCrawl.Content = "Queries left to search: " + SearchQueriesToCrawl;
                            }

                            lock (CrawlingDetailsObject)
                            {
                                _MainWindow.SearchQueryCrawlCrawlWebsitesBlockingCrawl.Content = "Websites blocking crawl: " + CrawlingDetailsObject.WebsitesBlockingCrawls;
                            }

                            lock (CrawlingDetailsObject)
                            {
                                _MainWindow.SearchQueryCrawlCrawlWebsitesCrawled.Content = "Websites crawled: " + CrawlingDetailsObject.WebsiteCrawled;
                            }

                            lock (CrawlingDetailsObject)
                            {
                                _MainWindow.SearchQueryCrawlCrawlWebsitesToCrawl.Content = "Websites to crawl: " + CrawlingDetailsObject.WebsitesLeftToCrawl;
                            }

                            lock (CrawlingDetailsObject)
                            {
                                _MainWindow.SearchQueryCrawlCrawlWebsitesCurrentlyCrawling.Content = "Websites crawling: " + DomainsCurrentlyCrawling;
                            }

                            // Blocked over sent Google requests, for example 3/40.
                            _MainWindow.SearchQueryCrawlQueriesBlocked.Content = "Search queries blocked: " + BlockedSearchQueries + "/" + SearchQueriesSent;

                        });

                        // Checked after the UI update, so the final tick still refreshes the
                        // labels before the GUI is re-enabled.
                        if (po.CancellationToken.IsCancellationRequested)
                        {
                            Logger.AddToActivityLog("Tasks stopped by user", "SearchQueryCrawl");
                            GUIManager.EnableGUIForSearchQueryCrawl(_MainWindow);
                            break;
                        }

                        // Without a cancel, the loop ends only after the outer task has seen every
                        // worker finish.
                        if (EndOfCheck)
                        {
                            Logger.AddToActivityLog("Crawl complete.", "SearchQueryCrawl");
                            GUIManager.EnableGUIForSearchQueryCrawl(_MainWindow);
                            break;
                        }
                    }
                    catch { }
                }

            }, po.CancellationToken);

        }
    }
}
