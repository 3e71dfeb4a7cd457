using System.Windows;
using Milelix.Auth.BelteVex.LicenseUpdater.Views;

namespace Milelix.Auth.BelteVex.LicenseUpdater
{
    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
    }
}
