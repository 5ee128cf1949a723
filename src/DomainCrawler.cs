/*
 * Crawls one website with a pool of worker tasks that share a FIFO queue of same-site URLs, and
 * tests each external domain the pages link to for whether it can be bought. Workers take URLs and
 * fetch them through Checker. They queue newly seen links, test each external domain once per run
 * and push hits into the shared CrawlingDetailsObject for the GUI. The calling thread polls shared
 * counters every 100 ms. It sets KillThreads when all queued pages are done, the site blocks the
 * crawler, the page limit is hit or cancellation is requested.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Expired_Domain_Finder
{
    class DomainCrawler
    {
        public bool CrawlRunning = true;

        /// <summary>
        /// Blocks the caller until this site's crawl ends and then increments WebsiteCrawled. An
        /// exception thrown on this thread, such as one from a malformed address, is swallowed, so
        /// the method returns without that increment. The locals below are captured by every worker
        /// lambda, so the site's workers share them.
        /// </summary>
        public void StartCrawlOfDomain(string DomainToCrawl, CrawlingDetailsObject CrawlingDetailsObject, CrawlingDataObject CrawlingDataObject, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                ConcurrentBag<string> URLsWeKnowAbout = new ConcurrentBag<string>();
                if (!DomainToCrawl.ToLower().StartsWith("http://") & !DomainToCrawl.ToLower().StartsWith("https://"))
                {
                    DomainToCrawl = "http://" + DomainToCrawl;
                }

                Uri HomePageUrl = new Uri(DomainToCrawl);
                // This host is stored with every URL queued for this crawl, including links found
                // later.
                string host = HomePageUrl.Host;
                // Only the polling loop below sets this flag. Workers read it at the top of each
                // pass, so a worker finishes the page it already holds before it returns.
                bool KillThreads = false;
                int BlockCounter = 0;
                // Starts at 1 for the home page queued below and grows with each new link.
                // UrlsProcessed grows as each page finishes, so the two being equal means the
                // queue is drained and no page is in flight.
                int UrlsToProcess = 1;
                int UrlsProcessed = 0;
                // Makes WebsitesBlockingCrawls count this site once, even when several workers
                // cross the block threshold.
                bool BlockManaged = false;
                object UrlsProcessedLockObject = new object();
                object UrlsToProcessLockObject = new object();
                bool CrawlerBlocked = false;

                List<System.Threading.Tasks.Task> tasks = new List<System.Threading.Tasks.Task>();
                List<URLsToCheckObject> URLsToCheck = new List<URLsToCheckObject>();
                URLsToCheck.Add(new URLsToCheckObject { URLAddress = DomainToCrawl, Host = host });

                // Starts one long-running task per configured thread. The method never awaits
                // these tasks; the polling loop below decides when the site is done.
                for (int i = 0; i < Expired_Domain_Finder.Properties.Settings.Default.ConcurrentThreadsPerWebsiteCrawl; i++)
                {
                    System.Threading.Tasks.Task t = System.Threading.Tasks.Task.Factory.StartNew(async () =>
                    {
                        // After finding the queue empty, a worker sleeps 500 ms before looking
                        // again, because other workers may still add links from the pages they are
                        // fetching.
                        bool SleepForNewUrls = false;
                        while (true)
                        {
                            URLsToCheckObject URLCheckObject = null;
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            if (SleepForNewUrls)
                            {
                                System.Threading.Thread.Sleep(500);
                            }
                            if (KillThreads == true)
                            {
                                return;
                            }
                            lock (URLsToCheck)
                            {
                                if (URLsToCheck.Count == 0)
                                {
                                    SleepForNewUrls = true;
                                    continue;
                                }
                                // Takes the oldest entry, so pages are visited in the order their
                                // links were found.
                                URLCheckObject = URLsToCheck.First();
                                URLsToCheck.RemoveAt(0);
                                SleepForNewUrls = false;
                            }

                            Checker Checker = new Checker();
                            if (Properties.Settings.Default.RememberShowWebsiteBeingCrawled)
                            {
                                Logger.AddToActivityLog("Checking " + URLCheckObject.URLAddress + "....", CrawlingDetailsObject.CrawlType);
                            }
                            // Counted before the fetch, so a page whose fetch fails still adds to
                            // PagesCrawled.
                            lock (CrawlingDetailsObject)
                            {
                                CrawlingDetailsObject.PagesCrawled++;
                            }
                            URLCheckResultObject UrlCheckResult = await Checker.PerformCheckOnURL(URLCheckObject);
                            // BlockCounter counts blocked results in a row across all of the
                            // site's workers, and any unblocked result resets it. For example,
                            // blocked, blocked, ok, blocked leaves it at 1.
                            if (UrlCheckResult.CrawlerBlocked)
                            {
                                System.Threading.Interlocked.Increment(ref BlockCounter);
                            } else
                            {
                                System.Threading.Interlocked.Exchange(ref BlockCounter, 0);
                            }
                            
                            if (UrlCheckResult.NewListOfURLsToCheck != null)
                            {
                                foreach (LinkObject URLCheck in UrlCheckResult.NewListOfURLsToCheck)
                                {
                                    // A URL already seen is skipped, so each page is queued at
                                    // most once per site; the check and the add happen under one
                                    // lock, as the site's workers share the bag.
                                    lock (URLsWeKnowAbout)
                                    {
                                        if (URLsWeKnowAbout.Contains(URLCheck.destinationURL))
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            URLsWeKnowAbout.Add(URLCheck.destinationURL);
                                        }
                                    }
                                    // Every new link raises UrlsToProcess, even one the page limit
                                    // then drops. With a limit of 50 and the home page counted as
                                    // 1, the first 49 new links are queued, and the 50th raises
                                    // the count to 51 and is dropped. The crawl then ends through
                                    // the limit check in the polling loop.
                                    lock (UrlsToProcessLockObject)
                                    {
                                        UrlsToProcess++;
                                    }
                                    lock (UrlsToProcessLockObject)
                                    {
                                        if (!Properties.Settings.Default.CrawlerLimitPagesToCrawl || UrlsToProcess <= Properties.Settings.Default.CrawlerLimitPagesToCrawlCount)
                                        {
                                            lock (URLsToCheck)
                                            {
                                                URLsToCheck.Add(new URLsToCheckObject { URLAddress = URLCheck.destinationURL, Host = host });
                                            }
                                        }
                                    }
                                }
                            }
                            if (UrlCheckResult.ListOfExternalDomainsFromURL != null)
                            {
                                foreach (string ExternalDomainFromURLCheck in UrlCheckResult.ListOfExternalDomainsFromURL)
                                {
                                    // Only endless crawls feed external domains back in for
                                    // crawling. Each domain enters ExternalWebsitesWeNeedToCrawl
                                    // once per run, and domains IsDomainInTopMillion reports can
                                    // be skipped through a setting.
                                    if (CrawlingDetailsObject.CrawlType == "EndlessCrawl")
                                    {
                                        if (Expired_Domain_Finder.Properties.Settings.Default.EndlessCrawlSkipIfInMajesticMillion && MajesticMillionCheck.IsDomainInTopMillion(ExternalDomainFromURLCheck))
                                        {
                                            continue;
                                        }
                                        lock (CrawlingDataObject.ExternalWebsitesHaveAlreadyCrawled)
                                        {
                                            if (!CrawlingDataObject.ExternalWebsitesHaveAlreadyCrawled.Contains(ExternalDomainFromURLCheck))
                                            {
                                                CrawlingDataObject.ExternalWebsitesHaveAlreadyCrawled.Add(ExternalDomainFromURLCheck);
                                                CrawlingDataObject.ExternalWebsitesWeNeedToCrawl.Add(ExternalDomainFromURLCheck);
                                            }
                                        }

                                    }
                                    // Each external domain is checked only once across the whole
                                    // run, however many sites link to it; the check and the add
                                    // happen under one lock, as every worker and site shares the bag.
                                    bool AlreadyChecked;
                                    lock (CrawlingDataObject.ExternalWebsitesWeHaveChecked)
                                    {
                                        AlreadyChecked = CrawlingDataObject.ExternalWebsitesWeHaveChecked.Contains(ExternalDomainFromURLCheck);
                                        if (!AlreadyChecked) { CrawlingDataObject.ExternalWebsitesWeHaveChecked.Add(ExternalDomainFromURLCheck); }
                                    }
                                    if (AlreadyChecked)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        // The && operator short-circuits: isDomainLive runs only
                                        // for domains outside the top-million list, and
                                        // CanWeBuyDomain runs only for domains that isDomainLive
                                        // reports as not live. A domain counts as a hit only when
                                        // all three tests agree.
                                        if (!MajesticMillionCheck.IsDomainInTopMillion(ExternalDomainFromURLCheck) && !Checker.isDomainLive(ExternalDomainFromURLCheck) && Checker.CanWeBuyDomain(ExternalDomainFromURLCheck, CrawlingDetailsObject))
                                        {
                                            // The lock also keeps appends to results.txt from
                                            // different workers apart. A failed write is ignored,
                                            // and the hit is still counted.
                                            lock (CrawlingDetailsObject)
                                            {
                                                try
                                                {
                                                    if (Expired_Domain_Finder.Properties.Settings.Default.RememberWriteResultsIntoResultsTxtfile)
                                                    {
                                                        System.IO.File.AppendAllText("results.txt", ExternalDomainFromURLCheck + Environment.NewLine);
                                                    }
                                                }
                                                catch (Exception) { }
                                                CrawlingDetailsObject.ExpiredDomainsFound++;
                                            }

                                            // "?" remains when UseMoz is off, when the request
                                            // errors or when no returned entry matches.
                                            string DA = "?";
                                            string PA = "?";
                                            if (Expired_Domain_Finder.Properties.Settings.Default.UseMoz)
                                            {
                                                MozConnectionManager.CanWeSentRequestYet();
                                                MozChecker MozChecker = new MozChecker();
                                                MozStatsObjectBulk result = MozChecker.GetStatsForUrlsBatchRequest(new List<string> { ExternalDomainFromURLCheck });
                                                if (result.error == false && result.MozStatList.Count > 0)
                                                {
                                                    foreach (MozStats mozStats in result.MozStatList)
                                                    {
                                                        // An entry matches when the domain text contains its
                                                        // URL, and if several match, the last one wins.
                                                        // Values are rounded to two places before
                                                        // Helpers.AddLeadingZero, so 34.567 becomes "34.57".
                                                        if (ExternalDomainFromURLCheck.Contains(mozStats.URL))
                                                        {
                                                            PA = Helpers.AddLeadingZero(Math.Round(mozStats.PA, 2).ToString());
                                                            DA = Helpers.AddLeadingZero(Math.Round(mozStats.DA, 2).ToString());
                                                        }
                                                    }
                                                }
                                            }
                                            
                                            // Hits wait in this list until the GUI loop drains it
                                            // under the same lock.
                                            lock (CrawlingDetailsObject)
                                            {
                                                CrawlingDetailsObject.ExpiredDomainsToAddToDataGrid.Add(new ExpiredDomain { DomainName = ExternalDomainFromURLCheck, DA = DA, PA = PA });
                                            }
                                        }
                                    }
                                    
                                }
                            }

                            // Once the consecutive-block count reaches CrawlerBlockThreshold, the
                            // site is counted as blocking, and CrawlerBlocked tells the polling
                            // loop to stop.
                            if (BlockCounter >= Expired_Domain_Finder.Properties.Settings.Default.CrawlerBlockThreshold && !BlockManaged)
                            {
                                lock (CrawlingDetailsObject)
                                {
                                    CrawlingDetailsObject.WebsitesBlockingCrawls++;
                                    BlockManaged = true;
                                }
                                CrawlerBlocked = true;
                            }

                            // Incremented only after this page's links have been added to
                            // UrlsToProcess. The two counters therefore cannot meet while a
                            // finished page still has uncounted children.
                            lock (UrlsProcessedLockObject)
                            {
                                UrlsProcessed++;
                            }
                        }
                    }, System.Threading.Tasks.TaskCreationOptions.LongRunning);
                    tasks.Add(t);
                }
                // Polls every 100 ms, and every exit sets KillThreads so that workers stop at
                // their next pass.
                while (true)
                {
                    lock (UrlsProcessedLockObject)
                    {
                        if ((UrlsProcessed == UrlsToProcess) | CrawlerBlocked)
                        {
                            KillThreads = true;
                            break;
                        }
                    }
                    // With the limit on, this check also ends the crawl when dropped links keep
                    // UrlsToProcess above UrlsProcessed.
                    if (Properties.Settings.Default.CrawlerLimitPagesToCrawl)
                    {
                        if (UrlsProcessed >= Properties.Settings.Default.CrawlerLimitPagesToCrawlCount)
                        {
                            KillThreads = true;
                            break;
                        }
                    }
                    if (cancellationToken.IsCancellationRequested)
                    {
                        KillThreads = true;
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                // Counted however the crawl ended, including a block or a cancellation.
                lock (CrawlingDetailsObject)
                {
                    CrawlingDetailsObject.WebsiteCrawled++;
                }
            }
            catch { }
        }
    }
}
