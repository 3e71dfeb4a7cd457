/*
 * Code-behind for the main window. Once its hosted control loads, it puts the animated spinner
 * image from the application's resources into a Windows Forms PictureBox.
 */
using Milelix.Auth.BelteVex.Common.Logger;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms.Integration;

namespace Milelix.Auth.BelteVex.Pairing.Views
{
    /// <summary>
    /// MainView.xaml の相互作用ロジック
    /// </summary>
    public partial class MainView : Window
    {
        /// <summary>
        /// コンストラクター
        /// </summary>
        public MainView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// WindowsFormsHostが読み込まれたときの処理
        /// </summary>
        /// <param name="sender">イベント送信元</param>
        /// <param name="e">イベントデータ</param>
        private void WindowsFormsHost_Loaded(object sender, RoutedEventArgs e)
        {
            // The casts require a WindowsFormsHost sender whose Child is a PictureBox; a mismatch
            // or an unreadable resource throws, is only logged, and leaves the box without an
            // image.
            try
            {
                ((System.Windows.Forms.PictureBox)((WindowsFormsHost)sender).Child).Image = Image.FromStream(Application.GetResourceStream(new Uri("spinner.gif", UriKind.Relative)).Stream);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }
        }
    }
}
