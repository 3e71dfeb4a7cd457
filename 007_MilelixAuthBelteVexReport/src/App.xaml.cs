/*
 * Sets up the report application at startup: it registers a last-chance handler for unhandled
 * exceptions, hands control to an already running copy and exits if one exists, and otherwise
 * configures file and debug logging before writing the version line.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using Milelix.Auth.BelteVex.Common.Logger;

namespace Milelix.Auth.BelteVex.Report
{
    public partial class App : Application
    {
        private const int SW_SHOWNORMAL = 1;

        [DllImport("User32.dll")]
        private static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Registered first so that failures in the later startup steps are also logged as
            // fatal and shown with their stack trace, with the exception message as the caption.
            AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs args)
            {
                if (args.ExceptionObject is Exception ex)
                {
                    Logger.Fatal(ex.ToString());
                    MessageBox.Show(ex.StackTrace, ex.Message);
                }
            };
            //多重起動防止
            var currentProcess = Process.GetCurrentProcess();
            foreach (var existingProcess in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                // Any other process with this executable's name counts as a running copy; it is
                // restored and brought forward, and the return skips logger setup for this
                // instance.
                if (existingProcess.Id != currentProcess.Id)
                {
                    ShowWindow(existingProcess.MainWindowHandle, SW_SHOWNORMAL);
                    SetForegroundWindow(existingProcess.MainWindowHandle);
                    Shutdown();
                    return;
                }
            }

            var fileLogger = new FileLogger
            {
                FilePath = @"C:\BelteVex\{yyyyMMdd}_BelteVex.Report.info.log",
                OutputLevel = ErrorLevel.Information,
                LogRotationSpan = TimeSpan.FromDays(7)
            };
            Logger.AddLogger(fileLogger); // infoログ追加
            Logger.AddLogger(new DebugLogger { OutputLevel = ErrorLevel.SendControllerLog });
            Logger.Info(Logger.VersionInformationString);
        }
    }
}
