/*
 * Builds the main window and, once its content first renders, runs the view model's
 * InitializedCommand; DataContext must already be a MainWindowViewModel by then.
 */
using System.Windows;
using Milelix.Auth.BelteVex.LicenseUpdater.ViewModels;

namespace Milelix.Auth.BelteVex.LicenseUpdater.Views
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            // 表示されてからライセンスの読み込みや取り込みを行う
            ContentRendered += (sender, args) => ((MainWindowViewModel)DataContext).InitializedCommand.Execute();
        }
    }
}
