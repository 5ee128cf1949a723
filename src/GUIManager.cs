namespace Expired_Domain_Finder
{
    /// <summary>
    /// Switches a tab's controls between running and idle: while a crawl runs its Start button and
    /// input boxes are disabled and its Stop button enabled, and the reverse after. The crawls
    /// call the Enable methods from background tasks, so every change goes through the window's
    /// Dispatcher.
    /// </summary>
    public static class GUIManager
    {
        public static void DisableGUIForWebsiteListCrawl(MainWindow MainWindow)
        {
            SetWebsiteListCrawlRunning(MainWindow, true);
        }

        public static void EnableGUIForWebsiteListCrawl(MainWindow MainWindow)
        {
            SetWebsiteListCrawlRunning(MainWindow, false);
        }

        public static void DisableGUIForSearchQueryCrawl(MainWindow MainWindow)
        {
            SetSearchQueryCrawlRunning(MainWindow, true);
        }

        public static void EnableGUIForSearchQueryCrawl(MainWindow MainWindow)
        {
            SetSearchQueryCrawlRunning(MainWindow, false);
        }

        private static void SetWebsiteListCrawlRunning(MainWindow MainWindow, bool Running)
        {
            MainWindow.Dispatcher.Invoke(() =>
            {
                MainWindow.WebsiteListStartButton.IsEnabled = !Running;
                MainWindow.WebsiteListDomainSeedTextbox.IsEnabled = !Running;
                MainWindow.WebsiteListStopButton.IsEnabled = Running;
            });
        }

        private static void SetSearchQueryCrawlRunning(MainWindow MainWindow, bool Running)
        {
            MainWindow.Dispatcher.Invoke(() =>
            {
                MainWindow.SearchQueryCrawlStartButton.IsEnabled = !Running;
                MainWindow.SearchQueryCrawlQueryTextbox.IsEnabled = !Running;
                MainWindow.SearchQueryCrawlMetaTextBox.IsEnabled = !Running;
                MainWindow.SearchQueryCrawlStopButton.IsEnabled = Running;
            });
        }
    }
}
