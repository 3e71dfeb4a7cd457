/*
 * Sets up the application at startup. It first installs a process-wide handler that logs any
 * unhandled exception and shows its message and stack trace. It then stops a second instance by
 * bringing the running instance's window forward and shutting this one down. Only after that does
 * it register a file logger and a debug logger and write the version and Bluetooth adapter
 * details, so a second instance exits before any logging is configured.
 */
using Milelix.Auth.BelteVex.BluetoothLE;
using Milelix.Auth.BelteVex.Common.Logger;
using System;
using System.Diagnostics;
using System.Windows;

namespace Milelix.Auth.BelteVex.Pairing
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// ウインドウを通常表示することを示す定数値
        /// </summary>
        private const int SW_SHOWNORMAL = 1;

        /// <summary>
        /// 指定されたウィンドウの表示状態を設定する
        /// </summary>
        /// <param name="hWnd">表示対象のウインドウハンドル</param>
        /// <param name="nCmdShow">ウインドウの表示方法</param>
        /// <returns>ウインドウが以前表示されていた場合は０以外、非表示だった場合は０が返る</returns>
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

        // ウィンドウをアクティブにする
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// 起動時の処理
        /// </summary>
        /// <param name="sender">イベントハンドラ（未使用）</param>
        /// <param name="e">開始イベントデータ</param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            //アンハンドル例外が発生したときの処理
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler((s, args) =>
                {
                    // ExceptionObject can be a non-Exception object, in which case the cast gives
                    // null and nothing is logged or shown.
                    Exception ex = args.ExceptionObject as Exception;
                    if (ex != null)
                    {
                        Logger.Fatal(ex.ToString());
                        MessageBox.Show(ex.StackTrace, ex.Message);
                    }
                });

            // 二重起動チェック
            var current = Process.GetCurrentProcess();
            // The list includes the current process itself, so the Id comparison below is what
            // identifies another running instance.
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                if (process.Id != current.Id)
                {
                    // 起動済みのアプリのスクリーンに移動させる
                    ShowWindow(process.MainWindowHandle, SW_SHOWNORMAL);
                    // Both calls use the other process's main window handle, so the running window
                    // is restored and then brought to the front.
                    SetForegroundWindow(process.MainWindowHandle);
                    //起動中のアプリケーションを終了する
                    this.Shutdown();
                    // Without this return, the exiting instance would still register its loggers
                    // and write startup entries.
                    return;
                }
            }

            // ファイルにログを出力するように設定
            FileLogger fileLogger = new FileLogger
            {
                FilePath = @"C:\BelteVex\{yyyyMMdd}_BelteVex.Pairing.info.log"
            };
            // The file logger is set to Information level and to a seven-day rotation span, while
            // the debug logger is set to Debug level.
            fileLogger.OutputLevel = ErrorLevel.Information;
            fileLogger.LogRotationSpan = TimeSpan.FromDays(7);
            Logger.AddLogger(fileLogger);
            // デバッグログを標準出力するように設定
            DebugLogger debugLogger = new DebugLogger();
            debugLogger.OutputLevel = ErrorLevel.Debug;
            Logger.AddLogger(debugLogger);

            // Logged after both loggers are registered, so the version and adapter lines go to
            // every registered output.
            Logger.Info(Logger.VersionInformationString);
            Logger.Info(BLEDeviceUtil.GetBluetoothAdapterInformationString());
        }
    }
}
