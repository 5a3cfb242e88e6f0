/*
 * Drives the license-key activation dialog. ActivateCommand sends the typed Key to the license
 * service and reports the result through StatusMessage and StatusIsError, while BuyCommand opens a
 * purchase page with the OS default handler. IsBusy disables activation during the server call,
 * and a successful result sets ActivationSucceeded and raises its change notification, which the
 * hosting window watches in order to close itself.
 */
using System.Diagnostics;
using System.Windows.Input;

using Evtavan.Licensing;
using Evtavan.Licensing.Wpf.Mvvm;

namespace Evtavan.Licensing.Wpf
{
    /// <summary>View-model for the license-key activation dialog.</summary>
    public class ActivationViewModel : ObservableObject
    {
        private readonly LicenseService _license;
        private string _key = "";
        private string _statusMessage = "";
        private bool _statusIsError;
        private bool _isBusy;

        public ActivationViewModel(LicenseService license)
        {
            _license = license;
            ProductName = license.Options.ProductName;

            ActivateCommand = new RelayCommand(async _ => await ActivateAsync(),
                                               _ => !IsBusy);
            BuyCommand = new RelayCommand(_ =>
            {
                // A blank or whitespace StoreUrl falls back to the API base URL.
                var url = string.IsNullOrWhiteSpace(license.Options.StoreUrl)
                    ? license.Options.ApiBaseUrl
                    : license.Options.StoreUrl!;
                // UseShellExecute lets the OS open the URL with its default handler instead of
                // trying to start it as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            });
        }

        public string ProductName { get; }

        public string Key
        {
            get => _key;
            set => SetProperty(ref _key, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus)); }
        }

        public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

        public bool StatusIsError
        {
            get => _statusIsError;
            set => SetProperty(ref _statusIsError, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            // IsNotBusy is derived from the same field, so it is notified here together with
            // re-querying the command predicate.
            set { if (SetProperty(ref _isBusy, value)) { OnPropertyChanged(nameof(IsNotBusy)); ((RelayCommand)ActivateCommand).RaiseCanExecuteChanged(); } }
        }

        public bool IsNotBusy => !_isBusy;

        /// <summary>True once activation succeeded; the window closes itself.</summary>
        public bool ActivationSucceeded { get; private set; }

        public ICommand ActivateCommand { get; }
        public ICommand BuyCommand { get; }

        private async Task ActivateAsync()
        {
            IsBusy = true;
            StatusMessage = "Verifying with the license server...";
            StatusIsError = false;

            // The key is passed exactly as typed, without trimming.
            var result = await _license.ActivateAsync(Key);

            IsBusy = false;
            StatusMessage = result.Message;
            StatusIsError = !result.Success;

            if (result.Success)
            {
                ActivationSucceeded = true;
                // The property is a plain auto-property, so the notification is raised by hand;
                // ActivationWindow closes on it.
                OnPropertyChanged(nameof(ActivationSucceeded));
            }
        }
    }
}
