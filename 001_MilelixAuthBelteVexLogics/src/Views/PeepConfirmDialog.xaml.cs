/*
 * Warning dialog shown for peeping that does nothing but close when its OK button is clicked.
 */
using System.Windows;

namespace Milelix.Auth.BelteVex.Views
{
    /// <summary>
    /// 覗き見の警告ダイアログ
    /// </summary>
    public partial class PeepConfirmDialog : Window
    {
        public PeepConfirmDialog()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
