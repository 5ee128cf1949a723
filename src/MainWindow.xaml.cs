using System.Windows;
using MahApps.Metro.Controls;

namespace Expired_Domain_Finder
{
    /// <summary>
    /// The main window: one tab for the website-list crawl and one for the search-query crawl.
    /// Each tab's Start and Stop buttons drive the crawl object that the window keeps for it.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public WebsiteListStartCrawl WebsiteListStartCrawl = new WebsiteListStartCrawl();
        public SearchQueryStartCrawl SearchQueryStartCrawl = new SearchQueryStartCrawl();

        public MainWindow()
        {
            this.InitializeComponent();
        }

        private void WebsiteListStartButton_Click(object sender, RoutedEventArgs e)
        {
            WebsiteListStartCrawl.StartMe();
        }

        private void WebsiteListStopButton_Click(object sender, RoutedEventArgs e)
        {
            WebsiteListStartCrawl.cts.Cancel();
        }

        private void SearchQueryCrawlStartButton_Click(object sender, RoutedEventArgs e)
        {
            SearchQueryStartCrawl.StartMe();
        }

        private void SearchQueryCrawlStopButton_Click(object sender, RoutedEventArgs e)
        {
            SearchQueryStartCrawl.cts.Cancel();
        }

        /// <summary>
        /// Opens the bug report dialog, which shows itself modally over this window.
        /// </summary>
        private void SubmitBugButton_Click(object sender, RoutedEventArgs e)
        {
            new SubmitBug(this);
        }
    }
}
