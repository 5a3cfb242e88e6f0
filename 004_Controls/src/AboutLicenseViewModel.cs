/*
 * Backs the About-window license panel with display strings derived from the license service's
 * current license and two commands, refresh and deactivate. Each display property is computed on
 * every read from _license.Current, so Reload only raises change notifications after the service
 * state changes. IsBusy disables both commands while a server call is in flight. Each call's
 * progress and outcome appear through ActionStatus and ActionIsError, and when the app must close,
 * through the two events.
 */
using System.Windows.Input;

using Evtavan.Licensing;
using Evtavan.Licensing.Wpf.Mvvm;

namespace Evtavan.Licensing.Wpf
{
    public class AboutLicenseViewModel : ObservableObject
    {
        private readonly LicenseService _license;
        private string _actionStatus = "";
        private bool _actionIsError;
        private bool _isBusy;

        public AboutLicenseViewModel(LicenseService license)
        {
            _license = license;

            // Both commands are disabled while a call runs or when there is no current license;
            // the predicates are re-queried when IsBusy changes.
            RefreshCommand = new RelayCommand(async _ => await RefreshAsync(),
                                              _ => !IsBusy && _license.Current is not null);
            DeactivateCommand = new RelayCommand(async _ => await DeactivateAsync(),
                                                 _ => !IsBusy && _license.Current is not null);

            Reload();
        }

        public event Action? DeactivationRequested;
        public event Action? LicenseInvalidated;

        // -- bound info --------------------------------------------------------

        public LicenseInfo? Info => _license.Current;
        /// <summary>
        /// A null Info makes the comparison null &gt; 0, which is false, so a missing license and
        /// an empty name both show "-".
        /// </summary>
        public string LicensedToName => Info?.LicensedToName.Length > 0 ? Info.LicensedToName : "-";
        public string LicensedToEmail => Info?.LicensedToEmail.Length > 0 ? Info.LicensedToEmail : "-";
        public string LicenseKey => Info?.LicenseKey ?? "-";

        public string StatusLine
        {
            get
            {
                if (Info is null) return "Not activated";
                // Expiry is checked first, so an expired license shows "Expired" and its date
                // rather than its status, and a null ExpiresAt falls through to "perpetual".
                if (Info.IsExpired) return $"Expired {Info.ExpiresAt:yyyy-MM-dd}";
                if (Info.ExpiresAt is null) return $"{Info.Status} - perpetual";
                return $"{Info.Status} - expires {Info.ExpiresAt:yyyy-MM-dd}";
            }
        }

        /// <summary>
        /// A default LastValidatedAt counts as never verified and shows "-"; otherwise the stored
        /// time is converted to local time before formatting.
        /// </summary>
        public string LastVerifiedLine =>
            Info is not null && Info.LastValidatedAt != default
                ? Info.LastValidatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : "-";

        public string ActionStatus
        {
            get => _actionStatus;
            set { if (SetProperty(ref _actionStatus, value)) OnPropertyChanged(nameof(HasActionStatus)); }
        }

        public bool HasActionStatus => !string.IsNullOrEmpty(ActionStatus);

        public bool ActionIsError
        {
            get => _actionIsError;
            set => SetProperty(ref _actionIsError, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            // Only an actual change re-queries the command predicates, so the buttons grey out
            // while a call runs.
            set { if (SetProperty(ref _isBusy, value)) { ((RelayCommand)RefreshCommand).RaiseCanExecuteChanged(); ((RelayCommand)DeactivateCommand).RaiseCanExecuteChanged(); } }
        }

        public ICommand RefreshCommand { get; }
        public ICommand DeactivateCommand { get; }

        private void Reload()
        {
            OnPropertyChanged(nameof(LicensedToName));
            OnPropertyChanged(nameof(LicensedToEmail));
            OnPropertyChanged(nameof(LicenseKey));
            OnPropertyChanged(nameof(StatusLine));
            OnPropertyChanged(nameof(LastVerifiedLine));
        }

        private async Task RefreshAsync()
        {
            IsBusy = true;
            ActionStatus = "Checking with the license server...";
            ActionIsError = false;

            var result = await _license.RefreshAsync();

            IsBusy = false;
            ActionStatus = result.Message;
            ActionIsError = !result.Success;

            // A failed refresh that leaves the service with no license tells the host and skips
            // reloading the now-empty fields; a failure that keeps a license still reloads.
            if (!result.Success && _license.Current is null)
            {
                LicenseInvalidated?.Invoke();
                return;
            }
            Reload();
        }

        private async Task DeactivateAsync()
        {
            IsBusy = true;
            ActionStatus = "Releasing seat on the license server...";
            ActionIsError = false;

            // The returned value is not inspected; DeactivationRequested is raised once the call
            // completes.
            await _license.DeactivateAsync();

            IsBusy = false;
            ActionStatus = "Deactivated.";
            DeactivationRequested?.Invoke();
        }
    }
}
