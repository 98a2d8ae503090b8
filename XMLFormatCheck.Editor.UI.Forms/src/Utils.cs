/*
 * Helpers of the editor on its XML document: IDs of forms, pages, groups and parameters, template
 * forms, the RegEx check of values, condition evaluation and the MIF import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace XMLFormatCheck.Editor
{
	public static class Utils
	{
		/// <summary>Gives the element a new ID unless it has one.</summary>
		public static void SetID(XmlNode xn)
		{
			if (xn == null || xn.Attributes == null || !string.IsNullOrEmpty(xn.Attributes["ID"]?.Value))
				return;
			XmlAttribute xa = xn.OwnerDocument.CreateAttribute("ID");
			xa.Value = Guid.NewGuid().ToString();
			xn.Attributes.Append(xa);
		}

		/// <summary>Removes the IDs of the element and everything in it, so that a copy gets new ones.</summary>
		public static void ClearIDs(XmlNode xn)
		{
			foreach (XmlElement xe in xn.SelectNodes("descendant-or-self::*[@ID]"))
				xe.RemoveAttribute("ID");
		}

		/// <summary>
		/// A form is a template while it, or a form it belongs to through ParentID, is not
		/// selected (Selected="false").
		/// </summary>
		public static bool IsFormInTemplate(MiniEditor editor, XmlNode xnForm)
		{
			for (int i = 0; xnForm != null && i < 100; i++)
			{
				if (string.Compare(editor.GetAttr(xnForm, "Selected"), "false", true) == 0)
					return true;
				string sParentID = editor.GetAttr(xnForm, "ParentID");
				int index = sParentID.IndexOf('_');
				if (index <= 0)
					return false;
				xnForm = editor.xdEditor.SelectSingleNode("/MiniEditor/Forms/Form[@Code='" + sParentID.Substring(0, index)
					+ "' and @ID='" + sParentID.Substring(index + 1) + "']");
			}
			return false;
		}

		/// <summary>
		/// Checks the whole text against the element's RegEx; no RegEx accepts anything. A memo's
		/// pattern also matches across lines.
		/// </summary>
		public static bool CheckRegex(MiniEditor editor, XmlNode xn, string sText, bool bMemo)
		{
			string sRegEx = editor.GetAttr(xn, "RegEx");
			if (string.IsNullOrEmpty(sRegEx))
				return true;
			return Regex.IsMatch(sText ?? "", "^(?:" + sRegEx + ")$", bMemo ? RegexOptions.Singleline : RegexOptions.None);
		}

		/// <summary>
		/// Checks the value of every element with a RegEx in xn, skipping template forms, and
		/// adds the error text of each failure to lErrors.
		/// </summary>
		public static bool ValidateXML(MiniEditor editor, XmlNode xn, List<string> lErrors)
		{
			if (xn == null)
				return true;
			bool bResult = true;
			foreach (XmlNode xnParam in xn.SelectNodes("descendant-or-self::*[@RegEx]"))
			{
				XmlNode xnForm = xnParam.SelectSingleNode("ancestor-or-self::Form");
				if (xnForm != null && IsFormInTemplate(editor, xnForm))
					continue;
				if (!CheckRegex(editor, xnParam, xnParam.InnerText, xnParam.Name == "ParamMemo"))
				{
					bResult = false;
					if (lErrors != null)
						lErrors.Add(editor.GetErrorText(xnParam));
				}
			}
			return bResult;
		}

		/// <summary>
		/// Reads the objects of a MapInfo MIF file (Point, Line, Pline, Region) into
		/// &lt;MIF&gt;&lt;Object Type=".."&gt;&lt;Contour&gt;&lt;Point X=".." Y=".."/&gt;...; bSwitch exchanges X and Y.
		/// Returns null with sError set when the file cannot be read.
		/// </summary>
		public static XmlNode LoadMIF(MiniEditor editor, string sFile, bool bSwitch, out string sError)
		{
			sError = null;
			try
			{
				if (!File.Exists(sFile))
				{
					sError = "Не найден файл " + sFile;
					return null;
				}
				Queue<string> qTokens = new Queue<string>();
				bool bData = false;
				foreach (string sLine in File.ReadAllLines(sFile, Encoding.Default))
				{
					string[] a = sLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (!bData)
						bData = a.Length > 0 && string.Compare(a[0], "Data", true) == 0;
					else
						foreach (string s in a) qTokens.Enqueue(s);
				}
				if (!bData)
				{
					sError = "В файле нет раздела Data";
					return null;
				}
				XmlDocument xd = new XmlDocument();
				XmlElement xeMif = xd.CreateElement("MIF");
				while (qTokens.Count > 0)
				{
					string sType = qTokens.Dequeue();
					XmlElement xeObject = xd.CreateElement("Object");
					xeObject.SetAttribute("Type", sType);
					switch (sType.ToLowerInvariant())
					{
						case "point": AddContour(xeObject, qTokens, 1, bSwitch); break;
						case "line": AddContour(xeObject, qTokens, 2, bSwitch); break;
						case "pline":
							int iSections = 1;
							if (string.Compare(qTokens.Peek(), "Multiple", true) == 0)
							{
								qTokens.Dequeue();
								iSections = int.Parse(qTokens.Dequeue());
							}
							for (int i = 0; i < iSections; i++) AddContour(xeObject, qTokens, int.Parse(qTokens.Dequeue()), bSwitch);
							break;
						case "region":
							int iPolygons = int.Parse(qTokens.Dequeue());
							for (int i = 0; i < iPolygons; i++) AddContour(xeObject, qTokens, int.Parse(qTokens.Dequeue()), bSwitch);
							break;
						default:
							// Pen, Brush, Symbol, Center and the like describe the drawing, not the object.
							continue;
					}
					xeMif.AppendChild(xeObject);
				}
				return xeMif;
			}
			catch (Exception ex)
			{
				sError = "Ошибка чтения файла " + sFile + ": " + ex.Message;
				return null;
			}
		}

		static void AddContour(XmlElement xeObject, Queue<string> qTokens, int iPoints, bool bSwitch)
		{
			XmlElement xeContour = xeObject.OwnerDocument.CreateElement("Contour");
			for (int i = 0; i < iPoints; i++)
			{
				double x = double.Parse(qTokens.Dequeue(), CultureInfo.InvariantCulture);
				double y = double.Parse(qTokens.Dequeue(), CultureInfo.InvariantCulture);
				XmlElement xePoint = xeObject.OwnerDocument.CreateElement("Point");
				xePoint.SetAttribute("X", (bSwitch ? y : x).ToString(CultureInfo.InvariantCulture));
				xePoint.SetAttribute("Y", (bSwitch ? x : y).ToString(CultureInfo.InvariantCulture));
				xeContour.AppendChild(xePoint);
			}
			xeObject.AppendChild(xeContour);
		}
	}
}

namespace XMLFormatCheck.Core
{
	public static class Utils
	{
		/// <summary>Evaluates the XPath condition on the document as a boolean; no condition is false.</summary>
		public static bool CheckBooleanFunction(XmlDocument xd, string sCondition)
		{
			if (string.IsNullOrEmpty(sCondition))
				return false;
			return (bool)xd.CreateNavigator().Evaluate("boolean(" + sCondition + ")");
		}
	}
}

namespace XMLFormatCheck.Editor.UI.Localization
{
}
