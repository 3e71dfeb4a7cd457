/*
 * Backs the initial-setup window: each command launches a separate setup tool or the app download
 * page, and a failed launch shows a message box instead of throwing. Once the window reports it
 * has loaded, a one-second timer repeatedly reloads the license file and publishes Valid or
 * Invalid through CurrentState, which starts as Unchecked.
 */
using Milelix.Auth.BelteVex.Common.DzSetting;

using Reactive.Bindings;

using System.Diagnostics;
using System.Timers;
using System.Windows;

namespace Milelix.Auth.BelteVex.InitialSetting.ViewModels
{
    public class MainWindowViewModel
    {
        private const string ExeAccountSetting = "Milelix.Auth.BelteVex.AccountSetting.exe";

        private const string ExePairing = "Milelix.Auth.BelteVex.Pairing.exe";

        private const string ExeCameraSetting = "Milelix.Auth.BelteVex.CameraSetting.exe";

        private const string CameraSettingArguments = "--initial-setting";

        private const string ExeLicenseUpdater = "Milelix.Auth.BelteVex.LicenseUpdater.exe";

        private const string LicenseUpdaterArguments = "--initial-setting";

        private const string UrlAppInstall = "https://download.example/index.html#download-app";

        /// <summary>
        /// Unchecked is the zero value, so CurrentState holds it until the first timer tick, about
        /// one second after InitializedCommand runs.
        /// </summary>
        public enum ContentState
        {
            Unchecked,
            Invalid,
            Valid,
        }

        public ReactiveProperty<ContentState> CurrentState { get; } =
            new ReactiveProperty<ContentState>();

        public ReactiveCommand InitializedCommand { get; }

        public ReactiveCommand AccountSettingCommand { get; }

        public ReactiveCommand AppInstallCommand { get; }

        public ReactiveCommand PairingCommand { get; }

        public ReactiveCommand CameraSettingCommand { get; }

        public ReactiveCommand LicenseUpdaterCommand { get; }

        public MainWindowViewModel()
        {
            // Each execution of InitializedCommand starts a new polling timer, so running it twice
            // gives two timers writing the same state.
            this.InitializedCommand = new ReactiveCommand()
                .WithSubscribe(this.Initialized);

            this.AccountSettingCommand = new ReactiveCommand()
                .WithSubscribe(this.AccountSetting);

            this.AppInstallCommand = new ReactiveCommand()
                .WithSubscribe(this.AppInstall);

            this.PairingCommand = new ReactiveCommand()
                .WithSubscribe(this.Pairing);

            this.CameraSettingCommand = new ReactiveCommand()
                .WithSubscribe(this.CameraSetting);

            this.LicenseUpdaterCommand = new ReactiveCommand()
                .WithSubscribe(this.LicenseUpdater);
        }

        public void Initialized()
        {
            this.CheckLicense();
        }

        private void AccountSetting()
        {
            try
            {
                // A bare file name, found by the normal executable search rather than through a
                // fixed path.
                Process.Start(ExeAccountSetting);
            }
            catch
            {
                // Any exception is caught and reported with the same text that every launcher here
                // uses.
                MessageBox.Show("起動に失敗しました");
            }
        }

        private void AppInstall()
        {
            try
            {
                // Starting through the shell opens the URL in the default browser.
                Process.Start(new ProcessStartInfo(UrlAppInstall) { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("起動に失敗しました");
            }
        }

        private void Pairing()
        {
            try
            {
                Process.Start(ExePairing);
            }
            catch
            {
                MessageBox.Show("起動に失敗しました");
            }
        }

        private void CameraSetting()
        {
            try
            {
                // The camera and license tools receive the --initial-setting flag; the account and
                // pairing tools get no arguments.
                Process.Start(ExeCameraSetting, CameraSettingArguments);
            }
            catch
            {
                MessageBox.Show("起動に失敗しました");
            }
        }

        private void CheckLicense()
        {
            // AutoReset is left at its default of true, and the shown code never stops or disposes
            // this timer, so the file is re-read every 1000 ms while the process runs.
            Timer timer = new Timer(1000);
            // Elapsed runs on a thread-pool thread, so the state update below happens off the UI
            // thread.
            timer.Elapsed += (_, _) =>
            {
                var licenseData = DzSetting.LoadLicense("C:\\BelteVex\\BelteVex.dzlicense");
                // The property pattern needs a non-null result with IsBeforeLimitDate true; a null
                // load result or an expired license both give Invalid.
                this.CurrentState.Value = licenseData is { IsBeforeLimitDate: true }
                    ? ContentState.Valid
                    : ContentState.Invalid;
            };
            timer.Start();
        }

        private void LicenseUpdater()
        {
            try
            {
                // Passes the same initial-setting flag as the camera tool.
                Process.Start(ExeLicenseUpdater, LicenseUpdaterArguments);
            }
            catch
            {
                MessageBox.Show("起動に失敗しました");
            }
        }
    }
}
