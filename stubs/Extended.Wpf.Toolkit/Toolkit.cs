/*
 * Stand-in for Extended.Wpf.Toolkit (Xceed.Wpf.Toolkit), which this machine's package registry
 * does not serve: the busy indicator, property grid and message box that Fotkopis uses, only the
 * members it calls. The busy indicator lays its BusyContent over the disabled content while busy;
 * the property grid lists the selected object's browsable properties by their DisplayName, each in
 * a text box bound to it; the message box hands on to System.Windows.MessageBox.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.PropertyGrid")]

namespace Xceed.Wpf.Toolkit
{
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(BusyIndicator));
        /// <summary>
        /// BusyContent has no default here, so nothing is drawn over the content unless the caller
        /// sets it. The toolkit's own BusyIndicator shows "Please wait..." by default.
        /// </summary>
        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register(nameof(BusyContent), typeof(object), typeof(BusyIndicator));

        static BusyIndicator()
        {
            var self = new RelativeSource(RelativeSourceMode.TemplatedParent);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(IsEnabledProperty, new Binding(nameof(IsBusy)) { RelativeSource = self, Converter = new NotConverter() });
            var busy = new FrameworkElementFactory(typeof(ContentPresenter));
            busy.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(BusyContent)) { RelativeSource = self });
            busy.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            busy.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            busy.SetBinding(VisibilityProperty, new Binding(nameof(IsBusy)) { RelativeSource = self, Converter = new BooleanToVisibilityConverter() });
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(content);
            grid.AppendChild(busy);
            TemplateProperty.OverrideMetadata(typeof(BusyIndicator), new FrameworkPropertyMetadata(new ControlTemplate(typeof(BusyIndicator)) { VisualTree = grid }));
        }

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public object BusyContent
        {
            get => GetValue(BusyContentProperty);
            set => SetValue(BusyContentProperty, value);
        }

        private class NotConverter : IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(bool)value;
            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(bool)value;
        }
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageText) => System.Windows.MessageBox.Show(messageText);

        public static MessageBoxResult Show(string messageText, string caption) => System.Windows.MessageBox.Show(messageText, caption);

        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button, MessageBoxImage icon) =>
            System.Windows.MessageBox.Show(messageText, caption, button, icon);

        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) =>
            System.Windows.MessageBox.Show(messageText, caption, button, icon, defaultResult);
    }
}

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    public class PropertyValueChangedEventArgs : RoutedEventArgs
    {
        public PropertyValueChangedEventArgs(RoutedEvent routedEvent, object source, object oldValue, object newValue) : base(routedEvent, source)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; }
        public object NewValue { get; }
    }

    public delegate void PropertyValueChangedEventHandler(object sender, PropertyValueChangedEventArgs e);

    public class PropertyGrid : ContentControl
    {
        public static readonly RoutedEvent PropertyValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(PropertyValueChanged),
            RoutingStrategy.Bubble, typeof(PropertyValueChangedEventHandler), typeof(PropertyGrid));
        public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register(nameof(SelectedObject), typeof(object), typeof(PropertyGrid),
            new PropertyMetadata(null, (d, e) => ((PropertyGrid)d).Update()));

        public object SelectedObject
        {
            get => GetValue(SelectedObjectProperty);
            set => SetValue(SelectedObjectProperty, value);
        }

        public event PropertyValueChangedEventHandler PropertyValueChanged
        {
            add => AddHandler(PropertyValueChangedEvent, value);
            remove => RemoveHandler(PropertyValueChangedEvent, value);
        }

        // lists the selected object's properties anew
        public void Update()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var selected = SelectedObject;
            if (selected != null)
            {
                // Properties appear in TypeDescriptor's order in one flat list, each as text. The
                // toolkit's grid groups them by category and picks an editor by type, such as a
                // check box for bool.
                foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(selected))
                {
                    if (!property.IsBrowsable) continue;
                    var row = grid.RowDefinitions.Count;
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var label = new TextBlock { Text = property.DisplayName, Margin = new Thickness(2) };
                    var box = new TextBox { IsReadOnly = property.IsReadOnly, Margin = new Thickness(2) };
                    var old = property.GetValue(selected);
                    box.SetBinding(TextBox.TextProperty, new Binding(property.Name)
                    {
                        Source = selected,
                        Mode = property.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                        NotifyOnSourceUpdated = true,
                    });
                    // PropertyValueChanged is raised only when a text box writes its value back on
                    // losing focus. old then moves on, so the next event carries the previous
                    // value.
                    box.SourceUpdated += (s, e) =>
                    {
                        var now = property.GetValue(selected);
                        RaiseEvent(new PropertyValueChangedEventArgs(PropertyValueChangedEvent, this, old, now));
                        old = now;
                    };
                    Grid.SetRow(label, row);
                    Grid.SetRow(box, row);
                    Grid.SetColumn(box, 1);
                    grid.Children.Add(label);
                    grid.Children.Add(box);
                }
            }
            Content = grid;
        }
    }
}

namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    // The program imports this namespace; it uses none of its attributes.
    internal static class NamespaceMarker
    {
    }
}
