/*
 * Bug report window. The constructor centres it over the given window and shows it modally,
 * blocking until it closes. Submitting posts the three text boxes plus a fixed application name as
 * a URL-encoded form to the address in settings, then thanks the user and closes.
 */
using System.Windows;
using MahApps.Metro.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Collections.Generic;

namespace Expired_Domain_Finder
{
    public partial class SubmitBug : MetroWindow
    {
        public object _mainWindow;
        public SubmitBug(object mainWindow)
        {
            this.InitializeComponent();
            _mainWindow = mainWindow;
            
            // mainWindow is typed as object, so the cast to dynamic lets the call bind to
            // GetWindow at run time.
            Owner = Window.GetWindow((dynamic)mainWindow);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            ShowDialog();
        }

        // Handles the Click event of the Button control.
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SubmitBugClick(object sender, RoutedEventArgs e)
        {

            using (var httpClient = new HttpClient())
            {
                var values = new Dictionary<string, string>
                    {
                        { "ExpectedOutcome", ExpectedOutcome.Text },
                        { "Application", "expired-domain-finder" },
                        { "DataEntered", DataEntered.Text },
                        { "ActualOutcome", ActualOutcome.Text }
                    };

                var content = new FormUrlEncodedContent(values);

                // Reading Result holds the UI thread until the POST completes; the thank-you
                // message below follows whatever status comes back.
                var response = httpClient.PostAsync(Properties.Settings.Default.BugReportURL, content).Result;
            }

            MessageBox.Show("Thanks, I'll take a look!", "Report sent");
            Close();
        }
    }
}
