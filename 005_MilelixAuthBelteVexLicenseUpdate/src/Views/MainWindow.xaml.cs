using System.Windows;

namespace Milelix.Auth.BelteVex.LicenseUpdater.Views
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Builds the controls declared in MainWindow.xaml before anything uses them.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
