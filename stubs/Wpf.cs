// Stand-in for the few WPF types that the support tool's logic (Tools) uses, for its tests under Mono,
// which has no WPF and whose WindowsBase lacks Dispatcher.Invoke(Action). It is built three times,
// as WindowsBase, PresentationCore and PresentationFramework, beside the tests only; the tool itself
// builds against the real WPF. Message boxes and file dialogs show the Windows Forms ones.
using System;

#if WINDOWSBASE
[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]
namespace System.Windows.Threading
{
	/// <summary>Runs the work at once, on the caller's thread.</summary>
	public class Dispatcher
	{
		[ThreadStatic] static Dispatcher current;
		public static Dispatcher CurrentDispatcher { get { return current ?? (current = new Dispatcher()); } }
		public void Invoke(Action callback) { lock (this) callback(); }
	}
}
#elif PRESENTATIONCORE
[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]
namespace System.Windows.Media.Imaging
{
	public class BitmapImage { }
}
#else
[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]
namespace System.Windows
{
	public enum MessageBoxButton { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }
	public enum MessageBoxImage { None = 0, Error = 16, Question = 32, Warning = 48, Information = 64 }
	public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

	public static class MessageBox
	{
		public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
		{
			return (MessageBoxResult)System.Windows.Forms.MessageBox.Show(messageBoxText, caption,
				(System.Windows.Forms.MessageBoxButtons)button, (System.Windows.Forms.MessageBoxIcon)icon);
		}
	}
}

namespace Microsoft.Win32
{
	public abstract class CommonDialog
	{
		public bool? ShowDialog() { return Run(); }
		protected abstract bool Run();
	}

	public abstract class FileDialog : CommonDialog
	{
		public string FileName { get; set; }
		public string DefaultExt { get; set; }
		public string Filter { get; set; }
		public bool CheckFileExists { get; set; }

		protected bool Run(System.Windows.Forms.FileDialog dialog)
		{
			using (dialog)
			{
				dialog.FileName = FileName;
				dialog.DefaultExt = DefaultExt;
				dialog.Filter = Filter;
				dialog.CheckFileExists = CheckFileExists;
				if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					return false;
				FileName = dialog.FileName;
				return true;
			}
		}
	}

	public class SaveFileDialog : FileDialog
	{
		protected override bool Run() { return Run(new System.Windows.Forms.SaveFileDialog()); }
	}

	public class OpenFileDialog : FileDialog
	{
		protected override bool Run() { return Run(new System.Windows.Forms.OpenFileDialog()); }
	}
}
#endif
