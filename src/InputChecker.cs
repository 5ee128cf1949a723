using System;
using System.Linq;

namespace Expired_Domain_Finder
{
    /// <summary>
    /// Cleans and validates what the user typed before a crawl starts.
    /// </summary>
    public static class InputChecker
    {
        /// <summary>
        /// Trims each line and drops blank lines and repeats.
        /// </summary>
        public static string[] CleanWebsiteList(string[] lines)
        {
            return lines.Select(Line => Line.Trim()).Where(Line => Line.Length > 0).Distinct().ToArray();
        }

        /// <summary>
        /// False for an empty list, or when an entry, with "http://" in front where it names no
        /// scheme, is not an absolute http or https address with a host.
        /// </summary>
        public static bool CheckInputDomainsAreValid(string[] sites)
        {
            if (sites.Length == 0)
            {
                return false;
            }
            foreach (string Site in sites)
            {
                Uri SiteAddress;
                if (!Uri.TryCreate(Site.Contains("://") ? Site : "http://" + Site, UriKind.Absolute, out SiteAddress) || (SiteAddress.Scheme != Uri.UriSchemeHttp && SiteAddress.Scheme != Uri.UriSchemeHttps) || SiteAddress.Host.Length == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// False when no search query has been typed.
        /// </summary>
        public static bool CheckSearchQueriesAreEntered(string text)
        {
            return !string.IsNullOrWhiteSpace(text);
        }
    }
}
