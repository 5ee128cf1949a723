using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Expired_Domain_Finder
{
    /// <summary>
    /// Looks domains up in the Majestic Million list, majestic_million.csv in the program's
    /// folder. The file is read once, on first use, into a set that all threads share.
    /// </summary>
    public static class MajesticMillionCheck
    {
        private static readonly Lazy<HashSet<string>> TopMillionDomains = new Lazy<HashSet<string>>(LoadTopMillionDomains);

        /// <summary>
        /// True when the domain, a leading "www." removed, is in the list's Domain column.
        /// </summary>
        public static bool IsDomainInTopMillion(string domain)
        {
            return TopMillionDomains.Value.Contains(Checker.WithoutWww(domain));
        }

        /// <summary>
        /// Reads the Domain column (the third) of every row below the header. A missing or
        /// unreadable file gives an empty list, so that the crawl goes on.
        /// </summary>
        private static HashSet<string> LoadTopMillionDomains()
        {
            HashSet<string> Domains = new HashSet<string>();
            try
            {
                string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "majestic_million.csv");
                foreach (string Line in File.ReadLines(FilePath).Skip(1))
                {
                    string[] Columns = Line.Split(',');
                    if (Columns.Length > 2)
                    {
                        Domains.Add(Columns[2].Trim().ToLowerInvariant());
                    }
                }
            }
            catch (Exception) { }
            return Domains;
        }
    }
}
