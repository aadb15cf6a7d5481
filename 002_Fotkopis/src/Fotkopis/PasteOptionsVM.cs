/*
 * Holds one checkbox flag for each location field to paste, plus a derived SomethingSelected flag
 * that is true when any of them is set. Every setter goes through SetField, which stores the value
 * and notifies only on a real change. Each of these notifications is followed by one for
 * SomethingSelected, so controls bound to it refresh even though it has no backing field.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Fotkopis
{
    public class PasteOptionsVM : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private bool _Altitude;
        public bool Altitude
        {
            get => _Altitude;
            set
            {
                SetField(ref _Altitude, value);
            }
        }

        private bool _Coords;
        public bool Coords
        {
            get => _Coords;
            set
            {
                SetField(ref _Coords, value);
            }
        }

        private bool _CountryCode;
        public bool CountryCode
        {
            get => _CountryCode;
            set
            {
                SetField(ref _CountryCode, value);
            }
        }

        private bool _Country;
        public bool Country
        {
            get => _Country;
            set
            {
                SetField(ref _Country, value);
            }
        }

        private bool _State;
        public bool State
        {
            get => _State;
            set
            {
                SetField(ref _State, value);
            }
        }

        private bool _City;
        public bool City
        {
            get => _City;
            set
            {
                SetField(ref _City, value);
            }
        }

        private bool _Location;
        public bool Location
        {
            get => _Location;
            set
            {
                SetField(ref _Location, value);
            }
        }

        /// <summary>
        /// Computed on every read from the seven flags; the empty private setter stores nothing.
        /// </summary>
        public bool SomethingSelected { get => (Coords || Altitude ||  CountryCode || Country || State ||  City || Location);  private set {} }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            // Raised after every real change to any flag. For example, with all flags false,
            // setting City to true raises City and then SomethingSelected, which now reads true;
            // setting City to true a second time raises neither.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("SomethingSelected"));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
