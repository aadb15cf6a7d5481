/*
 * Hosts a ribbon window that embeds a Chromium browser showing a local html/index.html page and
 * hands user actions to a Controller created with the window. The constructor order matters: named
 * controls must exist before the Controller is built, and the legacy binding flag is set in
 * InitializeChromium before CEFBinder is registered for the page's JavaScript. A splash screen
 * stays up until the browser stops loading, and its closing is what triggers
 * controller.OnSplashScreenClosed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Navigation;
using CefSharp;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Fluent;

namespace Fotkopis
{
    /// <summary>
    /// Property-grid entry: DisplayName supplies the labels and ReadOnly(true) keeps both values
    /// from being edited in the grid.
    /// </summary>
    [DisplayName("Fotky")]
    public class MultiplePhotoInfoVM
    {
        [DisplayName("Cesta"), ReadOnly(true)]
        public string Path { get; set; }
        [DisplayName("Vybráno"), ReadOnly(true)]
        public int Count { get; internal set; }
    }

    // checks the radio button whose ConverterParameter is the bound enum value
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // True only when the bound value equals this button's parameter.
            return Equals(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unchecking returns Binding.DoNothing so the source keeps its value; only the newly
            // checked button writes its parameter back.
            return (bool)value ? parameter : Binding.DoNothing;
        }
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : RibbonWindow
    {
        private Controller controller;

        public MainWindow()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            InitializeComponent();
            // Created before InitializeChromium and RegisterJsObject, because CEFBinder receives
            // this controller.
            controller = new Controller(this);
            InitializeChromium();
            chromeBrowser.RegisterJsObject("cefBinder", new CEFBinder(chromeBrowser, controller));
            chromeBrowser.LoadingStateChanged += ChromeBrowser_LoadingStateChanged;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs eArgs)
        {
            var me = (Exception)eArgs.ExceptionObject;
            // Only reports the error; this event cannot keep the process from terminating.
            MessageBox.Show("Došlo k neošetřené chybě. Prosím dejte mi vědět: " + me.Message, "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void ChromeBrowser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            if (e.IsLoading)
                return;

            // Invoked through the Dispatcher because CefSharp raises this event off the UI thread.
            Dispatcher.Invoke(() => SplashScreen.IsOpen = false);
        }

        public void InitializeChromium()
        {
            var path = string.Format("{0}\\html\\index.html", AppDomain.CurrentDomain.BaseDirectory);
            if (!File.Exists(path))
            {
                MessageBox.Show("Error The html file doesn't exists : " + path);
                this.Close();
                // Close alone would let construction carry on, so the process is ended here.
                Environment.Exit(1);
            }
            chromeBrowser.Address = path;
            CefSharpSettings.LegacyJavascriptBindingEnabled = true;
            // Focus entering the browser is moved back to the photo list, so keyboard input keeps
            // reaching the list.
            chromeBrowser.GotKeyboardFocus += (b, e) => lstPhotos.Focus();
        }

        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            controller.OpenViewerCommand_Executed(sender, null);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link with the system's default handler instead of navigating inside the
            // window.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void lstPhotos_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
                RecalcGridColumns();
        }

        public void RecalcGridColumns()
        {
            var view = lstPhotos.View as GridView;
            if (view != null)
                foreach (var c in view.Columns)
                {
                    // Auto-width (NaN) columns don't re-measure by themselves; pinning to
                    // ActualWidth and then resetting to NaN forces a fresh fit to content.
                    if (double.IsNaN(c.Width))
                        c.Width = c.ActualWidth;
                    c.Width = double.NaN;
                }
        }

        private void Spinner_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates, so a spinner value of 2.7 becomes a shift of 2.
            controller.SetGpxTimeShift((int)e.NewValue);
        }

        private void SplashScreen_IsOpenChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue == true)
                return;

            controller.OnSplashScreenClosed();
        }
    }
}
