/*
 * Modal dialog that joins a list of errors into one text block, one per line, and shows it over
 * the main window. The constructor blocks until the user closes it with its button.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MahApps.Metro.Controls;
using System.Windows.Controls;

namespace Expired_Domain_Finder
{
    public partial class ShowErrors : MetroWindow
    {
        public ShowErrors(List<string> ErrorsToShow)
        {
            this.InitializeComponent();
            ErrorToShowLabel.Text = String.Join(Environment.NewLine, ErrorsToShow);

            // If setting the owner throws, the dialog still opens, just not centred on the main
            // window.
            try
            {
                Owner = System.Windows.Window.GetWindow(Application.Current.MainWindow);
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            catch
            {

            }
            ShowDialog();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
