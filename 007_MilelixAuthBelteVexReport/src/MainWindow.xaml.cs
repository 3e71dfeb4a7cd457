/*
 * Code-behind for the main window; it only loads the window defined in XAML.
 */
using System.Windows;
using Milelix.Auth.BelteVex.Report.ViewModels;

namespace Milelix.Auth.BelteVex.Report
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
