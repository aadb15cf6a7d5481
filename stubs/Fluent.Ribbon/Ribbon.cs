/*
 * Stand-in for Fluent.Ribbon, which this machine's package registry does not serve: the ribbon
 * controls that Fotkopis's XAML and code use, each on the nearest plain WPF control. The ribbon is
 * a tab control whose first tab holds the backstage menu; Header works as the content where the
 * plain control has none.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:fluent-ribbon", "Fluent")]

namespace Fluent
{
    public class RibbonWindow : Window
    {
    }

    public class Ribbon : TabControl
    {
        private readonly TabItem menuTab = new TabItem { Header = "Soubor" };

        public StartScreen StartScreen { get; set; }

        public Backstage Menu
        {
            get => menuTab.Content as Backstage;
            set
            {
                menuTab.Content = value;
                if (!Items.Contains(menuTab))
                    Items.Insert(0, menuTab);
            }
        }
    }

    public class StartScreen : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(StartScreen),
            new PropertyMetadata(false, (d, e) => ((StartScreen)d).IsOpenChanged?.Invoke(d, e)));

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public event DependencyPropertyChangedEventHandler IsOpenChanged;
    }

    public class Backstage : ContentControl
    {
        /// <summary>
        /// A plain property that opens nothing, unlike Fluent.Ribbon, where setting IsOpen shows or
        /// hides the backstage.
        /// </summary>
        public bool IsOpen { get; set; }
    }

    public class BackstageTabControl : TabControl
    {
    }

    public class BackstageTabItem : TabItem
    {
    }

    [ContentProperty(nameof(Groups))]
    public class RibbonTabItem : TabItem
    {
        private readonly StackPanel groups = new StackPanel { Orientation = Orientation.Horizontal };

        public RibbonTabItem()
        {
            Content = groups;
        }

        public UIElementCollection Groups => groups.Children;
    }

    public class RibbonGroupBox : HeaderedItemsControl
    {
    }

    public class Button : System.Windows.Controls.Button
    {
        public object Header { get => Content; set => Content = value; }
    }

    public class DropDownButton : System.Windows.Controls.MenuItem
    {
    }

    public class MenuItem : System.Windows.Controls.MenuItem
    {
    }

    public class RadioButton : System.Windows.Controls.RadioButton
    {
        public object Header { get => Content; set => Content = value; }
    }

    /// <summary>
    /// A snapping slider with the header as tooltip, unlike Fluent.Ribbon's Spinner, a text box
    /// with up and down buttons.
    /// </summary>
    public class Spinner : Slider
    {
        public Spinner()
        {
            TickFrequency = 1;
            IsSnapToTickEnabled = true;
        }

        public object Header { get => ToolTip; set => ToolTip = value; }
    }
}
