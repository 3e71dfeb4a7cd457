/*
 * Window code-behind that only routes the Closing event to the view model's WindowClosingCommand.
 */
using System.Windows;
using Milelix.Auth.BelteVex.CameraSetting.ViewModels;
using Milelix.Auth.BelteVex.Common.Logger;
using Milelix.Auth.BelteVex.FaceDetection;

namespace Milelix.Auth.BelteVex.CameraSetting.Views
{
    /// <summary>
    /// MainView.xaml の相互作用ロジック
    /// </summary>
    public partial class SelectCameraDevice : Window
    {
        #region Constructors

        public SelectCameraDevice()
        {
            this.InitializeComponent();
            // The cast requires DataContext to be a MainViewModel when closing starts; null or
            // another type throws inside Closing.
            this.Closing += (sender, args) => ((MainViewModel)this.DataContext).WindowClosingCommand.Execute();
        }

        #endregion
    }
}
