/*
 * Keeps a folder named Fonts in the user profile registered with GDI for the current session and
 * mirrors it in a list view, while the window itself lives in the tray. The constructor creates
 * the folder, registers every file already in it, and only then starts a FileSystemWatcher, whose
 * Created and Deleted events register or unregister files. Adding fonts, by drag-and-drop or the
 * file dialog, only copies files into the folder; the watcher does the registering. Deleting goes
 * through uninstallFont directly after confirmation. On process exit the watcher stops and every
 * file is unregistered, but the files stay on disk for the next start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using System.Linq;
using Microsoft.Win32;
using System.Reflection;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Controls;
using WinFontsForAll.Properties;

namespace WinFontsForAll
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// AddFontResource registers the file only until logoff or removal and returns 0 on
		/// failure; that return value is ignored everywhere here.
		/// </summary>
		[DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int AddFontResource([In][MarshalAs(UnmanagedType.LPWStr)] string lpFileName);

		[DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int RemoveFontResource([In][MarshalAs(UnmanagedType.LPWStr)] string lpFileName);

		/// <summary>
		/// Set in the constructor so ShowMessageCommand can reach the window without holding its
		/// own reference.
		/// </summary>
		public static Window winref = null;

		/// <summary>
		/// Minimizing hides the window instead of leaving it on the taskbar; the tray icon brings
		/// it back.
		/// </summary>
		private void OnStateChange(object sender, EventArgs e)
		{
			if (winref.WindowState == WindowState.Minimized)
			{
				winref.ShowInTaskbar = false;
				winref.Hide();
			}
		}

		/// <summary>
		/// Holds file names, not full paths, so dropped files can be compared by name alone.
		/// </summary>
		public List<string> installedFonts = new List<string>();
		public FileSystemWatcher fontWatcher;

		//Initialize Mainwindow and move it to tray
		public MainWindow()
		{
			InitializeComponent();
			winref = this;
			this.Hide();
			// The folder must exist before the startup scan and the watcher, and the existing
			// files are registered before the watcher starts, so the watcher never reports them.
			this.ShowInTaskbar = false;

			//create userfonts directory if it does not exist
			setupFontDir();
            
			//install all fonts
			installFontsOnStartup();

            //Start font watcher
            initFontWatcher();

			//Create taskbar icon
			TaskbarIcon tbi = new TaskbarIcon();
			// The tray icon is built from a bitmap resource converted to an icon handle.
			IntPtr ip = Properties.Resources.trayicon.GetHicon();
			tbi.Icon = System.Drawing.Icon.FromHandle(ip);
			tbi.ToolTipText = "Windows Fonts for all users";
			// A left click on the tray icon toggles the window's visibility.
			tbi.LeftClickCommand = new ShowMessageCommand();

			//Add Callback to checkbox for autostart
			checkBox__autostart.IsChecked = getAutostart();
			checkBox__autostart.Checked += new RoutedEventHandler(onCheckboxAutostartChange);
			checkBox__autostart.Unchecked += new RoutedEventHandler(onCheckboxAutostartChange);

			listView_fonts.KeyUp += new KeyEventHandler(onListViewFontsKeypress);
			listView_fonts.AllowDrop = true;
			listView_fonts.Drop += new DragEventHandler(listViewFonts_Drop);

			dataGridView_fonts.Columns[0].Width = listView_fonts.Width;

			StateChanged += new EventHandler(OnStateChange);

			AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
		}

		//Cleanup on exit
		public void OnProcessExit(object sender, EventArgs e)
		{
			// Events stop first, so the watcher no longer reacts while the fonts are unregistered.
			stopFontWatcher();
			unregisterAllFonts();
		}

		private void listViewFonts_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

				// Names already in installedFonts are skipped; the copy's Created event then
				// registers the new file.
				if (!files.Any()) return;

				foreach (var f in files)
				{
					string name = getFilename(f);
					if (!installedFonts.Contains(name))
					{
						copyFontFile(f, name);
					}
				}
			}
		}

		public void copyFontFile(string from, string filename)
		{
			string fontdir = getUserFontDir() + Path.DirectorySeparatorChar;
			// A file of that name already in the folder is reported and kept, not overwritten.
			try
			{
				File.Copy(from, fontdir + filename);
			}
			catch (IOException e)
			{
				MessageBox.Show(e.Message, "Could not add font.");
			}
		}

		public void deleteFontFile(string filename)
		{
			string fontdir = getUserFontDir() + Path.DirectorySeparatorChar;
			// File.Delete does not throw for a missing file, so a second call for the same name
			// has no effect.
			File.Delete(fontdir + filename);
		}

		public string getFilename(string filepath)
		{
			return Path.GetFileName(filepath);
		}

		public void onListViewFontsKeypress(object sender, KeyEventArgs e)
		{
			// The key is matched by its enum name, so only the Delete key acts.
			switch (e.Key.ToString())
			{
				case "Delete":
					if (listView_fonts.SelectedItems.Count > 0)
					{
						deleteFont();
					}
					break;
			}
		}

		public void onCheckboxAutostartChange(Object sender, RoutedEventArgs e)
		{
			if (checkBox__autostart.IsChecked == true)
			{
				setAutostart(true);
			}
			else
			{
				setAutostart(false);
			}
		}

		public void onTaskbarIconLeftClick()
		{
			MessageBox.Show("test", "test");
		}

		public static void setAutostart(bool enable)
		{
			// Autostart is a value named WinFontsForAll under the current user's Run key, holding
			// the path of the running assembly.
			RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

			if (enable)
			{
				rk.SetValue("WinFontsForAll", Assembly.GetExecutingAssembly().Location);
			}
			else
			{
				// With throwOnMissingValue false, disabling an autostart that is already off does
				// nothing.
				rk.DeleteValue("WinFontsForAll", false);
			}
			rk.Close();
		}

		public static bool getAutostart()
		{
			using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
			{
				// Only the value's presence counts, not whether its path matches this executable.
				if (rk.GetValue("WinFontsForAll") == null) return false;
				else return true;
			}
		}

		//Installs font
		public void installFont(string fontpath)
		{
			// Watcher events arrive on worker threads, and the list view may only be touched on
			// the UI thread; when called from the constructor, Invoke runs the work directly.
			Dispatcher.Invoke(new Action(delegate ()
			{
				string name = Path.GetFileName(fontpath);
				AddFontResource(fontpath);
				listView_fonts.Items.Add(name);

				installedFonts.Add(name);
			}));
		}

		//Uninstalls font
		public void uninstallFont(string fontpath)
		{
			Dispatcher.Invoke(new Action(delegate ()
			{
				try
				{
					// The scan keeps the last matching index, so only one list entry is removed
					// per call.
					int index = 0;
					int removeIndex = -1;

					string name = Path.GetFileName(fontpath);
					RemoveFontResource(fontpath);

					installedFonts.Remove(name);

					// The file is deleted after it has been unregistered. When the watcher then
					// reports that deletion, this method runs a second time and finds nothing left
					// to remove.
					deleteFontFile(name);

					foreach (string item in listView_fonts.Items)
					{
						if (item == name) removeIndex = index;
						index++;
					}

					if (removeIndex != -1)
					{
						listView_fonts.Items.RemoveAt(removeIndex);
					}
				}
				catch (Exception e)
				{
					// Any failure in the steps above is shown with its full exception text, and
					// the rest of the steps are skipped.
					MessageBox.Show(e.ToString(), "Could not remove font ressource.");
				}
			}));
		}

		public void unregisterAllFonts()
		{
			string fontDir = getUserFontDir() + Path.DirectorySeparatorChar;
			// Every file in the folder is unregistered, whether or not it was registered, and the
			// list view is left as it is.
			var files = Directory.GetFiles(fontDir, "*.*");

			foreach (string file in files)
			{
				string name = Path.GetFileName(file);
				RemoveFontResource(file);
				installedFonts.Remove(name);
			}
		}

		//Triggered when font directory is changed
		private void FontOnChanged(object source, FileSystemEventArgs e)
		{
			string path = e.FullPath;

			//when font is created, installfont
			string wctStr = e.ChangeType.ToString().ToLower();

			// Only Created and Deleted lead to action; Changed events caused by the LastAccess and
			// LastWrite filters fall through doing nothing, and renames are not subscribed.
			if (wctStr == "created")
			{
				installFont(path);
			}

			//when font deleted, uninstall it
			if (wctStr == "deleted")
			{
				uninstallFont(path);
			}
		}

		//Installs fonts from User Fonts Directory
		public void installFontsOnStartup()
		{
			// Any file extension counts as a font; subfolders are ignored.
			string[] fonts = Directory.GetFiles(getUserFontDir(), "*.*", SearchOption.TopDirectoryOnly);

			foreach (string f in fonts)
			{
				installFont(f);
			}
		}

		//Initializes font file watcher
		public void initFontWatcher()
		{
			fontWatcher = new FileSystemWatcher();
			fontWatcher.Path = getUserFontDir();

			fontWatcher.Filter = "*.*";
			fontWatcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName;

			fontWatcher.Changed += new FileSystemEventHandler(FontOnChanged);
			fontWatcher.Created += new FileSystemEventHandler(FontOnChanged);
			fontWatcher.Deleted += new FileSystemEventHandler(FontOnChanged);
            
			fontWatcher.EnableRaisingEvents = true;
		}

		public void stopFontWatcher()
		{
			fontWatcher.EnableRaisingEvents = false;
			fontWatcher.Dispose();
		}

		//Creates Font Directory in user dir, if it not exists
		public static void setupFontDir()
		{
			string fontdir = getUserFontDir();

			if (!Directory.Exists(fontdir)) Directory.CreateDirectory(fontdir);
		}

		public static string getUserDir()
		{
			//Remove Appdata because its wrong
			String userpath = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;

			if (Environment.OSVersion.Version.Major >= 6)
			{
				//Remove /appdata this is a windows vista+ specific fix
				userpath = Directory.GetParent(userpath).ToString();
			}

			return userpath;
		}

		public static string getUserFontDir()
		{
			string userpath = getUserDir();

			// For a profile at C:\Users\x this gives C:\Users\x\Fonts.
			return userpath + Path.DirectorySeparatorChar + "Fonts";
		}

		private void deleteFont()
		{
			// The selection is copied first because uninstallFont removes items from the list,
			// which changes SelectedItems during the loop.
			string[] fontNames = new string[listView_fonts.SelectedItems.Count];
			int index = 0;
			foreach (string name in listView_fonts.SelectedItems)
			{
				fontNames[index++] = name;
			}
			

			foreach (string name in fontNames) { 
				// Each selected font gets its own confirmation; answering No skips only that font.
				if (MessageBox.Show("Permanently delete font \"" + name + "\"?", "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				{
					string fontDir = getUserFontDir() + Path.DirectorySeparatorChar;
					uninstallFont(fontDir + name);
				}
			}
		}

		private void button_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("https://fonttools.example/winfontsforall/");
		}

		private void button_add_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Filter = "TrueType Fonts (*.ttf)|*.ttf|All files (*.*)|*.*";
			openFileDialog.FilterIndex = 1; 
			if (openFileDialog.ShowDialog() == true)
			{
				// SafeFileName is the bare file name, used as the copy's name in the font folder.
				copyFontFile(openFileDialog.FileName, openFileDialog.SafeFileName);
			}
		}

		private void button_delete_Click(object sender, RoutedEventArgs e)
		{
			deleteFont();
		}

		private void listView_fonts_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (listView_fonts.SelectedItems.Count > 0)
			{
				button_delete.IsEnabled = true;
			}
			else
			{
				button_delete.IsEnabled = false;
			}
		}
	}
}
