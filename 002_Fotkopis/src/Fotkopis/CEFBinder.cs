/*
 * Forwards a position for an item id to a controller held in static fields, so every instance
 * shares it.
 */
using CefSharp.Wpf;

namespace Fotkopis
{
	public class CEFBinder
	{
		static ChromiumWebBrowser browser;
		static Controller controller;

		public CEFBinder(ChromiumWebBrowser originalBrowser, Controller controller)
		{
			browser = originalBrowser;
			CEFBinder.controller = controller;
		}

		public void setPosition(string id, double lon, double lat)
		{
			// Arguments arrive longitude first, but the controller takes latitude first.
			controller.SetPosition(id, lat, lon);
		}
	}
}
