/*
 * Lets the user import a license file into a fixed path and shows that license's status through
 * reactive properties the view binds to. Initialized runs after the window renders. It either
 * opens a file picker or offers to import a path given as the first command-line argument, and it
 * always finishes by reading the installed license. Update checks a file before copying it, and
 * SetLicense refreshes the displayed fields from whatever file is then installed.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using Milelix.Auth.BelteVex.Common.DzSetting;
using Microsoft.Win32;
using Reactive.Bindings;

namespace Milelix.Auth.BelteVex.LicenseUpdater.ViewModels
{
    public class MainWindowViewModel
    {
        private const string InitialSettingCommandLineOption = "--initial-setting";

        public MainWindowViewModel()
        {
            // Each command only forwards to its method, so the view reaches the private Load and
            // Close only through these commands.
            this.InitializedCommand = new ReactiveCommand().WithSubscribe(() => Initialized());
            this.LoadCommand = new ReactiveCommand().WithSubscribe(() => Load());
            this.CloseCommand = new ReactiveCommand().WithSubscribe(() => Close());
        }

        public ReactiveCommand InitializedCommand { get; }
        public ReactiveCommand LoadCommand { get; }
        public ReactiveCommand CloseCommand { get; }

        public ReactiveProperty<string> LicenseStatus { get; } = new ReactiveProperty<string>();
        public ReactiveProperty<string> ExpiredDate { get; } = new ReactiveProperty<string>();
        public ReactiveProperty<string> PublishedDate { get; } = new ReactiveProperty<string>();
        public ReactiveProperty<string?> UserName { get; } = new ReactiveProperty<string?>();
        public ReactiveProperty<bool> HasLicenseFile { get; } = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> IsBeforeExpiration { get; } = new ReactiveProperty<bool>();

        public void Initialized()
        {
            // Element 0 is the program's own path, so a file to import arrives as args[1].
            var args = Environment.GetCommandLineArgs();

            // The option wins when present anywhere in the arguments: the picker opens and any
            // path argument is ignored.
            if (args.Contains(InitialSettingCommandLineOption))
            {
                this.Load();
            }
            else if (args.Length > 1)
            {
                // A path that does not exist is skipped without any message.
                if (File.Exists(args[1]))
                {
                    if (MessageBox.Show("ライセンスファイルをインポートしてよろしいですか？", "確認",
                            MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        this.Update(args[1]);
                    }
                }
            }

            // ライセンス情報の表示
            this.SetLicense(@"C:\BelteVex\BelteVex.dzlicense");
        }

        private void Load()
        {
            var dialog = new OpenFileDialog
            {
                Filter = @"ライセンスファイル(*.dzlicense) | *.dzlicense"
            };

            // ShowDialog returns a nullable bool, and both null and false count as a cancel.
            if (!(dialog.ShowDialog() ?? false))
                return;

            Update(dialog.FileName);
        }

        private void Update(string fileName)
        {
            var license = DzSetting.LoadLicense(fileName);

            // A null result means the file could not be read as a license, and nothing is copied.
            if (license == null)
            {
                MessageBox.Show("ファイル読み込みに失敗しました。\r\nライセンスファイルを選択してください。", "エラー");
                return;
            }

            if (!license.IsBeforeLimitDate)
            {
                MessageBox.Show("ライセンスの期限が切れています。\r\n有効なライセンスファイルを選択してください。", "エラー");
                return;
            }

            // Only a readable, unexpired license reaches this copy; overwrite is true so any
            // installed license is replaced.
            File.Copy(fileName, @"C:\BelteVex\BelteVex.dzlicense", true);
            MessageBox.Show("ライセンスファイルを更新しました。", "成功");

            // ライセンス情報の表示
            this.SetLicense(@"C:\BelteVex\BelteVex.dzlicense");
        }

        // ライセンス情報の表示
        private void SetLicense(string fileName = @"C:\BelteVex\BelteVex.dzlicense")
        {
            var license = DzSetting.LoadLicense(fileName);

            if (license == null)
            {
                // Only the status and flags are reset here; the dates and user name keep any
                // earlier values.
                HasLicenseFile.Value = false;
                IsBeforeExpiration.Value = false;
                LicenseStatus.Value = "無効";

                return;
            }

            this.HasLicenseFile.Value = true;
            LicenseStatus.Value = license.IsBeforeLimitDate ? "有効" : "無効（期限切れ）";
            // This is true only when the status text is the valid one, so it mirrors
            // IsBeforeLimitDate: an expired license gives false.
            IsBeforeExpiration.Value = LicenseStatus.Value == "有効";
            ExpiredDate.Value = license.ExpiredDate.ToString("yyyy年MM月dd日");
            PublishedDate.Value = license.PublishedDate.ToString("yyyy年MM月dd日");

            // A null user name leaves the previous value in place rather than clearing it.
            if (license.UserName != null)
            {
                UserName.Value = license.UserName;
            }
        }

        private static void Close()
        {
            Application.Current.Shutdown();
        }
    }
}
