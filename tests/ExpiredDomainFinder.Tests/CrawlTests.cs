/*
 * Runs DomainCrawler the way the website-list crawl does, against small sites served by
 * LocalServer on loopback. The registrar endpoint rejects requests without the test key and
 * reports every domain as available except taken-one.invalid. Each test adjusts settings, runs
 * Crawl and then checks the counters and found domains on the returned CrawlingDetailsObject.
 * Properties.Settings.Default is global state: the constructor points it at the registrar, tests
 * change more values, and Dispose reloads it. The assembly attribute turns off parallel test runs
 * so that no two tests share those settings at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Expired_Domain_Finder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExpiredDomainFinder.Tests
{
    /// <summary>
    /// Crawls of small sites served on 127.0.0.1, through DomainCrawler as the website-list crawl
    /// runs it, with the registrar and Moz answered by local endpoints.
    /// </summary>
    public class CrawlTests : IDisposable
    {
        /// <summary>
        /// Returns 401 unless the Authorization header is exactly "sso-key test-key"; otherwise
        /// returns JSON whose available value is true for every domain except taken-one.invalid,
        /// with the lowered bool giving JSON's true or false.
        /// </summary>
        private readonly LocalServer Registrar = new LocalServer((Request, Body) =>
            Request.Headers["Authorization"] != "sso-key test-key" ? Tuple.Create(401, "")
            : Tuple.Create(200, "{\"available\": " + (Request.QueryString["domain"] != "taken-one.invalid").ToString().ToLower() + "}"));

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own registrar server
        /// and these two settings set afresh.
        /// </summary>
        public CrawlTests()
        {
            // The server reads the domain from the domain query value, so the URL ends with that
            // parameter open.
            Expired_Domain_Finder.Properties.Settings.Default.RegistrarAPIURL = Registrar.Address + "/available?domain=";
            Expired_Domain_Finder.Properties.Settings.Default.RegistrarAPIKey = "test-key";
        }

        public void Dispose()
        {
            Registrar.Dispose();
            // Reload throws away the values the test set in memory, so changes such as
            // CrawlerBlockThreshold do not carry into the next test.
            Expired_Domain_Finder.Properties.Settings.Default.Reload();
        }

        /// <summary>
        /// Runs one site's crawl as WebsiteListStartCrawl does, stopped after 30 seconds at most.
        /// </summary>
        private static CrawlingDetailsObject Crawl(string Site)
        {
            // A new CrawlingDataObject for each call keeps crawl data from being shared between
            // tests; the token source cancels on its own after 30 seconds.
            CrawlingDetailsObject Details = new CrawlingDetailsObject { CrawlType = "WebsiteListCrawl" };
            new DomainCrawler().StartCrawlOfDomain(Site, Details, new CrawlingDataObject(), new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            return Details;
        }

        [Fact]
        public void WebsiteListCrawlFindsOnlyTheDeadDomainThatCanBeBought()
        {
            File.Delete("results.txt");
            using (LocalServer Site = new LocalServer(LocalServer.Pages(new Dictionary<string, string>
            {
                ["/"] = "<a href='/about'>About</a><a href='/contact#team'>Team</a><a href='https://www.google.com/'>Google</a>",
                ["/about"] = "<a href='http://expired-one.invalid/page'>x</a><a href='http://localhost/'>l</a><a href='http://www.taken-one.invalid/'>t</a><a href='/contact'>c</a>",
                ["/contact"] = "<p>No links</p>",
            })))
            {
                // The padding and the blank entry are removed by cleaning, so Single finds exactly
                // the server address.
                string[] Sites = InputChecker.CleanWebsiteList(new[] { " " + Site.Address + " ", "" });
                Assert.True(InputChecker.CheckInputDomainsAreValid(Sites));
                CrawlingDetailsObject Details = Crawl(Sites.Single());

                Assert.Equal(3, Details.PagesCrawled);
                Assert.Equal(2, Details.RegistrarRequests);
                Assert.Equal(0, Details.RegistrarErrors);
                Assert.Equal(1, Details.WebsiteCrawled);
                ExpiredDomain Found = Assert.Single(Details.ExpiredDomainsToAddToDataGrid);
                // Without Moz, DA and PA stay "?".
                Assert.Equal(new[] { "expired-one.invalid", "?", "?" }, new[] { Found.DomainName, Found.DA, Found.PA });
                Assert.Equal(new[] { "expired-one.invalid" }, File.ReadAllLines("results.txt"));
            }
        }

        [Fact]
        public void SiteThatBlocksTheCrawlerCountsOnce()
        {
            // Three links all answer 403, which passes a threshold of 2, yet the site must add
            // only 1 to WebsitesBlockingCrawls.
            Expired_Domain_Finder.Properties.Settings.Default.CrawlerBlockThreshold = 2;
            Expired_Domain_Finder.Properties.Settings.Default.ConcurrentThreadsPerWebsiteCrawl = 1;
            using (LocalServer Site = new LocalServer((Request, Body) => Request.Url.AbsolutePath == "/" ? Tuple.Create(200, "<a href='/a'>a</a><a href='/b'>b</a><a href='/c'>c</a>") : Tuple.Create(403, "")))
            {
                Assert.Equal(1, Crawl(Site.Address).WebsitesBlockingCrawls);
            }
        }

        [Fact]
        public void PageLimitStopsTheCrawlAtItsCount()
        {
            Expired_Domain_Finder.Properties.Settings.Default.CrawlerLimitPagesToCrawlCount = 2;
            // Every page links to four more pages, so only the limit of 2 can end the crawl at 2
            // pages.
            using (LocalServer Site = new LocalServer((Request, Body) => Tuple.Create(200, "<a href='/p1'>1</a><a href='/p2'>2</a><a href='/p3'>3</a><a href='/p4'>4</a>")))
            {
                Assert.Equal(2, Crawl(Site.Address).PagesCrawled);
            }
        }

        [Fact]
        public void FailingRegistrarCountsAnErrorAndFindsNothing()
        {
            // The registrar answers 401 to this key, so the one outside domain gives 1 registrar
            // error and no find.
            Expired_Domain_Finder.Properties.Settings.Default.RegistrarAPIKey = "wrong-key";
            using (LocalServer Site = new LocalServer(LocalServer.Pages(new Dictionary<string, string> { ["/"] = "<a href='http://expired-two.invalid/'>x</a>" })))
            {
                CrawlingDetailsObject Details = Crawl(Site.Address);
                Assert.Equal(1, Details.RegistrarErrors);
                Assert.Equal(0, Details.ExpiredDomainsFound);
                Assert.Empty(Details.ExpiredDomainsToAddToDataGrid);
            }
        }

        [Fact]
        public void MozGivesDaAndPaToFoundDomainsAndFailureLeavesQuestionMarks()
        {
            Expired_Domain_Finder.Properties.Settings.Default.UseMoz = true;
            Expired_Domain_Finder.Properties.Settings.Default.MozAccessID = "id";
            Expired_Domain_Finder.Properties.Settings.Default.MozSecretKey = "secret";
            // Returns 200 only for the expected Authorization header together with a body naming
            // just moz-found.invalid; any other request, including the one for
            // moz-failing.invalid, gets 500.
            using (LocalServer Moz = new LocalServer((Request, Body) =>
                Request.Headers["Authorization"] == "Basic aWQ6c2VjcmV0" && Body == "{\"targets\":[\"moz-found.invalid\"]}"
                ? Tuple.Create(200, "{\"results\": [{\"domain_authority\": 7, \"page_authority\": 45.126}]}") : Tuple.Create(500, "")))
            using (LocalServer Site = new LocalServer(LocalServer.Pages(new Dictionary<string, string> { ["/"] = "<a href='http://moz-found.invalid/'>x</a><a href='http://moz-failing.invalid/'>y</a>" })))
            {
                // The Moz address is only known once its server has started, so the URL is set
                // inside the using block.
                Expired_Domain_Finder.Properties.Settings.Default.MozAPIURL = Moz.Address + "/v2/url_metrics";
                Dictionary<string, ExpiredDomain> Found = Crawl(Site.Address).ExpiredDomainsToAddToDataGrid.ToDictionary(Domain => Domain.DomainName);

                // 7 becomes "07" through the leading-zero padding, and 45.126 is expected to round
                // to "45.13".
                Assert.Equal(new[] { "07", "45.13" }, new[] { Found["moz-found.invalid"].DA, Found["moz-found.invalid"].PA });
                Assert.Equal(new[] { "?", "?" }, new[] { Found["moz-failing.invalid"].DA, Found["moz-failing.invalid"].PA });
            }
        }
    }
}
