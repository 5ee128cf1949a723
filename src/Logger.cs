using System;
using System.Windows;
using System.Windows.Controls;

namespace Expired_Domain_Finder
{
    /// <summary>
    /// Writes lines to the activity log of a crawl's tab.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Appends the message as a line to the log of the tab whose crawl type it is
        /// ("WebsiteListCrawl" or "SearchQueryCrawl"). Worker threads call this, so the change
        /// goes through the Dispatcher.
        /// </summary>
        public static void AddToActivityLog(string message, string crawlType)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainWindow MainWindow = (MainWindow)Application.Current.MainWindow;
                TextBox ActivityLog = crawlType == "SearchQueryCrawl" ? MainWindow.SearchQueryCrawlActivityLog : MainWindow.WebsiteListCrawlActivityLog;
                ActivityLog.AppendText(message + Environment.NewLine);
                ActivityLog.ScrollToEnd();
            });
        }
    }
}
