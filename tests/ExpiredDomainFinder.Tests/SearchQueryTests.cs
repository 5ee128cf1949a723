/*
 * Tests GoogleScrape against a LocalServer that stands in for the search URL, calling
 * GoogleStartGrab in a loop as a caller would until it reports no more sites or an error. Another
 * test checks that a 429 answer marks the scrape as blocked. HomePageChecker is tested against one
 * home page for which keywords count as matches. Tests set GoogleSearchURL themselves, and Dispose
 * reloads settings.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Expired_Domain_Finder;
using Xunit;

namespace ExpiredDomainFinder.Tests
{
    /// <summary>
    /// The search-query crawl's sources: result pages and home pages served on 127.0.0.1.
    /// </summary>
    public class SearchQueryTests : IDisposable
    {
        public void Dispose()
        {
            Expired_Domain_Finder.Properties.Settings.Default.Reload();
        }

        [Fact]
        public void PagingThroughResultsGivesEachSiteOnceThenNoMore()
        {
            // Result pages are keyed by the start value; any request that does not match gets the
            // no-results page.
            Dictionary<string, string> PagesByStart = new Dictionary<string, string>
            {
                ["0"] = "<a href='/url?q=http://alpha.test/page%3Fa%3D1&amp;sa=U'>Alpha</a><a href='http://beta.test:8080/x'>Beta</a>"
                    + "<a href='https://alpha.test/other'>Alpha again</a><a href='/search?q=garden+tools&amp;start=100'>Next</a>",
                ["100"] = "<a href='http://www.gamma.test/'>Gamma</a><a href='mailto:someone@delta.test'>Mail</a>",
            };
            using (LocalServer Search = new LocalServer((Request, Body) =>
                Request.Url.AbsolutePath == "/search" && Request.QueryString["q"] == "garden tools" && Request.QueryString["num"] == "100" && PagesByStart.ContainsKey(Request.QueryString["start"])
                ? Tuple.Create(200, PagesByStart[Request.QueryString["start"]]) : Tuple.Create(200, "<p>No results</p>")))
            {
                Expired_Domain_Finder.Properties.Settings.Default.GoogleSearchURL = Search.Address + "/search";
                GoogleScrape GoogleScrape = new GoogleScrape { keyword = "garden tools" };
                List<string> Sites = new List<string>();
                // The cap of five pages stops the loop if the scrape never reports an end.
                while (!GoogleScrape.NoMoreWebsitesToReturn && !GoogleScrape.ErrorHasOccured && GoogleScrape.PageResultCounter < 5)
                {
                    GoogleScrape.GoogleStartGrab(new CancellationTokenSource());
                    Sites.AddRange(GoogleScrape.ListOfWebsites);
                }

                Assert.Equal(new[] { "http://alpha.test", "http://beta.test:8080", "https://alpha.test", "http://www.gamma.test" }, Sites);
                Assert.True(GoogleScrape.NoMoreWebsitesToReturn);
                Assert.False(GoogleScrape.ErrorHasOccured);
                // Three grabs: start 0, start 100, then one that gets the no-results page and ends
                // paging.
                Assert.Equal(3, GoogleScrape.PageResultCounter);
            }
        }

        [Fact]
        public void TooManyRequestsAnswerMeansBlocked()
        {
            // Every request gets 429, which must set both IPBlocked and ErrorHasOccured.
            using (LocalServer Search = new LocalServer((Request, Body) => Tuple.Create(429, "")))
            {
                Expired_Domain_Finder.Properties.Settings.Default.GoogleSearchURL = Search.Address + "/search";
                GoogleScrape GoogleScrape = new GoogleScrape { keyword = "garden" };
                GoogleScrape.GoogleStartGrab(new CancellationTokenSource());
                Assert.True(GoogleScrape.IPBlocked);
                Assert.True(GoogleScrape.ErrorHasOccured);
            }
        }

        [Fact]
        public void HomePageCheckerReadsTitleAndMetaTagsOnly()
        {
            using (LocalServer Site = new LocalServer((Request, Body) => Tuple.Create(200,
                "<html><head><title>Garden Tools</title><meta name='description' content='Fresh compost'></head><body>Secret words</body></html>")))
            {
                HomePageChecker HomePageChecker = new HomePageChecker();
                // Matching ignores case, any one keyword in the list is enough, and only the title
                // and meta description count, so "secret" from the body does not match.
                Assert.True(HomePageChecker.DoCheck(Site.Address, new[] { "GARDEN" }));
                Assert.True(HomePageChecker.DoCheck(Site.Address, new[] { "nothing", "compost" }));
                Assert.False(HomePageChecker.DoCheck(Site.Address, new[] { "secret" }));
            }
        }
    }
}
