/*
 * Handles WPF startup. It first hooks an unhandled-exception handler for all threads. If another
 * process with the same name is already running, it brings that process's main window forward
 * through User32 and ends startup. Otherwise it sets up file and debug logging and logs version
 * information.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using Milelix.Auth.BelteVex.Common.Logger;

namespace Milelix.Auth.BelteVex.CameraSetting
{
	/// <summary>
	/// App.xaml の相互作用ロジック
	/// </summary>
	public partial class App : Application
	{
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			// UIスレッド以外の未処理例外をハンドリングする
			// ほかのスレッドで例外が飛んだらどうせアプリが落ちちゃうので、ロギングしてAppを終了する
			AppDomain.CurrentDomain.UnhandledException +=
				(s, args) =>
				{
					// Exception objects that are not Exception instances are ignored, so nothing
					// is logged or shown for them.
					if (args.ExceptionObject is Exception ex)
					{
						Logger.Fatal(ex.ToString());
						MessageBox.Show(ex.StackTrace, ex.Message);
					}
				};

			// 多重起動を防止する処理
			var current = Process.GetCurrentProcess();
			foreach (var process in Process.GetProcessesByName(current.ProcessName))
			{
				// GetProcessesByName also returns the current process, so matches are compared by
				// Id.
				if (process.Id != current.Id)
				{
					// 新しいウィンドウを表示させるように促す
					ShowWindow(process.MainWindowHandle, SW_SHOWNORMAL);
					SetForegroundWindow(process.MainWindowHandle);

					// Shutdown only requests exit, so the rest of this handler is skipped.
					Shutdown();
					return;
				}
			}

			// ロギング機能を初期化
			var fileLogger = new FileLogger { FilePath = @"C:\BelteVex\{yyyyMMdd}_BelteVex.CameraSetting.info.log", OutputLevel = ErrorLevel.Information, LogRotationSpan = TimeSpan.FromDays(7) };
			// Loggers are added only after the duplicate check, so a second instance never writes
			// to the log file.
			Logger.AddLogger(fileLogger);
			var debugLogger = new DebugLogger { OutputLevel = ErrorLevel.Debug };
			Logger.AddLogger(debugLogger);
			Logger.Info(Logger.VersionInformationString);
		}

		#region 多重起動防止

		private const Int32 SW_SHOWNORMAL = 1;

		[DllImport("User32.dll")]
		private static extern Int32 ShowWindow(IntPtr hWnd, Int32 nCmdShow);

		[DllImport("User32.dll")]
		private static extern Boolean SetForegroundWindow(IntPtr hWnd);

		#endregion
	}
}
