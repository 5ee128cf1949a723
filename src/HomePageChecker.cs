using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using HtmlAgilityPack;

namespace Expired_Domain_Finder
{
    /// <summary>
    /// Checks a site's home page for words. It keeps no state between calls, so one instance
    /// serves many threads at once.
    /// </summary>
    public class HomePageChecker
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// True when one of the words occurs, ignoring case, in the home page's title or in the
        /// content of one of its meta tags; false otherwise and on any failure.
        /// </summary>
        public bool DoCheck(string website, string[] words)
        {
            try
            {
                HtmlDocument HomePage = new HtmlDocument();
                HomePage.LoadHtml(Client.GetStringAsync(website).Result);
                List<string> TextsToSearch = new List<string>();
                HtmlNode Title = HomePage.DocumentNode.SelectSingleNode("//title");
                if (Title != null)
                {
                    TextsToSearch.Add(HtmlEntity.DeEntitize(Title.InnerText));
                }
                HtmlNodeCollection MetaTags = HomePage.DocumentNode.SelectNodes("//meta[@content]");
                if (MetaTags != null)
                {
                    TextsToSearch.AddRange(MetaTags.Select(MetaTag => HtmlEntity.DeEntitize(MetaTag.GetAttributeValue("content", ""))));
                }
                return words.Select(Word => Word.Trim()).Any(Word => Word.Length > 0 && TextsToSearch.Any(Text => Text.IndexOf(Word, StringComparison.OrdinalIgnoreCase) >= 0));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
