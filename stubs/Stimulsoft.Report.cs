// Stand-in for the Stimulsoft report engine, a renderer that is not served by any registry. It keeps
// the template file and the registered data, and Show opens a plain window listing both instead of a
// rendered report.
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace Stimulsoft.Report
{
	public class StiReport
	{
		public string TemplateFile { get; private set; }
		public string DataName { get; private set; }
		public object Data { get; private set; }
		public bool IsCompiled { get; private set; }
		public int PreviewSettings { get; set; } = -1;

		public void Load(string path)
		{
			if (!File.Exists(path)) throw new FileNotFoundException("Report template not found", path);
			TemplateFile = path;
			IsCompiled = false;
		}

		public void Compile() { IsCompiled = TemplateFile != null; }

		public void RegData(string name, object data) { DataName = name; Data = data; }

		/// <summary>Shows the report window, not modal, and returns it.</summary>
		public Form Show()
		{
			Form f = new Form { Text = Path.GetFileName(TemplateFile ?? GetType().Name), Width = 600, Height = 400 };
			f.Controls.Add(new TextBox
			{
				Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both,
				Text = Data is XmlNode ? ((XmlNode)Data).OuterXml : Convert.ToString(Data)
			});
			f.Show();
			return f;
		}
	}
}
