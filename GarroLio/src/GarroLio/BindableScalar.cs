/*
 * Wraps one value of type T so that data binding can watch it. Each assignment to Value stores the
 * value and then raises PropertyChanged with the property name "Value".
 */
using System;
using System.ComponentModel;

namespace GarroLio
{
    public class BindableScalar<T> : INotifyPropertyChanged
    {
        private T value;

        public BindableScalar()
        { }

        public BindableScalar(T value)
        {
            this.value = value;
        }

        public T Value
        {
            get
            {
                return value;
            }
            set
            {
                // The event is raised on every assignment, even when the new value equals the old
                // one.
                this.value = value;
                NotifyPropertyChanged("Value");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            // With no handler attached there is no one to notify, and the event is skipped.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

    }
}
