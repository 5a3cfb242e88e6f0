using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Evtavan.Licensing.Wpf.Mvvm
{
    /// <summary>Base class for bindable view-models and models.</summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>Sets the field and raises <see cref="PropertyChanged"/>; false if the value was unchanged.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Equal values return early without an event, so setters can use the bool result to
            // raise dependent properties only on a real change.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
