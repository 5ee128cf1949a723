using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;

namespace Expired_Domain_Finder
{
    /// <summary>
    /// The checks that a crawl runs: downloading a page for its links, whether a domain resolves,
    /// and whether the registrar says it can be bought. None of them throws; failures come back
    /// through the result's flags and the run's counters.
    /// </summary>
    public class Checker
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Downloads the page and sorts its http and https links: those on the site's own host
        /// (a leading "www." ignored) are pages to crawl, any other host is an external domain.
        /// An answer of 403, 429 or 503 marks the crawler as blocked; any other failure as an error.
        /// </summary>
        public async Task<URLCheckResultObject> PerformCheckOnURL(URLsToCheckObject url)
        {
            URLCheckResultObject Result = new URLCheckResultObject { URLAddress = url.URLAddress, Host = url.Host };
            try
            {
                using (HttpResponseMessage Response = await Client.GetAsync(url.URLAddress))
                {
                    int StatusCode = (int)Response.StatusCode;
                    if (StatusCode == 403 || StatusCode == 429 || StatusCode == 503)
                    {
                        Result.CrawlerBlocked = true;
                        return Result;
                    }
                    if (!Response.IsSuccessStatusCode)
                    {
                        Result.didErrorOccur = true;
                        return Result;
                    }
                    HtmlDocument Page = new HtmlDocument();
                    Page.LoadHtml(await Response.Content.ReadAsStringAsync());
                    HtmlNodeCollection Anchors = Page.DocumentNode.SelectNodes("//a[@href]");
                    if (Anchors == null)
                    {
                        return Result;
                    }
                    string SiteHost = WithoutWww(url.Host);
                    foreach (HtmlNode Anchor in Anchors)
                    {
                        Uri Link;
                        if (!Uri.TryCreate(Response.RequestMessage.RequestUri, HtmlEntity.DeEntitize(Anchor.GetAttributeValue("href", "")), out Link) || (Link.Scheme != Uri.UriSchemeHttp && Link.Scheme != Uri.UriSchemeHttps))
                        {
                            continue;
                        }
                        string LinkHost = WithoutWww(Link.Host);
                        if (LinkHost == SiteHost)
                        {
                            Result.NewListOfURLsToCheck.Add(new LinkObject { sourceURL = url.URLAddress, destinationURL = Link.GetLeftPart(UriPartial.Query), anchorText = HtmlEntity.DeEntitize(Anchor.InnerText).Trim() });
                        }
                        else if (!Result.ListOfExternalDomainsFromURL.Contains(LinkHost))
                        {
                            Result.ListOfExternalDomainsFromURL.Add(LinkHost);
                        }
                    }
                }
            }
            catch (Exception)
            {
                Result.didErrorOccur = true;
            }
            return Result;
        }

        /// <summary>
        /// True when DNS resolves the domain to an address; a failed lookup is false.
        /// </summary>
        public bool isDomainLive(string domain)
        {
            try
            {
                return Dns.GetHostAddresses(domain).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the registrar's availability API whether the domain can be bought. Each request
        /// and each failure is counted on the run's details; a failure answers false.
        /// </summary>
        public bool CanWeBuyDomain(string domain, CrawlingDetailsObject details)
        {
            lock (details)
            {
                details.RegistrarRequests++;
            }
            try
            {
                using (HttpRequestMessage Request = new HttpRequestMessage(HttpMethod.Get, Properties.Settings.Default.RegistrarAPIURL + domain))
                {
                    Request.Headers.TryAddWithoutValidation("Authorization", "sso-key " + Properties.Settings.Default.RegistrarAPIKey);
                    using (HttpResponseMessage Response = Client.SendAsync(Request).Result)
                    {
                        if (Response.IsSuccessStatusCode)
                        {
                            return (bool)JObject.Parse(Response.Content.ReadAsStringAsync().Result)["available"];
                        }
                    }
                }
            }
            catch (Exception) { }
            lock (details)
            {
                details.RegistrarErrors++;
            }
            return false;
        }

        /// <summary>
        /// The host in lower case, without a leading "www.".
        /// </summary>
        internal static string WithoutWww(string host)
        {
            host = host.ToLowerInvariant();
            return host.StartsWith("www.") ? host.Substring(4) : host;
        }
    }
}
