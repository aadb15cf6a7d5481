/*
 * Turns one place result into three display strings for an inspection view, all built once in the
 * constructor, and keeps the result itself in Data. The properties are plain auto-properties, so
 * later assignments raise no change notification. The parameterless constructor fills in sample
 * text and leaves Data null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Fotkopis
{
    public class DebugViewVM : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// id names as a formated if more than one
        /// </summary>
        public string Names { get; set; }

        /// <summary>
        /// features as formatedwhen multiple
        /// </summary>
        public string Features { get; set; }

        /// <summary>
        /// info text formated field
        /// </summary>
        public string Info { get; set; }

        /// <summary>
        /// the place the user selected to see for debug
        /// </summary>
        public GeoDB.GeoDB.GeoResult Data { get; set; }

        /// <summary>
        /// There is a little list of features the user selected pin to see on.
        /// </summary>
        /// <param name="data"></param>
        public DebugViewVM(GeoDB.GeoDB.GeoResult data)
        {
            // first line
            Names = data.Names.Count > 1 ? string.Join("; ", data.Names.Select((x) => { return x.Key + "=" + x.Value; })) : data.Names["n"];
            // Each feature becomes key=value, and the pairs are joined with "; " in the
            // collection's enumeration order; an empty collection gives an empty string.
            Features = string.Join("; ", data.Features.Select((x) => { return x.Key + "=" + x.Value; }));

            // Each of the three counts falls back to 0 when its shape is null, and the distance is
            // rounded to three decimals. For example, 12 boundary points, no outer envelope, 3
            // inner points and a distance of 1.23456 give "12 /  0/  3; 1.235 km".
            Info = $"{data.Boundary?.Count() ?? 0} " +
                $"/  {data.OuterEnvelope?.Count() ?? 0}" +
                $"/  {data.InnerEnvelope?.Count() ?? 0}; " +
                $"{Math.Round(data.Distance, 3)} km";

            Data = data;
        }

        /// <summary>
        /// Constructor for design-time error fix
        /// </summary>
        public DebugViewVM()
        {
            Names = "test";
            Features = "test, src=debug";
            Info = "0/0";
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returns false and raises nothing when the new value is equal under the type's
            // default comparer. CallerMemberName supplies the name of the calling property.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
