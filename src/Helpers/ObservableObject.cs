/*
 * Gives view-model classes a Set helper that stores a new property value and raises
 * PropertyChanged under the calling property's name, doing neither when the default equality
 * comparer finds the value unchanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorleVex.Helpers
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        // Raises PropertyChanged only when the value really changes.
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // For a reference type without its own Equals, equality is by reference, so an equal
            // but new object still counts as a change.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
