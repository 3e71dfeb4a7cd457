/*
 * Keeps a single instance running: at startup, any other process with the same name has its main
 * window restored and brought to the front, and this instance then shuts down.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace Milelix.Auth.BelteVex.InitialSetting;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
[DllImport("User32.dll")]
    static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("User32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Show command value that restores a minimized or maximized window to its normal size and
    /// position.
    /// </summary>
    const int SW_SHOWNORMAL = 1;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var thisProc = Process.GetCurrentProcess();
        foreach (var proc in Process.GetProcessesByName(thisProc.ProcessName))
        {
            // Skips the current process, so only another running instance triggers the hand-off.
            if (proc.Id != thisProc.Id)
            {
                ShowWindow(proc.MainWindowHandle, SW_SHOWNORMAL);
                SetForegroundWindow(proc.MainWindowHandle);
                Shutdown();
            }
        }
    }
}
