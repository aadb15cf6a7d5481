/*
 * Runs the photo-geotagging window: it wires each menu and keyboard command of the main window to
 * handlers that read and change the selected photos, the map, the thumbnail and the property grid.
 * Start-up runs in three steps. The constructor binds the commands and loads stored settings. A
 * background worker checks for a newer version. OnSplashScreenClosed unpacks data archives, lists
 * the geographic databases and opens the stored one. Long jobs (reading a folder, saving, looking
 * up descriptions or elevations) run on the thread pool and share miscVM, which carries progress,
 * the busy message and the BeingCanceled flag that their loops poll. UpdatePanes, UpdateMap and
 * the thumbnail queue bring the view back in line after any change.
 */
using CefSharp;
using GeoDB;
using Microsoft.Win32;
using BellaRa;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Fotkopis
{
	/// <summary>
	/// Owns no data of its own beyond the fields below; every handler works on the photos currently
	/// bound to wnd.lstPhotos, casting each list item to PhotoVM.
	/// </summary>
	public class Controller
	{
		/// <summary>
		/// Main window whose controls every handler reads and writes; it is set once in the
		/// constructor before any binding is made.
		/// </summary>
		public MainWindow wnd;
		/// <summary>
		/// Stays null until LoadPhotoFolder runs; GpxExists_CanExecute tests for null, and the
		/// selection handler reads its Path.
		/// </summary>
		public PhotoFolder photoFolder;
		/// <summary>
		/// Toggled by ToggleDebugView_Executed; while true, a map click in SetPosition goes to
		/// DebugViewSetPosition instead of moving the selected photos.
		/// </summary>
		public bool debugView;
		/// <summary>
		/// True while LoadThumbnails is draining the queue; saving and timestamp restore refuse to
		/// start while it is set, and LoadThumbnails uses it so that only one loop runs at a time.
		/// </summary>
		private bool thumbnailLoading;

		/// <summary>
		/// Shared view model holding settings, busy-indicator text, progress and the cancel flags;
		/// worker tasks write ProgressValue and read BeingCanceled on it.
		/// </summary>
		public MiscVM miscVM = new MiscVM();

		/// <summary>
		/// Open geographic database, replaced whenever SelectedGeoDB changes; it stays null until
		/// one opens, and GetDescriptionsCommand_Executed returns early while it is null.
		/// </summary>
		public GeoDB.GeoDB geodb;

		/// <summary>
		/// Photos waiting for a thumbnail; ShowThumbnail adds an item only if it is not already
		/// queued, and LoadThumbnails removes items and clears the queue once it shows one.
		/// </summary>
		private Queue<PhotoVM> thumbnailQueue = new Queue<PhotoVM>();
		/// <summary>
		/// Handed to PasteSpecialForm each time that dialog opens; the options applied are the
		/// dialog's own pasteOptions after it closes with true.
		/// </summary>
		private PasteOptionsVM pasteOptions = new PasteOptionsVM();
		
		/// <summary>
		/// SetupBindings must come before Run, and Run loads the settings, so miscVM holds the
		/// stored paths before OnSplashScreenClosed reads them.
		/// </summary>
		public Controller(MainWindow wnd)
		{
			this.wnd = wnd;
			SetupBindings();
			Run();
		}
		
		/// <summary>
		/// OverrideMetadata on FrameworkElement may be done only once per process, so Run must not
		/// be called a second time; it makes WPF format numbers and dates in the current culture.
		/// </summary>
		void Run()
		{
			FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
			LoadSettings();

			// The check runs on a BackgroundWorker so that the ten-second wait and the download do
			// not block the UI thread.
			var worker = new BackgroundWorker();
			worker.DoWork += CheckForUpdates;
			worker.RunWorkerAsync();
		}

		private void CheckForUpdates(object sender, DoWorkEventArgs e)
		{
			// Delays the check so that it does not compete with start-up work.
			System.Threading.Thread.Sleep(10000);
			var currentversion = miscVM.AppVersion;
			WebClient wc = new WebClient();
			// Any failure while downloading or showing the prompt is swallowed, so the check never
			// reports network errors; the WebClient is disposed in every case.
			try
			{
				var latestversion = wc.DownloadString("http://www.vendor.example/fotkopis/version.txt");
				if (currentversion.StartsWith(latestversion))
				{
					return;
				}
				// The worker thread cannot show a dialog, so the prompt is marshalled to the UI
				// thread through the window's dispatcher.
				wnd.Dispatcher.Invoke(() =>
				{
					if (MessageBox.Show("Je k dispozici nová verze aplikace. Chcete otevřít webové stránky aplikace s novou instalací?", "Fotkopis", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
					{
						System.Diagnostics.Process.Start("http://www.vendor.example/fotkopis/");
					}

				});
			}
			catch { }
			finally { wc.Dispose(); }
		}

		/// <summary>
		/// Reacts only to SelectedGeoDB. It is subscribed in OnSplashScreenClosed, so a selection
		/// made there or later in the settings opens the chosen database file.
		/// </summary>
		private void MiscVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "SelectedGeoDB")
			{
				// SelectedGeoDB is a name/path pair; an empty path leaves the currently open
				// database untouched.
				if (!miscVM.SelectedGeoDB.Value.IsNullOrEmpty())
				{
					// The previous database is closed before it is replaced, so at most one
					// instance stays open through this field.
					if (geodb != null)
					{
						geodb.Close();
						geodb = null;
					}
					// The path is stored before the existence check, so even a missing file is
					// remembered and later written out by SaveSettings.
					miscVM.SettingsGeoDBPath = miscVM.SelectedGeoDB.Value;
					if (!File.Exists(miscVM.SettingsGeoDBPath))
					{
						MessageBox.Show("Nenašel se soubor se zeměpisnými daty. Je třeba ho nahrát do podadresáře geodb. Jinak program nebude fungovat...", "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Exclamation);
					}
					else
					{
						try
						{
							// If the constructor or either getter throws, geodb may hold a
							// half-read instance or stay null; the user only sees the warning.
							geodb = new GeoDB.GeoDB(miscVM.SettingsGeoDBPath);
							miscVM.GeoDbName = geodb.GetDbName();
							miscVM.GeoDbVersion = geodb.GetDbVersion();
						}
						catch
						{
							MessageBox.Show("Nepodařil se otevřít se soubor se zeměpisnými daty. Je třeba ho nahrát do podadresáře geodb. Jinak program nebude fungovat...", "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Exclamation);
						}
					}
				}
			}
		}

		/// <summary>
		/// Start-up sequence after the splash screen. It ensures the geodb folder exists, unpacks
		/// any zip archives in it, checks the ExifTool path, lists the databases and selects the
		/// stored one. Because async void, exceptions outside the try block surface on the
		/// dispatcher.
		/// </summary>
		internal async void OnSplashScreenClosed()
		{
			wnd.busyIndicator.DataContext = miscVM;
			miscVM.CanCancel = false;
			// The folder sits beside the executable and is created if missing, so the enumerations
			// below never hit a missing directory.
			string geodbdir = StringExtension.AppendPath(AppDomain.CurrentDomain.BaseDirectory, "geodb");
			Directory.CreateDirectory(geodbdir);
			wnd.busyIndicator.IsBusy = false;
			// Subscribing here, before LoadGeoDBList and the stored-path lookup, is what makes
			// their SelectedGeoDB assignments actually open a database.
			miscVM.PropertyChanged += MiscVM_PropertyChanged;


			try
			{
				// Unpacking only starts when at least one zip exists, so a normal start shows no
				// busy overlay.
				if (Directory.EnumerateFiles(geodbdir, "*.zip").Any())
				{
					await UnpackDataFiles(geodbdir, ".gdb");
				}
			}
			catch (Exception e)
			{
				// UnpackDataFiles leaves the busy indicator on when extraction throws, so it is
				// switched off here before the message.
				wnd.busyIndicator.IsBusy = false;

				MessageBox.Show("Instalace datových souborů se nezdařila: " + e.Message);
			}

			// With no stored path, ExifTool is expected next to the executable; the existence
			// check that follows warns either way.
			if (miscVM.SettingsExifToolPath.IsNullOrEmpty())
			{
				miscVM.SettingsExifToolPath = StringExtension.AppendPath(AppDomain.CurrentDomain.BaseDirectory, "exiftool.exe");
			}
			if (!File.Exists(miscVM.SettingsExifToolPath))
			{
				MessageBox.Show("Nenašel se ExifTool. Je třeba ho nainstalovat (je zdarma ke stažení) a nastavit na něj cestu v nastaveních. Jinak program nebude fungovat...", "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
			LoadGeoDBList(geodbdir);
			// The stored path is matched against the Value of each listed database; if no file in
			// the list has that path, nothing is opened and the user is told to pick another.
			if (!miscVM.SettingsGeoDBPath.IsNullOrEmpty())
			{
				var set = miscVM.GeoDbs.Where(x => x.Value == miscVM.SettingsGeoDBPath);
				if (set.Any())
				{
					miscVM.SelectedGeoDB = set.First();
				}
				else
				{
					MessageBox.Show("Zvolený datový soubor se nenašel, vyberte jiný v nastaveních. Jinak program nebude fungovat...", "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}
			}
		}

		/// <summary>
		/// Opens each .gdb file just long enough to read its name, then adds a name-to-path entry.
		/// A file that fails to open, or whose name is already listed, throws inside the try and is
		/// skipped. When no path is stored, a default is chosen.
		/// </summary>
		private void LoadGeoDBList(string geodbdir)
		{
			foreach (var file in Directory.EnumerateFiles(geodbdir, "*.gdb"))
			{
				try
				{
					var geodb = new GeoDB.GeoDB(file);
					var name = geodb.GetDbName();
					geodb.Close();
					miscVM.GeoDbs.Add(name, file);
					// After each addition the dictionary is rebuilt from its entries sorted by
					// name.
					miscVM.GeoDbs = miscVM.GeoDbs.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
				}
				catch { }
			}
			// A default is picked only on first use, when no path is stored: the entry named
			// Evropa wins, then Česko, otherwise the first entry in sorted order.
			if (miscVM.SettingsGeoDBPath.IsNullOrEmpty() && miscVM.GeoDbs.Any())
			{
				if (miscVM.GeoDbs.ContainsKey("Evropa"))
				{
					miscVM.SelectedGeoDB = miscVM.GeoDbs.Where(x => x.Key == "Evropa").FirstOrDefault();
				}
				else if (miscVM.GeoDbs.ContainsKey("Česko"))
				{
					miscVM.SelectedGeoDB = miscVM.GeoDbs.Where(x => x.Key == "Česko").FirstOrDefault();
				}
				else
				{
					miscVM.SelectedGeoDB = miscVM.GeoDbs.First();
				}
			}
		}

		/// <summary>
		/// Extracts every archive entry whose name ends with the extension into geodbdir,
		/// overwriting existing files, then deletes the archive. The work runs on the thread pool
		/// with the busy overlay on. Any exception propagates to the caller with the overlay still
		/// shown.
		/// </summary>
		async Task UnpackDataFiles(string geodbdir, string extension)
		{
			var zipFiles = Directory.EnumerateFiles(geodbdir, "*.zip");
			// The backstage view is closed before the busy overlay is switched on.
			wnd.Backstage.IsOpen = false;
			wnd.busyIndicator.IsBusy = true;
			miscVM.ProgressBarIndeterminate = true;
			miscVM.CanCancel = false;
			miscVM.BusyMessage = "Probíhá instalace datových souborů...";
			await Task.Run(() =>
			{
				foreach (var file in zipFiles)
				{
					using (ZipArchive archive = ZipFile.OpenRead(file))
					{
						// entry.Name has no folder part, so nested entries land flat in geodbdir;
						// two entries with the same name overwrite each other and the later one
						// stays.
						foreach (ZipArchiveEntry entry in archive.Entries.Where(x => x.Name.EndsWith(extension)))
						{
							entry.ExtractToFile(StringExtension.AppendPath(geodbdir, entry.Name), true);
						}
					}
					// An archive is deleted only after all its entries have been extracted; if
					// extraction throws, the archive remains and is tried again on the next start.
					File.Delete(file);
				}
			});
			wnd.busyIndicator.IsBusy = false;
		}

		/// <summary>
		/// Hooks window events and registers every command. The CanExecute handlers set the rules:
		/// General needs any photos, SomeSelected one or more selected, OneSelected exactly one,
		/// HasPosition a selected photo with both coordinates, Changed a modified selected photo,
		/// Paste clipboard data plus a selection.
		/// </summary>
		void SetupBindings()
		{
			wnd.Closing += MainWindow_Closing;
			wnd.lstPhotos.SelectionChanged += LstPhotos_SelectionChanged;
			wnd._propertyGrid.PropertyValueChanged += _propertyGrid_PropertyValueChanged;

			#region CommandBindings
			// Opens the embedded browser's developer tools.
			wnd.CommandBindings.Add(new CommandBinding(Commands.Debug, new ExecutedRoutedEventHandler((x, y) => { wnd.chromeBrowser.ShowDevTools(); }), new CanExecuteRoutedEventHandler((x, e) => { e.CanExecute = true; })));
			wnd.CommandBindings.Add(new CommandBinding(Commands.BrowseForExifTool, BrowseForExifToolCommand_Executed, new CanExecuteRoutedEventHandler((x, e) => { e.CanExecute = true; })));
			wnd.CommandBindings.Add(new CommandBinding(Commands.DebugGpx, DebugGpx_Executed, new CanExecuteRoutedEventHandler((x, e) => { e.CanExecute = true; })));
			wnd.CommandBindings.Add(new CommandBinding(Commands.DebugView, ToggleDebugView_Executed, new CanExecuteRoutedEventHandler((x, e) => { e.CanExecute = true; })));
			wnd.CommandBindings.Add(new CommandBinding(Commands.DrawBorder, DrawBorder_Executed, new CanExecuteRoutedEventHandler((x, e) => { e.CanExecute = true; })));
			wnd.CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, OpenCommand_Executed));
			wnd.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, CloseCommand_Executed));
			wnd.CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, SelectCommand_Executed, General_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.InvertSelection, InvertSelectionCommand_Executed, General_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.GetDescriptions, GetDescriptionsCommand_Executed, HasPosition_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.GetElevations, GetElevationsCommand_Executed, HasPosition_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.OpenViewer, OpenViewerCommand_Executed, OneSelected_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, CopyCommand_Executed, OneSelected_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, PasteCommand_Executed, PasteCommand_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.PasteSpecial, PasteSpecial_Executed, PasteCommand_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.PasteAltitude, PasteAltitudeCommand_Executed, PasteCommand_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.PasteCoords, PasteCoordsCommand_Executed, PasteCommand_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.PasteDescription, PasteDescription_Executed, PasteCommand_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.SelectSpecial, SelectSpecial_Executed, General_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, SaveCommand_Executed, Changed_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, UndoCommand_Executed, Changed_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.Delete, DeleteCommand_Executed, SomeSelected_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.UseGpxPosition, UseGpxPosition_Executed, UseGpxPosition_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.OpenGpx, OpenGpx_Executed, General_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.ClearGpx, ClearGpx_Executed, GpxExists_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.ShiftTime, ShiftTime_Executed, SomeSelected_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.DumpExif, DumpExif_Executed, OneSelected_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.RestoreTimeStamp, RestoreTimeStamp_Executed, SomeSelected_CanExecute));
			wnd.CommandBindings.Add(new CommandBinding(Commands.CancelLongOperation, CancelLongOperation_Executed, new CanExecuteRoutedEventHandler((x, e) => { e.CanExecute = true; })));
			wnd.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, Help_Executed, new CanExecuteRoutedEventHandler((x, e) => { e.CanExecute = true; })));
			#endregion
		}

		/// <summary>
		/// Opens the help page with the system's default handler.
		/// </summary>
		private void Help_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Process.Start("http://www.vendor.example/fotkopis/help.html");
		}

		/// <summary>
		/// Only raises flags: the save, description, elevation and folder-read loops poll
		/// BeingCanceled and stop after their current item, and clearing CanCancel keeps the button
		/// from being pressed twice.
		/// </summary>
		private void CancelLongOperation_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			miscVM.CanCancel = false;
			miscVM.BeingCanceled = true;
		}

		/// <summary>
		/// Blocked while thumbnails load. A single photo proceeds at once; several need
		/// confirmation. The loop stops at the first error text, but panes still refresh and the
		/// completion message is still shown.
		/// </summary>
		private void RestoreTimeStamp_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (thumbnailLoading)
			{
				MessageBox.Show("Moment, generují se náhledy.", "Fotkopis");
				return;
			}
			if (wnd.lstPhotos.SelectedItems.Count == 1 || (wnd.lstPhotos.SelectedItems.Count > 1 && MessageBox.Show("Změnit datum u více fotek?", "Fotkopis", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK))
			{
				foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
				{
					var err = item.RestoreTimeStamp(miscVM.SettingsExifToolPath);
					// RestoreTimeStamp returns an empty string on success; any other text is shown
					// as the error and ends the loop.
					if(err != "")
					{
						MessageBox.Show(err);
						break;
					}
				}
				UpdatePanes();
				MessageBox.Show("Hotovo", "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}
		}

		/// <summary>
		/// Shows the raw metadata that MetadataIO reads from the first file of the one selected
		/// photo; OneSelected_CanExecute guarantees exactly one selection.
		/// </summary>
		private void DumpExif_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var exiftool = new MetadataIO(miscVM.SettingsExifToolPath);
			var ph = wnd.lstPhotos.SelectedItem as PhotoVM;
			MessageBox.Show(exiftool.ReadMetadata(ph.Filenames.First()), "Fotkopis");
		}

		/// <summary>
		/// Adds the dialog's TimeShift to each selected photo that has an exposure time; photos
		/// without one are left alone. A shift of 1:30 moves 10:00 to 11:30, and a negative shift
		/// moves times back.
		/// </summary>
		private void ShiftTime_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var dlg = new ShiftTime();
			if (dlg.ShowDialog() == true)
			{
				foreach (PhotoVM ph in wnd.lstPhotos.SelectedItems)
				{
					if (ph.ExposureTime.HasValue)
					{
						ph.ExposureTime = ph.ExposureTime.Value.Add(dlg.TimeShift);
					}
				}
				UpdatePanes();
				UpdateMap();
			}
		}

		/// <summary>
		/// The value is stored as given and multiplied by 60 before pairing, so 5 becomes 300.
		/// Pairing and redrawing run only once the window and browser are initialized; before that
		/// only the stored value changes.
		/// </summary>
		internal void SetGpxTimeShift(int value)
		{
			miscVM.GpxTimeShift = value;
			if (wnd.IsInitialized && wnd.chromeBrowser.IsBrowserInitialized)
			{
				photoFolder.PairGPXData(miscVM.GpxTimeShift * 60, miscVM.SettingsGpxAveraging);
				UpdatePanes();
				UpdateMap();
			}
		}

		/// <summary>
		/// Enabled only when a folder is open and it holds GPX data.
		/// </summary>
		private void GpxExists_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = photoFolder != null && photoFolder.gpxData.Any();
		}

		/// <summary>
		/// Removes loaded GPX tracks and resets the time shift to 0, so a later GPX load starts
		/// without an offset.
		/// </summary>
		private void ClearGpx_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			photoFolder.ClearGPX();
			miscVM.GpxTimeShift = 0;
			UpdatePanes();
			UpdateMap();
		}

		/// <summary>
		/// Loads every chosen GPX file first and pairs once afterwards, using the current time
		/// shift (times 60) and the averaging setting.
		/// </summary>
		private void OpenGpx_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var dlg = new OpenFileDialog();
			dlg.Filter = "GPX|*.gpx";
			dlg.Multiselect = true;
			dlg.Title = "Vybrat soubory GPX";
			dlg.InitialDirectory = miscVM.SettingsLastGpxDir;
			if (dlg.ShowDialog() == true)
			{
				// The folder of the first chosen file becomes the next starting folder; Item1 of
				// SplitPath is its directory part.
				miscVM.SettingsLastGpxDir = dlg.FileNames.First().SplitPath().Item1;
				foreach (var item in dlg.FileNames)
				{
					photoFolder.LoadGPX(item);
				}
				photoFolder.PairGPXData(miscVM.GpxTimeShift * 60, miscVM.SettingsGpxAveraging);
				UpdatePanes();
				UpdateMap();
			}
		}

		/// <summary>
		/// Scans all listed photos, not just the selection, for unsaved changes. Any change
		/// requires confirmation; returning false keeps the window open. Settings are saved only
		/// when closing goes ahead.
		/// </summary>
		internal bool CloseApp()
		{
			bool somechange = false;
			foreach (PhotoVM item in wnd.lstPhotos.Items)
			{
				if (item.IsModified)
				{
					somechange = true;
					break;
				}
			}
			if (somechange)
			{
				// MessageBoxResult.No is passed as the default, but the buttons are OK and Cancel,
				// so any answer other than OK keeps the application running.
				if (MessageBox.Show("Jsou neuložené změny. Opravdu skončit?", "Fotkopis", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.OK)
					return false;
			}
			SaveSettings();
			return true;
		}

		/// <summary>
		/// Copies stored settings into miscVM. The casts throw if a setting is absent or of another
		/// type, and Run calls this with no handler.
		/// </summary>
		void LoadSettings()
		{
			//migrate settings from the previous version - needed if updating version
			if ((bool)Properties.Settings.Default["UpdateRequired"])
			{
				// Upgrade pulls values from the previous version's settings store; clearing and
				// saving the flag means this runs once per new version.
				Properties.Settings.Default.Upgrade();
				Properties.Settings.Default["UpdateRequired"] = false;
				Properties.Settings.Default.Save();
			}


			miscVM.SettingsExifToolPath = Properties.Settings.Default["ExifToolPath"] as string;
			miscVM.SettingsGeoDBPath = Properties.Settings.Default["GeoDBPath"] as string;
			miscVM.SettingsLastDir = Properties.Settings.Default["LastDir"] as string;
			miscVM.SettingsLastGpxDir = Properties.Settings.Default["LastGPXDir"] as string;
			miscVM.SettingsAcceptedCityPerimeter = (int)Properties.Settings.Default["AcceptedCityPerimeter"];
			miscVM.SettingsCreateBackups = (bool)Properties.Settings.Default["CreateBackups"];
			miscVM.SettingsKeepTimeStamps = (bool)Properties.Settings.Default["KeepTimeStamps"];
			miscVM.SettingsPreferTranslatedNames = (bool)Properties.Settings.Default["PreferTranslatedNames"];
			miscVM.SettingsThenPreferInternationalNames = (bool)Properties.Settings.Default["ThenPreferInternationalNames"];
			miscVM.SettingsAppendDistrictName = (bool)Properties.Settings.Default["AppendDistrictName"];
			miscVM.SettingsAppendQuarterName = (bool)Properties.Settings.Default["AppendQuarterName"];
			miscVM.SettingsGpxAveraging = (bool)Properties.Settings.Default["GpxAveraging"];
			// The service enum is stored as an int and cast back here; SaveSettings writes it with
			// the matching (int) cast.
			miscVM.SettingsElevationService = (ElevationService)Properties.Settings.Default["ElevationService"];
			miscVM.SettingsElevationServiceID = Properties.Settings.Default["ElevationServiceID"] as string;
		}

		/// <summary>
		/// When the ExifTool path is empty, nothing is written at all and a short message is shown;
		/// otherwise every setting is copied back and saved in one Save call.
		/// </summary>
		void SaveSettings()
		{
			if (miscVM.SettingsExifToolPath.IsNullOrEmpty())
			{
				MessageBox.Show("Config err");
				return;
			}
			Properties.Settings.Default["ExifToolPath"] = miscVM.SettingsExifToolPath;
			Properties.Settings.Default["GeoDBPath"] = miscVM.SettingsGeoDBPath;
			Properties.Settings.Default["LastDir"] = miscVM.SettingsLastDir;
			Properties.Settings.Default["LastGPXDir"] = miscVM.SettingsLastGpxDir;
			Properties.Settings.Default["PreferTranslatedNames"] = miscVM.SettingsPreferTranslatedNames;
			Properties.Settings.Default["ThenPreferInternationalNames"] = miscVM.SettingsThenPreferInternationalNames;
			Properties.Settings.Default["AcceptedCityPerimeter"] = miscVM.SettingsAcceptedCityPerimeter;
			Properties.Settings.Default["CreateBackups"] = miscVM.SettingsCreateBackups;
			Properties.Settings.Default["KeepTimeStamps"] = miscVM.SettingsKeepTimeStamps;
			Properties.Settings.Default["AppendDistrictName"] = miscVM.SettingsAppendDistrictName;
			Properties.Settings.Default["AppendQuarterName"] = miscVM.SettingsAppendQuarterName;
			Properties.Settings.Default["GpxAveraging"] = miscVM.SettingsGpxAveraging;
			Properties.Settings.Default["ElevationService"] = (int)miscVM.SettingsElevationService;
			Properties.Settings.Default["ElevationServiceID"] = miscVM.SettingsElevationServiceID;
			Properties.Settings.Default.Save();
		}

		private void BrowseForExifToolCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var dlg = new OpenFileDialog();
			// The dialog starts in the folder of the current ExifTool path, or with no folder when
			// none is set.
			dlg.InitialDirectory = miscVM.SettingsExifToolPath.IsNullOrEmpty() ? "" : miscVM.SettingsExifToolPath.SplitPath().Item1;
			dlg.FileName = "exiftool.exe";
			dlg.DefaultExt = "exe";
			dlg.Filter = "*.exe|*.exe";
			if (dlg.ShowDialog() == true)
			{
				miscVM.SettingsExifToolPath = dlg.FileName;
			}
		}

		/// <summary>
		/// Enabled as soon as any selected photo has a GPX-paired latitude.
		/// </summary>
		private void UseGpxPosition_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
			{
				if (item.GpxLat.HasValue)
				{
					e.CanExecute = true;
					return;
				}
			}
			e.CanExecute = false;
		}

		/// <summary>
		/// Overwrites the stored position with the GPX-paired one for each selected photo that has
		/// a GPX latitude; the longitude is copied alongside without its own check.
		/// </summary>
		private void UseGpxPosition_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
			{
				if (item.GpxLat.HasValue)
				{
					item.Lat = item.GpxLat;
					item.Lon = item.GpxLon;
				}
			}
			UpdatePanes();
		}

		/// <summary>
		/// Replaces the selection by a criterion taken from the command parameter. The selection is
		/// cleared first, so an unknown parameter leaves nothing selected.
		/// </summary>
		private void SelectSpecial_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var what = e.Parameter;

			List<PhotoVM> everything = new List<PhotoVM>();
			foreach (PhotoVM item in wnd.lstPhotos.Items)
			{
				everything.Add(item);
			}
			wnd.lstPhotos.SelectedItems.Clear();
			switch (what.ToString())
			{
				case "noGpx":
					// A photo counts as having no position when either coordinate is missing.
					foreach (PhotoVM item in everything.Where(x => (!x.Lat.HasValue || !x.Lon.HasValue)))
					{
						wnd.lstPhotos.SelectedItems.Add(item);
					}
					break;
				case "noElevation":
					foreach (PhotoVM item in everything.Where(x => (!x.Altitude.HasValue)))
					{
						wnd.lstPhotos.SelectedItems.Add(item);
					}
					break;
				case "noDescription":
					// A photo counts as undescribed only when country, city, location and state
					// are all empty; the country code is not checked.
					foreach (PhotoVM item in everything.Where(x => (x.Country.IsNullOrEmpty() && x.City.IsNullOrEmpty() && x.Location.IsNullOrEmpty() && x.State.IsNullOrEmpty())))
					{
						wnd.lstPhotos.SelectedItems.Add(item);
					}
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Exports the boundary of the selected raw-data entry as a GPX file; the command source
		/// must be the debug ListView, and an empty or absent boundary only shows a message.
		/// </summary>
		private void DebugGpx_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var list = (e.Source as System.Windows.Controls.ListView)?.SelectedItem as DebugViewVM;
			if (list?.Data?.Boundary == null || !list.Data.Boundary.Any())
			{
				MessageBox.Show("Není co uložit");
				return;
			}
			var dialog = new SaveFileDialog();
			// The suggested file name is the entry's Names text with .gpx appended.
			dialog.FileName = list.Names + ".gpx";
			dialog.DefaultExt = ".gpx";
			dialog.Filter = "GPX|*.gpx|All Files|*.*";

			// Show save file dialog box
			if (dialog.ShowDialog().Value)
			{
				// Save document
				string filename = dialog.FileName;
				GeoDB.GeoPolygon geoPolygon = new GeoPolygon(list.Data.Boundary);
				geoPolygon.WriteGpx(filename);
			}
		}

		/// <summary>
		/// The parameter picks what to draw: clear removes polygons, outer and inner pick an
		/// envelope, anything else the full boundary. Every case except clear needs a selected
		/// debug entry. Points are serialized with the invariant culture so the script always sees
		/// '.' as decimal separator.
		/// </summary>
		private void DrawBorder_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var what = e.Parameter;
			var list = (e.Source as System.Windows.Controls.ListView)?.SelectedItem as DebugViewVM;
			IEnumerable<ValueTuple<double, double>> thepoints;
			switch (what?.ToString())
			{
				case "clear":
					wnd.chromeBrowser.ExecuteScriptAsync("ClearPolygons();PickPosition()");
					return;
				case "outer":
					if (list == null) { return; }
					thepoints = list.Data?.OuterEnvelope;
					break;
				case "inner":
					if (list == null) { return; }
					thepoints = list.Data?.InnerEnvelope;
					break;
				default:
					if (list == null) { return; }
					thepoints = list.Data?.Boundary;
					break;
			}
			// When the chosen ring has no data, the map only returns to picking mode.
			if (thepoints == null)
			{
				wnd.chromeBrowser.ExecuteScriptAsync("PickPosition()");
				return;
			}
			// Two points (50.1, 14.4) and (50.2, 14.5) become [[50.1, 14.4], [50.2, 14.5]]; the
			// bounding box follows as four more arguments.
			var parseable = "[" + string.Join(", ", thepoints.Select(i => "[" + i.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + i.Item2.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]")) + "]";
			wnd.chromeBrowser.ExecuteScriptAsync("DrawPolygon(" + parseable + ", " + list.Data.MinLat.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + list.Data.MinLon.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + list.Data.MaxLat.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + list.Data.MaxLon.ToString(System.Globalization.CultureInfo.InvariantCulture) + ");PickPosition()");
		}

		/// <summary>
		/// Switches which list is visible; entering debug view also clears the map markers so only
		/// debug polygons show.
		/// </summary>
		private void ToggleDebugView_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (debugView)
			{
				wnd.lstRawData.Visibility = Visibility.Hidden;
				wnd.lstPhotos.Visibility = Visibility.Visible;
			}
			else
			{
				wnd.lstRawData.Visibility = Visibility.Visible;
				wnd.lstPhotos.Visibility = Visibility.Hidden;
				wnd.chromeBrowser.ExecuteScriptAsync("ClearMarkers();PickPosition();");
			}
			debugView = !debugView;
		}

		/// <summary>
		/// Save and Undo are enabled only when at least one selected photo is modified.
		/// </summary>
		private void Changed_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
			{
				if (item.IsModified)
				{
					e.CanExecute = true;
					return;
				}
			}
			e.CanExecute = false;
		}

		/// <summary>
		/// Descriptions and elevations need at least one selected photo with both coordinates.
		/// </summary>
		private void HasPosition_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
			{
				if (item.Lat.HasValue && item.Lon.HasValue)
				{
					e.CanExecute = true;
					return;
				}
			}
			e.CanExecute = false;
		}

		/// <summary>
		/// The custom clipboard format is the one CopyCommand_Executed writes, so paste stays
		/// disabled after other applications replace the clipboard.
		/// </summary>
		private void PasteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = Clipboard.ContainsData("FotkopisMetadata") && wnd.lstPhotos.SelectedItems.Count > 0;
		}

		private void General_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = wnd.lstPhotos.Items.Count > 0;
		}

		private void SomeSelected_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = wnd.lstPhotos.SelectedItems.Count > 0;
		}

		private void OneSelected_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = wnd.lstPhotos.SelectedItems.Count == 1;
		}

		private void PasteSpecial_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var dlg = new PasteSpecialForm(pasteOptions);
			// A null result (dialog closed without a choice) is treated as cancel.
			if (dlg.ShowDialog() ?? false)
			{
				PasteSpecial(dlg.pasteOptions);
			}
		}

		/// <summary>
		/// Each paste preset builds fresh options with only some fields set and reuses
		/// PasteSpecial.
		/// </summary>
		private void PasteAltitudeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var po = new PasteOptionsVM { Altitude = true };
			PasteSpecial(po);
		}

		private void PasteCoordsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var po = new PasteOptionsVM { Coords = true };
			PasteSpecial(po);
		}

		private void PasteDescription_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// The description preset pastes the five text fields but never coordinates or
			// altitude.
			var po = new PasteOptionsVM { City = true, Country = true, CountryCode = true, Location = true, State = true };
			PasteSpecial(po);
		}


		/// <summary>
		/// Uses the WinForms folder dialog, owned by the WPF window via GetIWin32Window; the chosen
		/// folder is remembered before loading.
		/// </summary>
		internal async void OpenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			wnd.Backstage.IsOpen = false;
			var dlg = new System.Windows.Forms.FolderBrowserDialog
			{
				Description = "Zvolte adresář s fotkama...",
				SelectedPath = miscVM.SettingsLastDir
			};
			var result = dlg.ShowDialog(wnd.GetIWin32Window());
			if (result == System.Windows.Forms.DialogResult.OK)
			{
				miscVM.SettingsLastDir = dlg.SelectedPath;
				await LoadPhotoFolder(dlg.SelectedPath);
			}
		}

		internal void CloseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			wnd.Close();
		}

		/// <summary>
		/// The parameter "Position", "Descriptions" or "Both" becomes two flags for ClearMetadata;
		/// any other value passes false for both. Several photos need confirmation.
		/// </summary>
		private async void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (wnd.lstPhotos.SelectedItems.Count == 1 || (wnd.lstPhotos.SelectedItems.Count > 1 && System.Windows.MessageBox.Show("Smazat metadata u více fotek?", "Fotkopis", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK))
			{
				foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
				{	
					item.ClearMetadata((string)e.Parameter == "Position" || (string)e.Parameter == "Both", (string)e.Parameter == "Descriptions" || (string)e.Parameter == "Both");
				}
				await UpdateMapAndImage();
				UpdatePanes();
			}
		}

		/// <summary>
		/// Calls Undo on each selected photo, with confirmation when more than one is selected,
		/// then redraws map, thumbnail and panes.
		/// </summary>
		private async void UndoCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (wnd.lstPhotos.SelectedItems.Count == 1 || (wnd.lstPhotos.SelectedItems.Count > 1 && MessageBox.Show("Obnovit metadata u více fotek?", "Fotkopis", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK))
			{
				foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
				{
					item.Undo();
				}
				await UpdateMapAndImage();
				UpdatePanes();
			}
		}

		/// <summary>
		/// Saves selected photos one at a time on the thread pool, each Save returning (fatal,
		/// log). A fatal result stops the loop; other log text is collected. Cancel is checked
		/// after each photo, so the current one always finishes.
		/// </summary>
		private async void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (thumbnailLoading)
			{
				MessageBox.Show("Moment, generují se náhledy.", "Fotkopis");
				return;
			}
			if (wnd.lstPhotos.SelectedItems.Count == 1 || (wnd.lstPhotos.SelectedItems.Count > 1 && MessageBox.Show("Uložit metadata u více fotek?", "Fotkopis", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK))
			{
				int counter = 0;
				wnd.busyIndicator.DataContext = miscVM;
				wnd.busyIndicator.IsBusy = true;
				miscVM.ProgressValue = 0;
				miscVM.ProgressBarIndeterminate = false;
				miscVM.BusyMessage = "Ukládají se metadata...";
				miscVM.CanCancel = true;
				// Item1 becomes true once a fatal error occurs; Item2 collects every log text,
				// each prefixed with a newline.
				var res = (false, "");
				foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
				{
					var oneRes = (false, "");
					await Task.Run(() =>
					{
						oneRes = item.Save(miscVM.SettingsExifToolPath, miscVM.SettingsKeepTimeStamps, miscVM.SettingsCreateBackups);
					});
					if (oneRes.Item1)
					{
						wnd.busyIndicator.IsBusy = false;
						res.Item2 += "\n" + oneRes.Item2;
						res.Item1 = true;
						break;
					}
					else if (!oneRes.Item2.IsNullOrEmpty())
					{
						res.Item2 += "\n" + oneRes.Item2;
					}
					counter++;
					// Integer percentage of finished photos: 3 of 7 gives 300 / 7 = 42.
					miscVM.ProgressValue = (100 * counter) / wnd.lstPhotos.SelectedItems.Count;
					if (miscVM.BeingCanceled)
					{
						break;
					}
				}
				UpdatePanes();
				wnd.busyIndicator.IsBusy = false;
				// An empty log means success; otherwise the message depends on whether a fatal
				// error stopped the run.
				if (res.Item2.IsNullOrEmpty())
				{
					MessageBox.Show("Hotovo", "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
				else
				{
					if (res.Item1)
					{
						MessageBox.Show("Při zápisu došlo k chybě.\n\nProtokol" + res.Item2, "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Hand);
					}
					else
					{
						MessageBox.Show("Při zápisu došlo k menším potížím, které ExifTool vyřešil.\n\nProtokol" + res.Item2, "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					}
				}
			}
		}

		private void SelectCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			wnd.lstPhotos.SelectAll();
		}

		/// <summary>
		/// Copies the location fields of the one selected photo into a PhotoMetadata under the
		/// custom format; the clipboard is cleared first so no older data of other formats remains.
		/// </summary>
		private void CopyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			const string formatName = "FotkopisMetadata";
			Clipboard.Clear();
			var item = wnd.lstPhotos.SelectedItem as PhotoVM;
			var metadata = new PhotoMetadata()
			{
				Altitude = item.Altitude,
				City = item.City,
				Country = item.Country,
				CountryCode = item.CountryCode,
				Lat = item.Lat,
				Location = item.Location,
				Lon = item.Lon,
				State = item.State
			};
			Clipboard.SetData(formatName, metadata);
		}

		/// <summary>
		/// Writes every clipboard field to each selected photo, but only when the clipboard value
		/// is present: nullable numbers use HasValue, strings the HasValue() extension. GPSReadTime
		/// is cleared when either coordinate came from the clipboard.
		/// </summary>
		private async void PasteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			const string formatName = "FotkopisMetadata";
			if (Clipboard.ContainsData(formatName))
			{
				var metadata = (PhotoMetadata)Clipboard.GetData(formatName);
				foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
				{
					item.Altitude = metadata.Altitude.HasValue ? metadata.Altitude : item.Altitude;
					item.City = metadata.City.HasValue() ? metadata.City : item.City;
					item.Country = metadata.Country.HasValue() ? metadata.Country : item.Country;
					item.CountryCode = metadata.CountryCode.HasValue() ? metadata.CountryCode : item.CountryCode;
					item.Lat = metadata.Lat.HasValue ? metadata.Lat : item.Lat;
					item.Location = metadata.Location.HasValue() ? metadata.Location : item.Location;
					item.Lon = metadata.Lon.HasValue ? metadata.Lon : item.Lon;
					item.State = metadata.State.HasValue() ? metadata.State : item.State;
					//set this only if we have anyting from the clipboard
					if (metadata.Lat.HasValue || metadata.Lon.HasValue)
					{
						item.GPSReadTime = null;
					}
				}
				await UpdateMapAndImage();
				UpdatePanes();
			}
		}

		/// <summary>
		/// Opens the photo's ThumbName through the shell's default handler.
		/// </summary>
		public void OpenViewerCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (wnd.lstPhotos.SelectedItems.Count == 1)
			{
				Process.Start((wnd.lstPhotos.SelectedItem as PhotoVM).ThumbName);
			}
		}

		/// <summary>
		/// Collects all items, removes the selected ones and selects the rest: with five photos and
		/// two selected, three end up selected.
		/// </summary>
		private void InvertSelectionCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			List<PhotoVM> everything = new List<PhotoVM>();
			foreach (PhotoVM item in wnd.lstPhotos.Items)
			{
				everything.Add(item);
			}
			foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
			{
				everything.Remove(item);
			}
			wnd.lstPhotos.SelectedItems.Clear();
			foreach (PhotoVM item in everything)
			{
				wnd.lstPhotos.SelectedItems.Add(item);
			}
		}

		/// <summary>
		/// Looks up location texts for each distinct selected coordinate on the thread pool, then
		/// writes them back to photos whose rounded coordinates match. On an exception the loop
		/// stops and the results gathered so far are still applied.
		/// </summary>
		private async void GetDescriptionsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (geodb == null)
			{
				return;
			}
			wnd.busyIndicator.IsBusy = true;
			wnd.busyIndicator.DataContext = miscVM;
			miscVM.CanCancel = true;
			miscVM.ProgressValue = 0;
			miscVM.ProgressBarIndeterminate = false;
			miscVM.BusyMessage = "Generují se popisy...";

			var coords = GetCoordsFromSelected();
			// Filled on the worker thread and read only after the await, so the list is not
			// touched from two threads at once.
			var res = new List<(double Lat, double Lon, GeoDB.GeoDB.IptcLocation D)>();
			bool missingData = false;
			await Task.Run(() =>
			{
				try
				{
					int counter = 0;
					foreach (var coord in coords)
					{
						// Options are OR-ed from settings: with district and translated names on,
						// the call gets AppendDistrictToProvince | PreferTranslatedNames.
						res.Add((coord.Item1, coord.Item2, geodb.GetIptc(coord.Item1, coord.Item2, miscVM.SettingsAcceptedCityPerimeter, (miscVM.SettingsAppendDistrictName ? GeoDB.GeoDB.IptcOptions.AppendDistrictToProvince : GeoDB.GeoDB.IptcOptions.None) | (miscVM.SettingsAppendQuarterName ? GeoDB.GeoDB.IptcOptions.IncludeQuarterToLocation : GeoDB.GeoDB.IptcOptions.None) | (miscVM.SettingsPreferTranslatedNames ? GeoDB.GeoDB.IptcOptions.PreferTranslatedNames : GeoDB.GeoDB.IptcOptions.None) | (miscVM.SettingsThenPreferInternationalNames ? GeoDB.GeoDB.IptcOptions.ThenPreferInternational : GeoDB.GeoDB.IptcOptions.None))));
						counter++;
						// coords is counted again on every pass; with 8 distinct coordinates the
						// second gives 200 / 8 = 25.
						miscVM.ProgressValue = (100 * counter) / coords.Count();
						if (miscVM.BeingCanceled)
						{
							break;
						}
					}
				}
				catch (Exception ex)
				{
					wnd.Dispatcher.Invoke(() =>
					{
						wnd.busyIndicator.IsBusy = false;
						MessageBox.Show("GeoDB selhalo " + ex.Message);
					});
				}
			});
			UpdateSelected(ph =>
			{
				// Coordinates are compared after rounding to 8 decimals; a missing photo
				// coordinate compares as 0.
				var geodata = res.Where(x => (Math.Round(x.Lat, 8) == Math.Round(ph.Lat ?? 0, 8)) && (Math.Round(ph.Lon ?? 0, 8) == Math.Round(x.Lon, 8))).Select(x => x.D).FirstOrDefault();
				if (geodata != null)
				{
					// A result with all five fields empty changes nothing and only triggers the
					// closing message; otherwise each non-empty field overwrites and empty ones
					// keep the photo's value.
					if (geodata.Country.IsNullOrEmpty() && geodata.CountryCode.IsNullOrEmpty() && geodata.State.IsNullOrEmpty() && geodata.City.IsNullOrEmpty() && geodata.Location.IsNullOrEmpty())
					{
						missingData = true;
					}
					else
					{
						ph.Country = geodata.Country.IsNullOrEmpty() ? ph.Country : geodata.Country;
						ph.CountryCode = geodata.CountryCode.IsNullOrEmpty() ? ph.CountryCode : geodata.CountryCode;
						ph.State = geodata.State.IsNullOrEmpty() ? ph.State : geodata.State;
						ph.City = geodata.City.IsNullOrEmpty() ? ph.City : geodata.City;
						ph.Location = geodata.Location.IsNullOrEmpty() ? ph.Location : geodata.Location;
					}
				}
			});

			wnd.busyIndicator.IsBusy = false;
			UpdatePanes();
			if (missingData)
			{
				MessageBox.Show("Alespoň pro jednu fotku nebyla nalezena žádná data. Buď tam fakt nic není a nebo není nainstalovaný/nastavený správný zeměpisný soubor.", "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}
		}

		/// <summary>
		/// Fetches elevations for the distinct selected coordinates. With the OpenElevation service
		/// progress is indeterminate and cancel is disabled. Other services report through the
		/// callback, which returns BeingCanceled to stop. On any error eleData stays null and the
		/// method returns with the overlay already hidden.
		/// </summary>
		private async void GetElevationsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{

			wnd.busyIndicator.IsBusy = true;
			wnd.busyIndicator.DataContext = miscVM;
			miscVM.ProgressValue = 0;
			miscVM.ProgressBarIndeterminate = miscVM.SettingsElevationService == ElevationService.OpenElevation;
			miscVM.CanCancel = !miscVM.ProgressBarIndeterminate;
			miscVM.BusyMessage = "Zjišťují se nadmořské výšky...";
			var coords = GetCoordsFromSelected();
			IEnumerable<ElevationApi.EleApiRes> eleData = null;
			var eapi = new ElevationApi(miscVM.SettingsElevationService, miscVM.SettingsElevationServiceID);
			await Task.Run(() =>
			{
				try
				{
					eleData = eapi.Read(coords, x =>
					{
						// The reported value is divided by 100 before the cast: 5000 gives a
						// progress of 50.
						miscVM.ProgressValue = (int)(x / 100);
						return miscVM.BeingCanceled;
					});
				}
				catch (ArgumentException ex)
				{
					wnd.Dispatcher.Invoke(() =>
					{
						wnd.busyIndicator.IsBusy = false;
						// This exact message text gets its own explanation about the service ID;
						// other argument errors show their message.
						if (ex.Message == "ERR:10:invalid user\n")
						{
							MessageBox.Show("Při přístupu na server bylo použito neplatné ID. ID získáte zdarma na serveru geonames.org ", "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Error);
						}
						else
						{
							MessageBox.Show("Došlo k chybě při načítání dat: " + ex.Message, "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Error);
						}
					});
				}
				catch (Exception)
				{
					wnd.Dispatcher.Invoke(() =>
					{
						wnd.busyIndicator.IsBusy = false;
						MessageBox.Show("Spojení s výškopisným serverem selhalo", "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Error);
					});
				}
			});
			if (eleData == null)
			{
				return;
			}
			wnd.busyIndicator.IsBusy = false;
			UpdateSelected(ph =>
			{
				// Results are matched to photos by coordinates rounded to 8 decimals, as in the
				// description lookup.
				var curEle = eleData.Where(x => (Math.Round(x.latitude, 8) == Math.Round(ph.Lat ?? 0, 8)) && (Math.Round(ph.Lon ?? 0, 8) == Math.Round(x.longitude, 8))).FirstOrDefault();
				//check for untrustworthy data
				if (curEle != null)
				{
					int ee = Convert.ToInt32(curEle.elevation);
					// Only values strictly between -1000 and 9000 are written: 8848 is accepted,
					// 9000 and -1000 are dropped and the photo keeps its altitude.
					if (ee > -1000 && ee < 9000)
					{
						ph.Altitude = ee;
					}
				}
			});

			UpdatePanes();
		}

		/// <summary>
		/// Cancels the close when CloseApp declines; the browser runtime is shut down only when the
		/// window really closes.
		/// </summary>
		internal void MainWindow_Closing(object sender, CancelEventArgs e)
		{
			e.Cancel = !CloseApp();
			if (!e.Cancel)
			{
				Cef.Shutdown();
			}
		}

		/// <summary>
		/// Refreshes the list so that an edit in the property grid shows in the photo rows.
		/// </summary>
		private void _propertyGrid_PropertyValueChanged(object sender, Xceed.Wpf.Toolkit.PropertyGrid.PropertyValueChangedEventArgs e)
		{
			wnd.lstPhotos.Items.Refresh();
		}

		/// <summary>
		/// Also called directly by UpdatePanes with null arguments. With none or several selected,
		/// the grid gets a MultiplePhotoInfoVM carrying the folder path and the count, and the
		/// thumbnail is cleared; with one selected, the grid edits that photo.
		/// </summary>
		private async void LstPhotos_SelectionChanged(object sender, RoutedEventArgs e)
		{
			if (wnd.lstPhotos.SelectedItems.Count == 0)
			{
				wnd._propertyGrid.SelectedObject = new MultiplePhotoInfoVM { Path = photoFolder.Path };
				wnd._propertyGrid.Update();
			}
			if (wnd.lstPhotos.SelectedItems.Count > 1 || wnd.lstPhotos.SelectedItems.Count == 0)
			{
				wnd._propertyGrid.SelectedObject = new MultiplePhotoInfoVM { Path = photoFolder.Path, Count = wnd.lstPhotos.SelectedItems.Count };
				wnd.Thumb.Source = null;
			}
			else
			{
				wnd._propertyGrid.SelectedObject = wnd.lstPhotos.SelectedItem;
			}

			await UpdateMapAndImage();
		}

		/// <summary>
		/// The HashSet keeps each coordinate pair once, so several photos at one spot cause a
		/// single lookup; photos without latitude are skipped and a missing longitude becomes 0.
		/// </summary>
		IEnumerable<(double Lat, double Lon)> GetCoordsFromSelected()
		{
			var list = new HashSet<(double Lat, double Lon)>();
			foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
			{
				if (item.Lat != null)
				{
					list.Add((item.Lat ?? 0, item.Lon ?? 0));
				}
			}
			return list;
		}

		/// <summary>
		/// Applies fn to each selected photo on the calling thread.
		/// </summary>
		void UpdateSelected(Action<PhotoVM> fn)
		{
			foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
			{
				fn(item);
			}
		}

		/// <summary>
		/// Work runs on the UI thread through Dispatcher.Invoke. Outside debug view the clicked
		/// position goes to every selected photo, with confirmation for more than one; declining
		/// puts the map back into picking mode.
		/// </summary>
		internal void SetPosition(string id, double lat, double lon)
		{
			if (!debugView)
			{
				wnd.Dispatcher.Invoke(() =>
				{
					if (wnd.lstPhotos.SelectedItems.Count > 1)
					{
						if (MessageBox.Show($"Nastavit pozici u {wnd.lstPhotos.SelectedItems.Count} fotek?", "Fotkopis", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						{
							wnd.chromeBrowser.ExecuteScriptAsync("PickPosition();");
							wnd.lstPhotos.Items.Refresh();
							return;
						}
					}
					foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
					{
						item.Lat = lat;
						item.Lon = lon;
					}
					UpdatePanes();
					UpdateMap();
				});
			}
			else
			{
				DebugViewSetPosition(id, lat, lon);
			}
		}

		/// <summary>
		/// Uses a fixed perimeter of 15 instead of the setting. The first row summarizes the
		/// location texts; the remaining rows wrap each raw result from the database. The map then
		/// returns to picking mode.
		/// </summary>
		private void DebugViewSetPosition(string id, double lat, double lon)
		{
			wnd.Dispatcher.Invoke(() =>
			{
				var res = geodb.GetIptc(lat, lon, 15, (miscVM.SettingsAppendDistrictName ? GeoDB.GeoDB.IptcOptions.AppendDistrictToProvince : GeoDB.GeoDB.IptcOptions.None) | (miscVM.SettingsAppendQuarterName ? GeoDB.GeoDB.IptcOptions.IncludeQuarterToLocation : GeoDB.GeoDB.IptcOptions.None) | (miscVM.SettingsPreferTranslatedNames ? GeoDB.GeoDB.IptcOptions.PreferTranslatedNames : GeoDB.GeoDB.IptcOptions.None) | (miscVM.SettingsThenPreferInternationalNames ? GeoDB.GeoDB.IptcOptions.ThenPreferInternational : GeoDB.GeoDB.IptcOptions.None));
				DebugViewVM data = new DebugViewVM { Names = "IPTC: " + res.CountryCode + ", " + res.State + ", " + res.City, Features = "Loc: " + res.Location };
				var names = new List<GeoDB.GeoDB.GeoResult>(geodb.GetRawData(lat, lon, true));
				var datalist = new[] { data }.Concat(names.Select(x => new DebugViewVM(x)));
				wnd.lstRawData.ItemsSource = datalist;
				wnd.chromeBrowser.ExecuteScriptAsync("PickPosition();");
			});
		}

		/// <summary>
		/// Refreshes the list, reruns the selection logic (property grid, map, thumbnail) and
		/// updates the grid; the async selection handler is not awaited, so the thumbnail may
		/// arrive later.
		/// </summary>
		private void UpdatePanes()
		{
			wnd.lstPhotos.Items.Refresh();
			LstPhotos_SelectionChanged(null, null);
			wnd._propertyGrid.Update();
		}

		/// <summary>
		/// Several selected photos become markers built from those with a latitude; one photo gets
		/// UseSingleMarker with its current, previous and GPX positions; no selection clears
		/// markers.
		/// </summary>
		void UpdateMap()
		{
			if (wnd.lstPhotos.SelectedItems.Count > 1)
			{
				StringBuilder multiple = new StringBuilder();
				foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
				{
					if (item.Lat.HasValue)
					{
						// Two photos produce "[50.1, 14.4], [49.2, 16.6], "; the last separator is
						// removed before wrapping the whole in brackets.
						multiple.Append("[" + item.Lat.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + item.Lon.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]");
						multiple.Append(", ");
					}
				}
				// The length exceeds 1 only when at least one pair was appended.
				if (multiple.Length > 1)
				{
					multiple.Remove(multiple.Length - 2, 2);
					var parseable = "[" + multiple.ToString() + "]";
					wnd.chromeBrowser.ExecuteScriptAsync("DrawMarkers(" + parseable + ");PickPosition();");
				}
				else
				{
					wnd.chromeBrowser.ExecuteScriptAsync("ClearMarkers();PickPosition();");
				}
			}
			else if (wnd.lstPhotos.SelectedItems.Count == 1)
			{
				var ph = wnd.lstPhotos.SelectedItem as PhotoVM;
				if (ph != null && (ph.Lat != null || ph.GpxLat != null))
				{
					// 100 is passed in place of any value that is missing; the previous and GPX
					// positions also get 100 when they equal the current one, so only differing
					// positions are sent as real coordinates.
					wnd.chromeBrowser.ExecuteScriptAsync("UseSingleMarker('0', " + (ph.Lat ?? 100d).ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + (ph.Lon ?? 100d).ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + ((ph.OldLat == ph.Lat) ? 100d : (ph.OldLat ?? 100d)).ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + ((ph.OldLon == ph.Lon) ? 100d : (ph.OldLon ?? 100d)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + ((ph.GpxLat == ph.Lat) ? 100d : (ph.GpxLat ?? 100d)).ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + ((ph.GpxLon == ph.Lon) ? 100d : (ph.GpxLon ?? 100d)).ToString(System.Globalization.CultureInfo.InvariantCulture) + ");");
				}
				else
				{
					wnd.chromeBrowser.ExecuteScriptAsync("ClearMarkers();PickPosition()");
				}
			}
			else
			{
				wnd.chromeBrowser.ExecuteScriptAsync("ClearMarkers();");
			}
		}
		
		/// <summary>
		/// The thumbnail is loaded only for a single selection; the map is updated in every case.
		/// </summary>
		private async Task UpdateMapAndImage()
		{
			UpdateMap();
			if (wnd.lstPhotos.SelectedItems.Count == 1)
			{
				await ShowThumbnail(wnd.lstPhotos.SelectedItem as PhotoVM);
			}
		}
		
		/// <summary>
		/// A photo already waiting is not queued twice. If a loop is running, LoadThumbnails
		/// returns at once and that loop picks up the new item.
		/// </summary>
		private async Task ShowThumbnail(PhotoVM li)
		{
			if (thumbnailQueue.Contains(li))
			{
				return;
			}
			thumbnailQueue.Enqueue(li);
			await LoadThumbnails();
		}

		/// <summary>
		/// Each pass reads the current single selection and dequeues until it finds a request with
		/// the same ShortName, discarding stale ones. It then loads a bitmap sized to ThumbDock in
		/// device pixels on the thread pool and shows it only if the selection is still unchanged.
		/// </summary>
		private async Task LoadThumbnails()
		{
			if (thumbnailLoading)
			{
				return;
			}
			thumbnailLoading = true;
			PhotoVM current = null;
			PhotoVM next = null;
			while (thumbnailQueue.Any())
			{
				wnd.Dispatcher.Invoke(() =>
				{
					current = wnd.lstPhotos.SelectedItems.Count != 1 ? null : wnd.lstPhotos.SelectedItem as PhotoVM;
				});
				do
				{
					if (!thumbnailQueue.Any())
					{
						break;
					}
					next = thumbnailQueue.Dequeue();
				}
				while (next == null || next.ShortName != current?.ShortName);
				if (next == current)
				{
					BitmapImage bitmap = null;
					await Task.Run(() =>
					{
						try
						{
							var size = new Size(0, 0);
							wnd.Dispatcher.Invoke(() =>
							{
								size = GetPixelSize(wnd.ThumbDock);
							});
							bitmap = current.LoadThumbnail((int)size.Width, (int)size.Height);
							// Freezing lets the bitmap created on the worker thread be used by the
							// UI thread.
							bitmap.Freeze();
						}
						catch (Exception)
						{
							//not enough memory, ignore that
						}
					});
					wnd.Dispatcher.Invoke(() =>
					{
						current = wnd.lstPhotos.SelectedItems.Count != 1 ? null : wnd.lstPhotos.SelectedItem as PhotoVM;
						if (next == current)
						{
							wnd.Thumb.Source = bitmap;
							// Once a thumbnail is shown, every remaining request is dropped and
							// the flag is released inside the dispatcher call.
							thumbnailQueue.Clear();
							thumbnailLoading = false;
						}
					});
				}
			}
			thumbnailLoading = false;
		}

		/// <summary>
		/// Replaces the folder with a new PhotoFolder and reads metadata on the thread pool. The
		/// callback turns a fraction into percent (0.42 gives 42) and returns BeingCanceled. After
		/// the read it offers to load GPX files found there. The list is bound to the folder's
		/// items even when reading failed.
		/// </summary>
		private async Task LoadPhotoFolder(string dir)
		{
			wnd.DataContext = miscVM;
			photoFolder = new PhotoFolder(miscVM.SettingsExifToolPath, dir);
			wnd.busyIndicator.IsBusy = true;
			wnd.busyIndicator.DataContext = miscVM;
			miscVM.ProgressBarIndeterminate = false;
			miscVM.BusyMessage = "Načítají se metadata z fotek...";
			miscVM.CanCancel = true;
			try
			{
				string res = "";
				await Task.Run(() =>
				{
					res = photoFolder.Read(x =>
					{
						miscVM.ProgressValue = (int)(x * 100);
						return miscVM.BeingCanceled;
					});
				});
				// Read returns an empty string on success; any other text is shown as an ExifTool
				// error.
				if (res != "")
				{
					MessageBox.Show("Exiftool error: " + res);
				}
				if (photoFolder.ContainsGpx())
				{
					if (MessageBox.Show("Adresář obsahuje GPX soubory. Mají se automaticky načíst?", "Fotkopis", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
					{
						photoFolder.LoadGPX();
						photoFolder.PairGPXData(miscVM.GpxTimeShift * 60, miscVM.SettingsGpxAveraging);
					}
				}
			}
			catch (FileNotFoundException e)
			{
				// A FileNotFoundException whose message is exactly "exiftool" gets the
				// ExifTool-missing explanation; any other shows its own message.
				if (e.Message == "exiftool")
				{
					MessageBox.Show("Nenašel se ExifTool. Je třeba ho nainstalovat (je zdarma ke stažení) a nastavit na něj cestu v nastaveních. Jinak program nebude fungovat...", "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}
				else
				{
					MessageBox.Show(e.Message, "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
			wnd.busyIndicator.IsBusy = false;
			wnd.lstPhotos.ItemsSource = photoFolder.Items;
			wnd.Thumb.Source = null;
			wnd._propertyGrid.SelectedObject = new MultiplePhotoInfoVM { Path = photoFolder.Path };
			wnd.RecalcGridColumns();
		}

		/// <summary>
		/// Converts the element's size from device-independent units to device pixels: at 150 %
		/// scaling M11 is 1.5, so a width of 200 becomes 300.
		/// </summary>
		public Size GetPixelSize(FrameworkElement element)
		{
			Matrix m;
			var source = PresentationSource.FromVisual(element);
			double dpiFactorX;
			double dpiFactorY;
			if (source != null)
			{
				m = source.CompositionTarget.TransformToDevice;
			}
			else //we don't have a source yet
			{
				// Before the element is shown it has no PresentationSource, so a temporary
				// HwndSource supplies the device transform and is disposed at once.
				using (var src = new HwndSource(new HwndSourceParameters()))
				{
					m = src.CompositionTarget.TransformToDevice;
				}
			}
			dpiFactorX = Math.Round(m.M11 * element.ActualWidth, 0);
			dpiFactorY = Math.Round(m.M22 * element.ActualHeight, 0);

			return new Size(dpiFactorX, dpiFactorY);
		}

		/// <summary>
		/// Like the plain paste, but each field is written only when its option is set, and then
		/// only if the clipboard value is present. GPSReadTime is cleared only when coordinates are
		/// pasted and at least one was present.
		/// </summary>
		private async void PasteSpecial(PasteOptionsVM pasteOptions)
		{
			const string formatName = "FotkopisMetadata";
			if (Clipboard.ContainsData(formatName))
			{
				var metadata = (PhotoMetadata)Clipboard.GetData(formatName);
				foreach (PhotoVM item in wnd.lstPhotos.SelectedItems)
				{
					if (pasteOptions.Altitude)
					{
						item.Altitude = metadata.Altitude.HasValue ? metadata.Altitude : item.Altitude;
					}
					if (pasteOptions.Coords)
					{
						item.Lat = metadata.Lat.HasValue ? metadata.Lat : item.Lat;
						item.Lon = metadata.Lon.HasValue ? metadata.Lon : item.Lon;
						if (metadata.Lat.HasValue || metadata.Lon.HasValue)
						{
							item.GPSReadTime = null;
						}
					}
					if (pasteOptions.City)
					{
						item.City = metadata.City.HasValue() ? metadata.City : item.City;
					}
					if (pasteOptions.Country)
					{
						item.Country = metadata.Country.HasValue() ? metadata.Country : item.Country;
					}
					if (pasteOptions.CountryCode)
					{
						item.CountryCode = metadata.CountryCode.HasValue() ? metadata.CountryCode : item.CountryCode;
					}
					if (pasteOptions.Location)
					{
						item.Location = metadata.Location.HasValue() ? metadata.Location : item.Location;
					}
					if (pasteOptions.State)
					{
						item.State = metadata.State.HasValue() ? metadata.State : item.State;
					}
				}
				await UpdateMapAndImage();
				UpdatePanes();
			}
		}
	}
}
