/*
 * Main window of the helper: it loads settings, starts an update check, lists the service
 * addresses and fills in system details, then routes buttons to tool runs. The constructor hooks
 * assembly resolution so that a form library embedded as a resource can load. Window_Loaded does
 * its slow work on two new threads, and each change they make to the window goes back through the
 * Dispatcher. Most button handlers ask for confirmation or a user, then call StartProc on a new
 * ConsoleWindow with a ToolName and an optional argument before ShowDialog. Service test results
 * come back through the TestService event, which swaps the image of each listed address.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PrineLix.Clasess;
using PrineLix.Forms;
using PrineLix.Properties;

namespace PrineLix
{
	public partial class MainWindow
	{
		public MainWindow()
		{
			// Must be subscribed before InitializeComponent, so that resolving the form library
			// "XMLFormatCheck.Editor.UI.Forms" is answered from the embedded stream from the start.
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
			InitializeComponent();
		}

		/// <summary>
		/// Loads the whole embedded DLL from a byte array; returning null for any other name, or
		/// when the resource is absent, tells the runtime this handler cannot supply the assembly.
		/// </summary>
		Assembly CurrentDomain_AssemblyResolve( object sender, ResolveEventArgs args )
		{
			// Compares only the simple name, so "XMLFormatCheck.Editor.UI.Forms, Version=..." still matches.
			var assemblyName = new AssemblyName( args.Name ).Name;
			if ( assemblyName == "XMLFormatCheck.Editor.UI.Forms" )
			{
				using ( var stream = GetType().Assembly.GetManifestResourceStream( "PrineLix.XMLFormatCheck.Editor.UI.Forms.dll" ) )
				{
					if ( stream != null )
					{
						var bytes = new byte[ stream.Length ];
						stream.Read( bytes, 0, bytes.Length );
						return Assembly.Load( bytes );
					}
				}
			}

			return null;
		}

		void Window_Loaded( object sender, RoutedEventArgs e )
		{
			Tools.Logger = new Logger( MetaData.DownLoadDir, @"PrineLix_", false );
			Title += $": {Assembly.GetAssembly( typeof( MainWindow ) ).GetName().Version}";
			// Settings load first on the UI thread because the web list below dereferences
			// MetaData.Settings and would throw if it were still null.
			InitSettings();
			// New threads are foreground by default, so the process stays alive until the update
			// check returns, even after the window closes.
			var thInit = new Thread( ChecUpdate );
			thInit.Start();

			var WebItems = new System.Collections.ObjectModel.ObservableCollection<WebItem>();
			MetaData.Settings.GetWebLinks().ForEach( w =>
			{
				// Every address starts with the Loading image; ConsoleWindow_TestService later
				// finds the item by reference and replaces that image.
				WebItems.Add( new WebItem() { Name = w.AbsoluteUri, Image = Tools.ToBitmapImage( Properties.Resources.Loading, ImageFormat.Png ) } );
			} );
			listBoxWebs.ItemsSource = WebItems;

			// System details are read off the UI thread; any exception is logged and ends only
			// this thread, leaving labels not yet set unchanged.
			new Thread(() =>
			{
				try
				{
					var ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
					SetLabelContentInvoke( "LabelWindowsinfoText", $"{ci.OSFullName} x{( Environment.Is64BitOperatingSystem ? 64 : 32 )}");
					SetLabelContentInvoke( "LabelTotalMemoryText", Tools.GetMemoryText( ci.TotalPhysicalMemory ));
					// OpenSubKey returns null when the key is absent; the null-conditional call
					// then yields null and the processor name prints as empty.
					var registry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( @"HARDWARE\DESCRIPTION\System\CentralProcessor\0" );
					SetLabelContentInvoke( "LabelProcCountText", $"{ registry?.GetValue( @"ProcessorNameString", "" ) } - { Environment.ProcessorCount } яд{ GenerateLastChar( Environment.ProcessorCount ) }" );
					// Picks the drive whose root name starts the executable path, e.g. "C:\" for a
					// program under "C:\Tools"; if no root matches, FirstOrDefault gives null and
					// both drive labels are skipped.
					var sysDriveInfo = System.IO.DriveInfo.GetDrives().Where( a => Assembly.GetExecutingAssembly().Location.StartsWith( a.Name ) ).FirstOrDefault();
					if ( sysDriveInfo != null )
					{
						// Appends rather than replaces, so the title label gains e.g. " C:" after
						// its existing text.
						SetLabelContentInvoke( @"LabelFreeMemoryTitle", " " + sysDriveInfo.Name.Substring( 0, 1 ) + ":", false );
						SetLabelContentInvoke( @"LabelFreeMemoryText", Tools.GetMemoryText( (ulong)sysDriveInfo.TotalFreeSpace ) );
					}
				}
				catch ( Exception ex )
				{
					Logger.Current?.AddToLog( LogLevel.Error , ex );
				}
			} ).Start();

			try
			{
				// DirectoryInfo.Create also makes any missing parent folders; a failure is logged
				// and, in debug builds only, asserted.
				var directoryInfo = new DirectoryInfo( MetaData.DownLoadDir );
				if ( !directoryInfo.Exists )
					directoryInfo.Create();
			}
			catch ( Exception ex )
			{
				Logger.Current?.AddToLog( LogLevel.Error , ex );
				Debug.Assert( false , ex.Message );
			}
		}

		/// <summary>
		/// Queues the update on the window's Dispatcher, so worker threads may call it, and it
		/// returns before the label changes. The label is found by its XAML name at run time, and
		/// an unknown name is ignored in both modes. With _reset false the value is appended, e.g.
		/// "Disk" plus " C:" gives "Disk C:".
		/// </summary>
		private void SetLabelContentInvoke( string _controlName, string _value, bool _reset = true )
		{
			this.Dispatcher.BeginInvoke( new Action(() =>
			{
				var label = (Label) this.FindName( _controlName );
				if ( _reset )
				{
					if ( label == null )
						return;
					label.Content = _value;
				}
				else
				{
					if ( label != null )
						label.Content = label.Content + _value;
				}
			} ) );
		}

		/// <summary>
		/// Returns the ending appended to "яд" in the processor label: 1 gives "ро", 2 to 4 give
		/// "рa", and any other count, including 0 and 5 or more, gives "ер".
		/// </summary>
		string GenerateLastChar( int _count )
		{
			if ( _count == 1 )
				return "ро";
			else if ( _count > 1 && _count < 5 )
				return "рa";
			else
				return "ер";
		}
		void MenuInfo_Click( object sender, RoutedEventArgs e )
		{
			var aboutWindow = new AboutWindow( this );
			aboutWindow.ShowDialog();
		}

		void MenuPdfStamp_Click( object sender, RoutedEventArgs e )
		{
		}

		void MenuPdfStampEx_Click( object sender, RoutedEventArgs e )
		{
		}

		/// <summary>
		/// Shows a fresh OK/Cancel prompt on every read and is true only when OK is pressed.
		/// </summary>
		bool Continue { get => MessageBox.Show("Вы точно готовы?", "Внимание", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK; }

		void ButtonReInstall_Click( object sender, RoutedEventArgs e )
        {
			if ( MessageBox.Show( @"Будет произведена переустановка ObnoNia. Продолжить ? ", "Внимание", MessageBoxButton.OKCancel, MessageBoxImage.Question ) == MessageBoxResult.OK )
			{
				var consoleWindow = new ConsoleWindow( this );
				consoleWindow.StartProc( ToolName.ReInstal );
				consoleWindow.ShowDialog();
			}
        }

        void ButtonReSettings_Click( object sender, RoutedEventArgs e )
        {
			var usersWindow = new UsersWindow( this );
			// Continues only when the users dialog returns true; the selected grid row is passed
			// to the tool as is, without a cast to UserInfo.
			if ( usersWindow.ShowDialog().Value )
			{
				var consoleWindow = new ConsoleWindow( this );
				consoleWindow.StartProc( ToolName.ClearSettings , usersWindow.dGridUsers.SelectedItem );
				consoleWindow.ShowDialog();
			}
		}

        void ButtonCleaningList_Click( object sender, RoutedEventArgs e )
		{
			var usersWindow = new UsersWindow( this );
			if ( usersWindow.ShowDialog().Value )
			{
				var editorDataWindow = new EditorDataWindow( this );
				editorDataWindow.SelectedUser = usersWindow.dGridUsers.SelectedItem as UserInfo;
				editorDataWindow.ShowDialog();
			}
		}

        void ButtonClearCache_Click( object sender, RoutedEventArgs e )
        {
			if ( MessageBox.Show( @"Будут удалены кеш файлы. Продолжить ? ", "Внимание", MessageBoxButton.OKCancel, MessageBoxImage.Question ) == MessageBoxResult.OK )
			{
				var consoleWindow = new ConsoleWindow( this );
				consoleWindow.StartProc( ToolName.ClearCache );
				consoleWindow.ShowDialog();
			}
        }

		void ButtonClearTemp_Click( object sender, RoutedEventArgs e )
		{
			if ( MessageBox.Show( @"Будут удалены временные файлы. Продолжить?", "Внимание", MessageBoxButton.OKCancel, MessageBoxImage.Question ) == MessageBoxResult.OK )
			{
				var consoleWindow = new ConsoleWindow( this );
				consoleWindow.StartProc( ToolName.ClearTemp );
				consoleWindow.ShowDialog();
			}
		}

        void ButtonSaveData_Click( object sender, RoutedEventArgs e )
        {
			var saveRecoverWindow = new SaveRecoveryWindow( this );
			saveRecoverWindow.ShowDialog();
			// The recovery choice is checked before any user is asked for, so cancelling it skips
			// the users dialog.
			if ( saveRecoverWindow.Result == SaveRecoveryResult.None )
			{
				MessageBox.Show( "Выбор отменён пользователем." );
				return;
			}
			var usersWindow = new UsersWindow( this );
			if ( usersWindow.ShowDialog().Value )
			{
				var consoleWindow = new ConsoleWindow( this );
				consoleWindow.StartProc( ToolName.SaveRecoverData, new SaveRecovery() { User = usersWindow.dGridUsers.SelectedItem as UserInfo, Result = saveRecoverWindow.Result } );
				consoleWindow.ShowDialog();
			}
		}

		void ButtonTestsService_Click( object sender, RoutedEventArgs e )
		{
			var consoleWindow = new ConsoleWindow( this );
			consoleWindow.StartProc( ToolName.RequiredProgramm );
			consoleWindow.ShowDialog();
		}
		void ButtonCleanAssociations_Click( object sender, RoutedEventArgs e )
		{
			if ( MessageBox.Show( @"Будут сброшены ассоциации с файлами. Продолжить ? ", "Внимание", MessageBoxButton.OKCancel, MessageBoxImage.Question ) == MessageBoxResult.OK )
			{
				var consoleWindow = new ConsoleWindow( this );
				consoleWindow.StartProc( ToolName.CleanAssociations );
				consoleWindow.ShowDialog();
			}
		}
		void ButtonRemoteAccess_Click( object sender, RoutedEventArgs e )
		{
			var consoleWindow = new ConsoleWindow( this );
			consoleWindow.StartProc( ToolName.RemoteAccess );
			consoleWindow.ShowDialog();
		}

        void ButtonTestservices_Click( object sender, RoutedEventArgs e )
        {
			var usersWindow = new UsersWindow( this );
			if ( usersWindow.ShowDialog().Value )
			{
				var consoleWindow = new ConsoleWindow( this );
				consoleWindow.Closing += ConsoleWindow_Closing;
				// Subscribed before StartProc so that no result raised during the run is missed.
				consoleWindow.TestService += ConsoleWindow_TestService;
				// Passes the same collection bound to listBoxWebs, so items named in TestService
				// events can be matched by reference.
				consoleWindow.StartProc( ToolName.TestServices, new TestServices() { User = usersWindow.dGridUsers.SelectedItem as UserInfo, WebItems = listBoxWebs.ItemsSource as System.Collections.ObjectModel.ObservableCollection<WebItem> } );
				consoleWindow.ShowDialog();
			}
		}

        private void ConsoleWindow_TestService(object sender , Tools.TestServiceEventArgs e )
        {
			// Events may arrive from a worker thread, so the change is marshalled to the list's
			// Dispatcher.
			listBoxWebs.Dispatcher.BeginInvoke( new Action(() =>
			{
				var webItems = listBoxWebs.ItemsSource as System.Collections.ObjectModel.ObservableCollection<WebItem>;
				if ( webItems != null )
				{
					foreach ( var webItem in webItems )
					{
						// Compares with == against the items handed over in TestServices; an
						// unmatched item changes nothing, but the list is still refreshed.
						if ( webItem == e.Item )
						{
							webItem.Image = Tools.ToBitmapImage( e.Result ? Properties.Resources.Ok : Properties.Resources.Error , ImageFormat.Png ); 
							break;
						}
					}
					// Forces the ListBox to re-read its items so the replaced image appears.
					listBoxWebs.Items.Refresh();
				}
			} ));
        }

        private void ConsoleWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var consoleWindow = sender as ConsoleWindow;
            if ( consoleWindow != null )
			{
                var typeForm = consoleWindow.ToolName;
            }
        }

        void ChecUpdate()
		{
			// Runs on the thread started in Window_Loaded; Tools receives this window's
			// Dispatcher.
			new Tools() { CurrentDispatcher = this.Dispatcher }.CheckUpdate();
		}

		void InitSettings()
		{
			new Tools() { CurrentDispatcher = this.Dispatcher }.GetSettings();
		}
	}

}
