/*
 * Builds the hidden window's tray icon. Its context menu items each forward to the main logic
 * singleton, and its tooltip is refreshed from the logic's status each time the mouse moves over
 * the icon. An extension method shows a five-second info balloon. The icon is created visible as a
 * field initializer, so it appears as soon as the window is constructed and stays until the
 * application's exit handler disposes it.
 */
using System.Drawing;
using System.Windows;
using Milelix.Auth.BelteVex.Logics;
using Forms = System.Windows.Forms;

namespace Milelix.Auth.BelteVex.Views
{
    /// <summary>
    /// タスクトレイのアイコンを持つ、表示しないウィンドウ
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// タスクトレイのアイコン
        /// </summary>
        public readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon { Icon = SystemIcons.Shield, Text = "DZ Pass", Visible = true };

        public MainWindow()
        {
            InitializeComponent();

            var logic = MainLogic.GetInstance;
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("デバイス登録", null, (s, e) => logic.Pairing());
            menu.Items.Add("アカウント設定", null, (s, e) => logic.AccountSetting());
            menu.Items.Add("カメラ設定", null, (s, e) => logic.SelectCameraDevice());
            menu.Items.Add("カメラ一時停止", null, (s, e) => logic.PauseCameraDevice());
            menu.Items.Add("キャプチャ画像保存", null, (s, e) => logic.SaveCaptureImage());
            menu.Items.Add("バグレポート送信", null, (s, e) => logic.Report());
            menu.Items.Add("ライセンス更新", null, (s, e) => logic.LicenseUpdater());
            menu.Items.Add("オンラインヘルプ", null, (s, e) => logic.BrowseOnlineHelp());
            menu.Items.Add("バージョン情報", null, (s, e) => logic.ShowAboutWindow());
            // Shutdown raises the application's Exit event, where the logic is stopped and this
            // icon is disposed.
            menu.Items.Add("終了", null, (s, e) => Application.Current.Shutdown());
            notifyIcon.ContextMenuStrip = menu;

            // 表示用のタスクトレイに紐づけた状態
            notifyIcon.MouseMove += (s, e) => notifyIcon.Text = logic.GetBelteVexStatus() switch
            {
                BelteVexStatus.ProcessingWithCamera => "DZ Pass (監視中・カメラ使用中)",
                BelteVexStatus.Processing => "DZ Pass (監視中)",
                _ => "DZ Pass (停止中)",
            };
        }
    }

    public static class NotifyIconExtensions
    {
        /// <summary>
        /// メッセージをバルーンで通知する
        /// </summary>
        public static void ShowBalloonTip(this Forms.NotifyIcon notifyIcon, string message)
            => notifyIcon.ShowBalloonTip(5000, "DZ Pass", message, Forms.ToolTipIcon.Info);
    }
}
