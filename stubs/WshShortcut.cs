// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which Mono and Linux lack.
// It reads nothing from a real .lnk file: a shortcut's WorkingDirectory is the folder it lies in.
namespace IWshRuntimeLibrary
{
	public class WshShortcut
	{
		public string WorkingDirectory { get; set; }
	}

	public class WshShell
	{
		public object CreateShortcut(string pathLink)
		{
			return new WshShortcut { WorkingDirectory = System.IO.Path.GetDirectoryName(pathLink) };
		}
	}
}
