/*
 * Stand-in for CefSharp.Wpf, which this machine's package registry does not serve: only the
 * members that Fotkopis calls. No browser is embedded; the control shows the address it was given,
 * and once that is set it reports the page as loaded, as the real one does, so the program's start
 * goes on. Scripts sent to the page are dropped.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl
    {
        private string address;

        public string Address
        {
            get => address;
            set
            {
                address = value;
                Content = value;
                // raised after the caller has subscribed, as the real page loads later
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    IsBrowserInitialized = true;
                    LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
                }));
            }
        }

        public bool IsBrowserInitialized { get; private set; }

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public void RegisterJsObject(string name, object objectToBind)
        {
        }
    }
}

namespace CefSharp
{
    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; }
    }

    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }
    }

    public static class Cef
    {
        public static void Shutdown()
        {
        }
    }

    public static class WebBrowserExtensions
    {
        public static void ExecuteScriptAsync(this Wpf.ChromiumWebBrowser browser, string script)
        {
        }

        public static void ShowDevTools(this Wpf.ChromiumWebBrowser browser)
        {
        }
    }
}
