/*
 * Backs the report form: three validated inputs feed a single error line and decide whether
 * sending is allowed, and the send command asks for confirmation, runs the upload and then shuts
 * the application down.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using Milelix.Auth.BelteVex.Report.Logics;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace Milelix.Auth.BelteVex.Report.ViewModels
{
    internal class MainWindowViewModel
    {
        [Required(ErrorMessage = "名前が必要です。")]
        [StringLength(20, ErrorMessage = "名前は20文字以内でお願いします。")]
        public ReactiveProperty<string> Name { get; }

        [Required(ErrorMessage = "メールアドレスが必要です。")]
        [EmailAddress(ErrorMessage = "正しくメールアドレスを入力してください。")]
        public ReactiveProperty<string> Email { get; }

        [Display(Name = "詳細")]
        [StringLength(2000, ErrorMessage = "詳細は2000文字以内でお願いします。")]
        public ReactiveProperty<string> Description { get; }

        public ReadOnlyReactiveProperty<string> ErrorMessage { get; }
        public AsyncReactiveCommand SendCommand { get; }
        public ReactiveCommand CloseCommand { get; }

        public MainWindowViewModel()
        {
            // Each property validates against its attributes, but errors on the initial empty
            // value are not reported, so the form opens without error messages.
            Name = new ReactiveProperty<string>(mode: ReactivePropertyMode.Default | ReactivePropertyMode.IgnoreInitialValidationError).SetValidateAttribute(() => Name);
            Email = new ReactiveProperty<string>(mode: ReactivePropertyMode.Default | ReactivePropertyMode.IgnoreInitialValidationError).SetValidateAttribute(() => Email);
            Description = new ReactiveProperty<string>(mode: ReactivePropertyMode.Default | ReactivePropertyMode.IgnoreInitialValidationError).SetValidateAttribute(() => Description);

            // Shows only the first non-empty error, checked in the order name, email, description;
            // when all fields are valid the value is null.
            ErrorMessage =
                Observable.CombineLatest(new[] { Name.ObserveValidationErrorMessage(), Email.ObserveValidationErrorMessage(), Description.ObserveValidationErrorMessage() })
                    .Select(x => x.FirstOrDefault(y => !string.IsNullOrEmpty(y)))
                    .ToReadOnlyReactiveProperty(mode: ReactivePropertyMode.Default);

            // Sending is enabled only while all five streams are false, meaning name and email are
            // non-empty and no field has errors. The emptiness checks matter because the ignored
            // initial errors leave HasErrors false on a fresh form.
            SendCommand = new[]
            {
                Name.Select(string.IsNullOrEmpty),
                Email.Select(string.IsNullOrEmpty),
                Name.ObserveHasErrors,
                Email.ObserveHasErrors,
                Description.ObserveHasErrors
            }.CombineLatestValuesAreAllFalse()
            .ToAsyncReactiveCommand()
            .WithSubscribe(Send);

            CloseCommand = new ReactiveCommand().WithSubscribe(Close);
        }

        private async Task Send()
        {
            if (MessageBox.Show("バグレポートを送信してよろしいでしょうか？", "確認", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            {
                return;
            }
            // The application shuts down once the report attempt returns, whether the upload
            // succeeded or its failure was shown to the user.
            await MainLogic.SendBugReportAsync(Name.Value, Email.Value, Description.Value);
            App.Current.Shutdown();
        }

        private void Close()
        {
            App.Current.Shutdown();
        }
    }
}
