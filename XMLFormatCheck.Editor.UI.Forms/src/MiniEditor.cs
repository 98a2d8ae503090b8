/*
 * The editor behind the dialog: it holds the editor XML document (xdEditor), its folder (sRootPath)
 * and the editor data (iInfo.dEditorData), which it keeps in the same editor.json file, in the same
 * Newtonsoft format, that the support tool's editor data window reads. It loads, saves and checks
 * editor files, keeps the last-saved copy and prints through the dialog's GetReport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace XMLFormatCheck.Editor
{
	/// <summary>
	/// What the editor asks of its dialog.
	/// </summary>
	public interface IMiniEditorUI
	{
		void SetParent(MiniEditor parent);
		bool ShowUI(bool bAuto, out string sError);
		bool ValidateData(List<string> lErrors);
		IReport GetReport(string sTemplate);
	}

	/// <summary>
	/// A loaded report that data can be handed to.
	/// </summary>
	public interface IReport
	{
		void RegData(string sName, object oData);
	}

	public class MiniEditorException : Exception
	{
		public MiniEditorException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>
	/// Document identity and the editor data kept between sessions.
	/// </summary>
	public class EditorInfo
	{
		public const string EditorDataName = "editor.json";
		static readonly JsonSerializerSettings jss = new JsonSerializerSettings() { Formatting = Newtonsoft.Json.Formatting.Indented, TypeNameHandling = TypeNameHandling.All, SerializationBinder = new EditorDataBinder() };

		public string sID = Guid.NewGuid().ToString();
		public string sRegCode = "";
		public string sDocCode = "";
		/// <summary>Folder of editor.json and of the last-saved copy.</summary>
		public string sEditorDataPath;
		public Dictionary<string, object> dEditorData = new Dictionary<string, object>();

		public EditorInfo(string editorDataPath)
		{
			sEditorDataPath = editorDataPath;
			string file = Path.Combine(editorDataPath, EditorDataName);
			if (File.Exists(file))
				dEditorData = (Dictionary<string, object>)JsonConvert.DeserializeObject(File.ReadAllText(file), jss) ?? dEditorData;
		}

		public void SaveEditorData()
		{
			Directory.CreateDirectory(sEditorDataPath);
			File.WriteAllText(Path.Combine(sEditorDataPath, EditorDataName), JsonConvert.SerializeObject(dEditorData, jss));
		}
	}

	/// <summary>
	/// Lets editor.json name only the types editor data holds, so a file from elsewhere creates no other type.
	/// </summary>
	sealed class EditorDataBinder : DefaultSerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			Type type = base.BindToType(assemblyName, typeName);
			if (type == typeof(Dictionary<string, object>) || type == typeof(Dictionary<string, Dictionary<string, string>>)
				|| type == typeof(Dictionary<string, string>) || type == typeof(List<string>))
				return type;
			throw new JsonSerializationException("Недопустимый тип в данных редактора: " + typeName);
		}
	}

	public class MiniEditor
	{
		public XmlDocument xdEditor = new XmlDocument();
		/// <summary>Folder of the editor file; transforms, reports and Regulations lie under it.</summary>
		public string sRootPath;
		/// <summary>Edit transform, relative to sRootPath; CreateForm writes its path into SetEditXslt.</summary>
		public string sXSLT = "";
		public bool EnablePartialSave;
		public EditorInfo iInfo;
		/// <summary>The dialog that prints; set by whoever creates it.</summary>
		public IMiniEditorUI UI;

		public MiniEditor(string sEditorFile, string sEditorDataPath)
		{
			sRootPath = Path.GetDirectoryName(Path.GetFullPath(sEditorFile));
			xdEditor.Load(sEditorFile);
			iInfo = new EditorInfo(sEditorDataPath);
		}

		public string GetAttr(XmlNode xn, string sName)
		{
			XmlAttribute xa = xn == null || xn.Attributes == null ? null : xn.Attributes[sName];
			return xa == null ? "" : xa.Value;
		}

		/// <summary>The attribute cut to iMaxLen characters.</summary>
		public string GetAttr(XmlNode xn, string sName, int iMaxLen)
		{
			string s = GetAttr(xn, sName);
			return s.Length > iMaxLen ? s.Substring(0, iMaxLen) : s;
		}

		/// <summary>Replaces each %key% with the editor data stored under that key.</summary>
		public string ProcessText(string sText)
		{
			return Regex.Replace(sText ?? "", "%([^%\\s]+)%", m =>
			{
				object o;
				return iInfo.dEditorData.TryGetValue(m.Groups[1].Value, out o) && o is string ? (string)o : m.Value;
			});
		}

		public string GetErrorText(XmlNode xn)
		{
			string s = GetAttr(xn, "ErrorText");
			return string.IsNullOrEmpty(s) ? "Неверно заполнено поле '" + GetAttr(xn, "Name") + "'" : s;
		}

		/// <summary>How many list choices in the forms and in list rows refer to this row.</summary>
		public int GetListItemUsageCount(string sListName, string sID)
		{
			string sPath = "ParamSelectList[@ListName='" + sListName + "']/Item[@id='" + sID + "']";
			return xdEditor.SelectNodes("/MiniEditor/Forms//" + sPath).Count
				+ xdEditor.SelectNodes("/MiniEditor/Lists/List/Items//" + sPath).Count;
		}

		/// <summary>Report template (relative to sRootPath) to caption, from the Print transforms.</summary>
		public Dictionary<string, string> GetPrintTypes()
		{
			Dictionary<string, string> d = new Dictionary<string, string>();
			foreach (XmlNode xn in xdEditor.SelectNodes("/MiniEditor/Transforms/Transform/Print"))
			{
				if (!string.IsNullOrEmpty(xn.InnerText))
					d[xn.InnerText] = string.IsNullOrEmpty(GetAttr(xn, "Name")) ? xn.InnerText : GetAttr(xn, "Name");
			}
			return d;
		}

		/// <summary>Loads the report and hands it the editor document; printing changes no data.</summary>
		public IReport Print(string sKey, out bool bDataChanged)
		{
			bDataChanged = false;
			IReport report = UI.GetReport(Path.Combine(sRootPath, sKey));
			report.RegData("MiniEditor", xdEditor);
			return report;
		}

		/// <summary>
		/// Replaces the document with an editor file. A file that is not an editor file is refused
		/// through errorCb; a different Version loads only when questionCb says yes. Relative
		/// ParamFile paths are taken relative to sDir when it is given.
		/// </summary>
		public bool LoadEditorFile(Stream s, string sDir, Action<string, string> errorCb, Func<string, string, bool> questionCb)
		{
			XmlDocument xd = new XmlDocument();
			try
			{
				xd.Load(s);
			}
			catch (Exception ex)
			{
				errorCb(ex.Message, "Ошибка при загрузке файла!");
				return false;
			}
			if (xd.DocumentElement == null || xd.DocumentElement.Name != "MiniEditor")
			{
				errorCb("Файл не является файлом редактора", "Ошибка при загрузке файла!");
				return false;
			}
			string sOld = GetAttr(xdEditor.DocumentElement, "Version"), sNew = GetAttr(xd.DocumentElement, "Version");
			if (sOld != sNew && !questionCb(string.Format("Версия файла ({0}) отличается от версии редактора ({1}). Загрузить?", sNew, sOld), "Подтвердите загрузку"))
				return false;
			if (!string.IsNullOrEmpty(sDir))
			{
				foreach (XmlNode xn in xd.SelectNodes("//ParamFile"))
				{
					if (xn.InnerText.Length > 0 && !Path.IsPathRooted(xn.InnerText))
						xn.InnerText = Path.Combine(sDir, xn.InnerText);
				}
			}
			xdEditor = xd;
			return true;
		}

		public void SaveEditorFile(string sPath)
		{
			using (XmlTextWriter xtw = new XmlTextWriter(sPath, Encoding.UTF8))
			{
				xtw.Formatting = System.Xml.Formatting.Indented;
				xdEditor.Save(xtw);
			}
		}

		string LastSavedPath
		{
			get { return Path.Combine(iInfo.sEditorDataPath, "LastSaved", iInfo.sRegCode + "!" + iInfo.sDocCode + ".xml"); }
		}

		/// <summary>A new, empty last-saved copy to write, or the stored one to read (null if none).</summary>
		public Stream GetLastSavedFile(bool bCreate)
		{
			if (bCreate)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(LastSavedPath));
				return new FileStream(LastSavedPath, FileMode.Create, FileAccess.Write);
			}
			return File.Exists(LastSavedPath) ? new FileStream(LastSavedPath, FileMode.Open, FileAccess.Read, FileShare.Read) : null;
		}

		public void DeleteLastSavedFile()
		{
			File.Delete(LastSavedPath);
		}

		public bool ValidateXML(string sFile, string sXsd, out List<string> lErrors, bool bSchemaRequired)
		{
			using (FileStream fs = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.Read))
				return ValidateXML(fs, sXsd, out lErrors, bSchemaRequired);
		}

		/// <summary>
		/// Checks the XML against the schema, collecting every error. Without the schema file only
		/// well-formedness is checked, unless bSchemaRequired makes that an error. The stream stays open.
		/// </summary>
		public bool ValidateXML(Stream s, string sXsd, out List<string> lErrors, bool bSchemaRequired)
		{
			List<string> errors = lErrors = new List<string>();
			XmlReaderSettings xrs = new XmlReaderSettings();
			if (File.Exists(sXsd))
			{
				xrs.Schemas.Add(null, sXsd);
				xrs.ValidationType = ValidationType.Schema;
				xrs.ValidationEventHandler += (o, e) => errors.Add(e.Message);
			}
			else if (bSchemaRequired)
			{
				errors.Add("Не найдена xml-схема " + sXsd);
				return false;
			}
			try
			{
				using (XmlReader xr = XmlReader.Create(s, xrs))
					while (xr.Read()) { }
			}
			catch (XmlException ex)
			{
				errors.Add(ex.Message);
			}
			return errors.Count == 0;
		}
	}
}
