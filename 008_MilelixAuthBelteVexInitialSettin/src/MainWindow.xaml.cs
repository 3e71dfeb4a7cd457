/*
 * Defers the view model's startup work until the main window has loaded.
 */
using System.Windows;
using Milelix.Auth.BelteVex.InitialSetting.ViewModels;

namespace Milelix.Auth.BelteVex.InitialSetting
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The cast throws unless DataContext holds a MainWindowViewModel when Loaded fires.
            Loaded += (sender, args) => ((MainWindowViewModel)DataContext).InitializedCommand.Execute();
        }
    }
}
