/*
 * Modal activation dialog that takes its view-model as DataContext and listens to its
 * PropertyChanged, closing with DialogResult true as soon as ActivationSucceeded turns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace Evtavan.Licensing.Wpf
{
    /// <summary>
    /// Off-the-shelf activation dialog bound to a <see cref="ActivationViewModel"/>.
    /// Closes itself with <see cref="Window.DialogResult"/> = true on success.
    /// </summary>
    public partial class ActivationWindow : Window
    {
        private readonly ActivationViewModel _vm;

        public static ActivationWindow Create(LicenseService license)
            => new(new ActivationViewModel(license));

        public ActivationWindow(ActivationViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
            vm.PropertyChanged += OnVmPropertyChanged;
        }

        private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ActivationViewModel.ActivationSucceeded) && _vm.ActivationSucceeded)
            {
                // Setting DialogResult is only valid on a window opened with ShowDialog, whose
                // caller then receives true.
                DialogResult = true;
                Close();
            }
        }
    }
}
