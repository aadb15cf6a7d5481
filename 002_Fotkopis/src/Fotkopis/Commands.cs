/*
 * Declares the application's routed UI commands as static read-only objects, so that menus,
 * buttons and command bindings can all refer to one shared instance per action. Each command is
 * built from a display text, a name and the owning type. Some commands also carry keyboard
 * shortcuts in an input gesture collection. The others start only from elements or code bound to
 * them.
 */
using System.Windows.Input;

namespace Fotkopis
{
    /// <summary>
    /// Holds only static fields, so the commands exist once for the whole process and compare by
    /// reference in bindings.
    /// </summary>
    public static class Commands
    {
    	/// <summary>
    	/// The first argument is the text shown in menus and the second the command's name; here
    	/// both are the same.
    	/// </summary>
    	public static readonly RoutedUICommand SelectSpecial    = new RoutedUICommand("SelectSpecial", "SelectSpecial", typeof(Commands));
    	public static readonly RoutedUICommand BrowseForExifTool = new RoutedUICommand("BrowseForExifTool", "BrowseForExifTool", typeof(Commands));
		public static readonly RoutedUICommand InvertSelection   = new RoutedUICommand("Obrátit", "InvertSelection", typeof(Commands), new InputGestureCollection { new KeyGesture(Key.I, ModifierKeys.Control) });
		public static readonly RoutedUICommand UseGpxPosition    = new RoutedUICommand("UseGpxPosition", "UseGpxPosition", typeof(Commands), new InputGestureCollection { new KeyGesture(Key.G, ModifierKeys.Control) });
		public static readonly RoutedUICommand ShiftTime         = new RoutedUICommand("ShiftTime", "ShiftTime", typeof(Commands));
		/// <summary>
		/// Ctrl+F12 and the Ctrl+Shift+F12 of DebugView do not clash, because a KeyGesture requires
		/// its modifiers to match exactly.
		/// </summary>
		public static readonly RoutedUICommand Debug             = new RoutedUICommand("Debug", "Debug", typeof(Commands), new InputGestureCollection { new KeyGesture(Key.F12, ModifierKeys.Control) });
		public static readonly RoutedUICommand DrawBorder        = new RoutedUICommand("DrawBorder", "DrawBorder", typeof(Commands));
		public static readonly RoutedUICommand DebugGpx          = new RoutedUICommand("DebugGpx", "DebugGpx", typeof(Commands));
		public static readonly RoutedUICommand DebugView         = new RoutedUICommand("DebugView", "DebugView", typeof(Commands), new InputGestureCollection { new KeyGesture(Key.F12, ModifierKeys.Control | ModifierKeys.Shift) });
		public static readonly RoutedUICommand GetDescriptions   = new RoutedUICommand("Popisy", "GetDescriptions", typeof(Commands), new InputGestureCollection { new KeyGesture(Key.P, ModifierKeys.Control) });
		public static readonly RoutedUICommand GetElevations     = new RoutedUICommand("Výška", "GetElevations", typeof(Commands), new InputGestureCollection { new KeyGesture(Key.E, ModifierKeys.Control) });
		/// <summary>
		/// Ctrl+Enter triggers this command; a plain Enter does not, because the Control modifier
		/// must be held.
		/// </summary>
		public static readonly RoutedUICommand OpenViewer		 = new RoutedUICommand("Prohlížeč", "OpenViewer", typeof(Commands), new InputGestureCollection { new KeyGesture(Key.Enter, ModifierKeys.Control) });
		/// <summary>
		/// Alt+V rather than Ctrl+V, so it sits beside the standard paste shortcut instead of
		/// replacing it.
		/// </summary>
		public static readonly RoutedUICommand PasteSpecial      = new RoutedUICommand("PasteSpecial", "PasteSpecial", typeof(Commands), new InputGestureCollection { new KeyGesture(Key.V, ModifierKeys.Alt) });
		/// <summary>
		/// PasteAltitude, PasteCoords and PasteDescription have no gesture, so they run only
		/// through elements or code bound to them.
		/// </summary>
		public static readonly RoutedUICommand PasteAltitude     = new RoutedUICommand("PasteAltitude", "PasteAltitude", typeof(Commands));
		public static readonly RoutedUICommand PasteCoords       = new RoutedUICommand("PasteCoords", "PasteCoords", typeof(Commands));
		public static readonly RoutedUICommand PasteDescription  = new RoutedUICommand("PasteDescription", "PasteDescription", typeof(Commands));
		public static readonly RoutedUICommand OpenGpx           = new RoutedUICommand("OpenGpx", "OpenGpx", typeof(Commands));
		public static readonly RoutedUICommand ClearGpx          = new RoutedUICommand("ClearGpx", "ClearGpx", typeof(Commands));
		public static readonly RoutedUICommand DumpExif          = new RoutedUICommand("DumpExif", "DumpExif", typeof(Commands));
		public static readonly RoutedUICommand RestoreTimeStamp  = new RoutedUICommand("RestoreTimeStamp", "RestoreTimeStamp", typeof(Commands));
		public static readonly RoutedUICommand Delete            = new RoutedUICommand("Delete", "Delete", typeof(Commands));
		/// <summary>
		/// No gesture is set, so a long operation can be cancelled only through a bound element or
		/// code.
		/// </summary>
		public static readonly RoutedUICommand CancelLongOperation = new RoutedUICommand("CancelLongOperation", "CancelLongOperation", typeof(Commands));
    }
}
