using System.Collections.Generic;
using System.ComponentModel;

namespace Curvea
{
    /// <summary>
    /// A value that bindings can follow; PropertyChanged is raised only when the value changes.
    /// </summary>
    public class ObservableValue<T> : INotifyPropertyChanged
    {
        private T value;

        public event PropertyChangedEventHandler PropertyChanged;

        public T val
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(val)));
            }
        }
    }
}
