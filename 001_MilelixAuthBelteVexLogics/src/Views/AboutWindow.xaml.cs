/*
 * Dialog that fills its version text from the logger's version string when constructed and closes
 * when its close button is clicked.
 */
using System.Windows;
using Milelix.Auth.BelteVex.Common.Logger;

namespace Milelix.Auth.BelteVex.Views
{
    /// <summary>
    /// バージョン情報
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            VersionText.Text = Logger.VersionInformationString;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
