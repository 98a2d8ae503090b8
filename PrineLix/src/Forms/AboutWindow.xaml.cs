/*
 * Modal about box tied to its owner window that, once loaded, shows the main assembly's version.
 */
using System.Reflection;
using System.Windows;
using PrineLix.Clasess;

namespace PrineLix.Forms
{
	public partial class AboutWindow
	{
		public AboutWindow( Window _owner )
		{
			Owner = _owner;
			InitializeComponent();
		}

		void Window_Loaded( object sender, RoutedEventArgs e )
		{
			LabelVersion.Content = $"v{Assembly.GetAssembly( typeof( MainWindow ) ).GetName().Version}";
		}
	}
}
