/*
 * Starts a tray-only application with no visible window. It first logs unhandled exceptions, then
 * exits at once if another process with the same name is already running. Otherwise it sets up
 * file and debug logging, creates the hidden main window, forces its native handle, hands that
 * window to the main logic singleton and starts it. On exit the logic is stopped and the tray icon
 * disposed, but only when startup got that far.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Milelix.Auth.BelteVex.Common.Logger;
using Milelix.Auth.BelteVex.Logics;
using Milelix.Auth.BelteVex.Views;

namespace Milelix.Auth.BelteVex
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// タスクトレイのアイコンを持つ表示しないウィンドウ
        /// </summary>
        private MainWindow mainWindow;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // UIスレッド以外の未処理例外をハンドリングする
            AppDomain.CurrentDomain.UnhandledException +=
                (s, args) =>
                {
                    if (args.ExceptionObject is Exception ex)
                    {
                        Logger.Fatal(ex.ToString());
                        MessageBox.Show(ex.StackTrace, ex.Message);
                    }
                };

            // 多重起動を防止する（表示するウィンドウが無いため、起動済みなら終了する）
            var current = Process.GetCurrentProcess();
            // Any other process with this executable's process name counts as an earlier instance;
            // the current process is excluded only by comparing Ids.
            if (Process.GetProcessesByName(current.ProcessName).Any(process => process.Id != current.Id))
            {
                Shutdown();
                return;
            }

            // ロギング機能を初期化
            Logger.AddLogger(new FileLogger { FilePath = @"C:\BelteVex\{yyyyMMdd}_BelteVex.info.log", OutputLevel = ErrorLevel.Information, LogRotationSpan = TimeSpan.FromDays(7) });
            Logger.AddLogger(new DebugLogger { OutputLevel = ErrorLevel.Debug });
            Logger.Info(Logger.VersionInformationString);

            // 表示せずにウィンドウハンドルを作り、セッションのロック・解除の通知を受ける
            mainWindow = new MainWindow();
            // EnsureHandle creates the native handle without showing the window, and it runs
            // before InitializeWindow so the handle already exists when the logic receives the
            // window.
            new WindowInteropHelper(mainWindow).EnsureHandle();
            MainLogic.GetInstance.InitializeWindow(mainWindow);
            MainLogic.GetInstance.Start();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // 多重起動で終了した場合は何もしない
            if (mainWindow == null)
            {
                return;
            }
            MainLogic.GetInstance.Stop(false, "アプリケーションを終了しました", true);
            mainWindow.notifyIcon.Dispose();
        }
    }
}
