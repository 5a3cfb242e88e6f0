using System.Windows;
using System.Windows.Controls;

using Evtavan.Licensing;

namespace Evtavan.Licensing.Wpf
{
    /// <summary>
    /// About-window drop-in: licensee, status, seat info and a Deactivate button.
    /// Host: <c>AboutLicensePanel.Initialize(license);</c>, then react to
    /// <see cref="DeactivationRequested"/> (close the app).
    /// </summary>
    public partial class AboutLicensePanel : UserControl
    {
        private AboutLicenseViewModel? _vm;

        public AboutLicensePanel()
        {
            InitializeComponent();
        }

        public void Initialize(LicenseService license)
        {
            _vm = new AboutLicenseViewModel(license);
            DataContext = _vm;
            // The host subscribes to the panel, not the view-model. Each Initialize call builds a
            // fresh view-model and rebinds DataContext to it.
            _vm.DeactivationRequested += () => DeactivationRequested?.Invoke();
            _vm.LicenseInvalidated += () => LicenseInvalidated?.Invoke();
        }

        /// <summary>Fired after the seat was released; the host should close the app.</summary>
        public event Action? DeactivationRequested;
        /// <summary>Fired when a refresh reveals the license is no longer valid; host should close.</summary>
        public event Action? LicenseInvalidated;

        private async void OnDeactivateClicked(object sender, RoutedEventArgs e)
        {
            // Clicking before Initialize has run does nothing.
            if (_vm is null) return;

            var confirmed = MessageBox.Show(
                Window.GetWindow(this),
                "Deactivating will release this seat so you can use the key on another machine. " +
                "The application will close.\n\nContinue?",
                "Deactivate license",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
            if (!confirmed) return;

            // The confirmation comes first. The command still refuses while a refresh or
            // deactivation is running or no license is loaded.
            if (_vm.DeactivateCommand.CanExecute(null))
                _vm.DeactivateCommand.Execute(null);
        }
    }
}
