// Example start: opens the editor dialog on an editor XML file and writes what it produced.
using System;
using System.IO;
using XMLFormatCheck.Editor;
using XMLFormatCheck.Editor.UI.Forms;

static class Program
{
	[STAThread]
	static int Main(string[] args)
	{
		if (args.Length < 1)
		{
			Console.Error.WriteLine("usage: EditorExample.exe <editor.xml> [editor data folder]");
			return 2;
		}
		string sFile = Path.GetFullPath(args[0]);
		string sDataPath = args.Length > 1 ? args[1] : Path.Combine(Path.GetDirectoryName(sFile), "EditorData");
		MiniEditor editor = new MiniEditor(sFile, sDataPath);
		editor.iInfo.sDocCode = Path.GetFileNameWithoutExtension(sFile);
		MiniEditorUI ui = new MiniEditorUI(null);
		ui.SetParent(editor);
		editor.UI = ui;
		string sError;
		bool bCreated = ui.ShowUI(false, out sError);
		if (!string.IsNullOrEmpty(sError))
		{
			Console.Error.WriteLine(sError);
			return 1;
		}
		string sOut = sFile + ".out.xml";
		editor.SaveEditorFile(sOut);
		Console.WriteLine((bCreated ? "Created: " : "Closed without creating: ") + sOut);
		Console.WriteLine("Editor data: " + Path.Combine(sDataPath, EditorInfo.EditorDataName));
		return bCreated ? 0 : 3;
	}
}
