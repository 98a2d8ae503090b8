using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DevExpress.XtraEditors;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using NUnit.Framework;
using XMLFormatCheck.Editor;
using XMLFormatCheck.Editor.UI.Forms;
using static Tests.Dialogs;

namespace Tests
{
	/// <summary>
	/// The editor dialog on a copy of the shipped example, under Xvfb. Modal windows are answered
	/// by steps that a WinForms timer runs one after another.
	/// </summary>
	[TestFixture, Apartment(ApartmentState.STA)]
	public class EditorTests
	{
		string dir;
		MiniEditor ed;
		MiniEditorUI ui;

		[SetUp]
		public void Open()
		{
			dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			string example = Path.Combine(TestContext.CurrentContext.TestDirectory, "..", "..", "..", "..", "XMLFormatCheck.Editor.UI.Forms", "example");
			Directory.CreateDirectory(Path.Combine(dir, "Regulations"));
			foreach (string f in new[] { "editor.xml", "draft.xslt", "report.mrt", Path.Combine("Regulations", "Regulation.xsd") })
				File.Copy(Path.Combine(example, f), Path.Combine(dir, f));
			ed = NewEditor();
		}

		MiniEditor NewEditor()
		{
			MiniEditor e = new MiniEditor(Path.Combine(dir, "editor.xml"), Path.Combine(dir, "EditorData"));
			e.iInfo.sDocCode = "editor";
			ui = new MiniEditorUI(null);
			ui.SetParent(e);
			e.UI = ui;
			return e;
		}

		[TearDown]
		public void Close()
		{
			foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToList())
				f.Dispose();
		}

		T C<T>(string name) where T : Control { return (T)ui.Controls.Find(name, true).First(); }
		bool Click(string name) { return Dialogs.Click(C<Control>(name)); }
		string Value(string code) { return ed.xdEditor.SelectSingleNode("//*[@Code='" + code + "']").InnerText; }
		Func<bool> Shown() { return () => ui.Visible; }
		Func<bool> Do(Action a) { return () => { a(); return true; }; }
		Func<bool> CloseUI() { return Do(() => ui.DialogResult = DialogResult.Cancel); }

		bool ShowAuto()
		{
			string sError;
			bool b = ui.ShowUI(true, out sError);
			Assert.AreEqual("", sError);
			return b;
		}

		bool ShowModal(params Func<bool>[] steps)
		{
			bool b = false;
			string sError = null;
			Play(() => b = ui.ShowUI(false, out sError), steps);
			Assert.AreEqual("", sError);
			return b;
		}

		Func<bool> Fill(string lastName, string number)
		{
			return Do(() => { C<TextEdit>("LastName").Text = lastName; C<TextEdit>("FullName").Text = lastName; C<TextEdit>("Number").Text = number; });
		}

		static IEnumerable<Control> All(Control c)
		{
			return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k)));
		}

		T Named<T>(Control c, string text) where T : Control { return All(c).OfType<T>().First(k => k.Text == text); }

		static void Append(XmlNode parent, string xml)
		{
			XmlDocumentFragment f = parent.OwnerDocument.CreateDocumentFragment();
			f.InnerXml = xml;
			parent.AppendChild(f);
		}

		[Test]
		public void FormIsBuiltFromTheEditorXml()
		{
			Assert.IsTrue(ShowAuto());
			TreeList tlForms = C<TreeList>("tlForms");
			Assert.AreEqual(1, tlForms.Nodes.Count);
			Assert.AreEqual(1, tlForms.Nodes[0].Nodes.Count, "Plot under Doc");
			foreach (string code in new[] { "LastName", "BirthDate", "DocType", "Org", "FullName", "OGRN", "Note", "Scan", "BlockName", "Number" })
				Assert.IsNotEmpty(ui.Controls.Find(code, true), code);
		}

		[Test]
		public void PageGroupsAreCompactAndScrollIntoReach()
		{
			Size size = Size.Empty;
			ShowModal(Shown(), Do(() =>
			{
				Control org = C<Control>("Org");
				TableLayoutPanel section = (TableLayoutPanel)org.Parent;
				Control label = section.GetControlFromPosition(0, section.GetPositionFromControl(org).Row);
				Assert.Less(Math.Abs(org.Top - label.Top), org.Height, "field beside its label");
				size = ui.Size;
				ui.Height = 250;
			}), Do(() =>
			{
				ScrollableControl page = (ScrollableControl)C<Control>("Applicant").Parent;
				Control alt = C<Control>("ApplicantKind");
				Assert.Greater(alt.Bottom, page.ClientSize.Height, "the Alt group lies below the page");
				Assert.GreaterOrEqual(page.DisplayRectangle.Height, alt.Bottom - page.AutoScrollPosition.Y, "scroll range");
				ui.Size = size;
			}), CloseUI());
		}

		[Test]
		public void AltSectionIsChosenByItsRadioButton()
		{
			ShowModal(Shown(), Do(() =>
			{
				Control alt = C<Control>("ApplicantKind");
				Named<RadioButton>(alt, "Юрлицо").PerformClick();
				Assert.IsTrue(C<Control>("OGRN").Visible && !C<Control>("FullName").Visible);
				Assert.IsTrue(Named<RadioButton>(alt, "Физлицо").Visible, "the other choice stays");
				Named<RadioButton>(alt, "Физлицо").PerformClick();
				Assert.IsTrue(C<Control>("FullName").Visible && !C<Control>("OGRN").Visible);
				Assert.AreEqual("true", ed.xdEditor.SelectSingleNode("//Section[@Code='Person']/@Selected").Value);
			}), CloseUI());
		}

		[Test]
		public void MultiBlocksAreRepeatedAndDeleted()
		{
			Func<string[]> captions = () => All(C<Control>("Blocks")).OfType<Label>().Select(l => l.Text).Where(t => t.Contains("#")).ToArray();
			ShowModal(Shown(), Do(() =>
			{
				C<TabControl>("Doc_1").SelectedIndex = 1;
				C<TextEdit>("BlockName").Text = "Первый";
				Named<Button>(C<Control>("Blocks"), "Повторить").PerformClick();
				CollectionAssert.AreEquivalent(new[] { "Блоки # 1", "Блоки # 2" }, captions());
				Named<Button>(C<Control>("Blocks"), "Удалить").PerformClick();
				CollectionAssert.AreEqual(new[] { "Блоки # 1" }, captions());
			}), CloseUI());
			Assert.AreEqual(1, ed.xdEditor.SelectNodes("//Multi[@Code='Blocks']/Section").Count);
		}

		[Test]
		public void ControlsShowTheRussianLocalizerTexts()
		{
			ShowAuto();
			DateEdit de = C<DateEdit>("BirthDate");
			CollectionAssert.AreEqual(new[] { "Очистить", "Сегодня" }, de.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(it => it.Text));
		}

		[Test]
		public void EmptyRequiredFieldIsRefusedWithItsMessage()
		{
			ShowAuto();
			TextEdit lastName = C<TextEdit>("LastName");
			Color plain = lastName.BackColor;
			int cells = lastName.Parent.Controls.Count;
			List<string> errors = new List<string>();
			Assert.IsFalse(ui.ValidateData(errors));
			Assert.IsFalse(ui.ValidateData(errors));
			Assert.That(errors, Has.Some.Contains("Укажите фамилию"));
			Assert.That(errors, Has.Some.Contains("Укажите ФИО").And.None.Contains("ОГРН"), "only the chosen Alt section");
			Assert.AreNotEqual(plain, lastName.BackColor, "field marked");
			Assert.AreEqual(cells, lastName.Parent.Controls.Count, "no control added beside the field");
			Fill("Иванов", "12:34:567:8")();
			errors.Clear();
			Assert.IsTrue(ui.ValidateData(errors), string.Join("\n", errors));
			Assert.AreEqual(plain, lastName.BackColor, "mark cleared");
			Assert.AreEqual("Иванов", Value("LastName"));
		}

		[Test]
		public void WrongValueKeepsTheDialogOpen()
		{
			Assert.IsFalse(ShowModal(Shown(), Fill("Иванов", "12-34"), () => Click("btCreate"),
				Do(() => Assert.IsTrue(ui.Visible)), CloseUI()));
		}

		[Test]
		public void CreateClosesWithOkAndKeepsTheLastCopy()
		{
			DateEdit birthDate = null;
			Func<bool> tick = Do(() =>
			{
				birthDate = C<DateEdit>("BirthDate");
				MouseEventArgs onCheckBox = new MouseEventArgs(MouseButtons.Left, 1, 8, birthDate.Height / 2, 0);
				typeof(Control).GetMethod("OnMouseDown", Any).Invoke(birthDate, new object[] { onCheckBox });
			});
			Assert.IsTrue(ShowModal(Shown(), Fill("Иванов", "12:34:567:8"), tick, () => Click("btCreate")));
			Assert.AreEqual(birthDate.Value.ToString("dd.MM.yyyy"), Value("BirthDate"), "ticked date");
			using (Stream s = ed.GetLastSavedFile(false))
				StringAssert.Contains("Иванов", new StreamReader(s).ReadToEnd());
		}

		[Test]
		public void SavedFileIsRestored()
		{
			string saved = Path.Combine(dir, "saved.xml");
			ShowModal(Shown(), Fill("Петров", "1:2:3:4"), () => Click("btSave"), ChooseFile(saved), NoDialog(),
				Fill("Сидоров", "1:2:3:4"), () => Click("btRestore"), ChooseFile(saved), NoDialog(),
				Do(() => Assert.AreEqual("Петров", C<TextEdit>("LastName").Text)), CloseUI());
			Assert.AreEqual("Петров", Value("LastName"));
		}

		[Test]
		public void FileOutsideTheSchemaIsNotRestored()
		{
			string wrong = Path.Combine(dir, "wrong.xml");
			File.WriteAllText(wrong, "<Other/>");
			string message = null;
			ShowModal(Shown(), Fill("Петров", "1:2:3:4"), () => Click("btRestore"), ChooseFile(wrong),
				OnForm("MessageBoxForm", f => { message = f.Text; f.DialogResult = DialogResult.OK; }), CloseUI());
			Assert.AreEqual("Ошибка при загрузке файла!", message);
			Assert.AreEqual("Петров", Value("LastName"));
		}

		[Test]
		public void RestoreLastAsksAndLoadsTheLastCopy()
		{
			ShowModal(Shown(), Fill("Петров", "1:2:3:4"), () => Click("btCreate"));
			ed = NewEditor();
			ShowModal(Shown(), () => C<Button>("btRestoreLast").Enabled && Click("btRestoreLast"), Answer(DialogResult.Yes), NoDialog(),
				Do(() => Assert.AreEqual("Петров", C<TextEdit>("LastName").Text)), CloseUI());
		}

		[Test]
		public void DraftShowsTheTransformResult()
		{
			string text = null;
			ShowModal(Shown(), Fill("Иванов", "1:2:3:4"), () => Click("btDraft"),
				OnForm("DraftForm", f => { text = f.Controls[0].Text; f.Close(); }), NoDialog(), CloseUI());
			StringAssert.Contains("<Value Code=\"LastName\">Иванов</Value>", text);
		}

		[Test]
		public void PrintHandsTheDocumentToTheReport()
		{
			string text = null;
			ShowModal(Shown(), Fill("Иванов", "1:2:3:4"), () => Click("btPrint"),
				() => { Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "report.mrt"); if (f == null) return false; text = f.Controls[0].Text; f.Close(); return true; },
				CloseUI());
			StringAssert.Contains("Иванов", text);
		}

		[Test]
		public void FormInTheTreeIsClonedAndDeleted()
		{
			ShowAuto();
			TreeList tlForms = C<TreeList>("tlForms");
			MethodInfo select = typeof(MiniEditorUI).GetMethod("SelectNode", Any);
			select.Invoke(ui, new object[] { tlForms.Nodes[0].Nodes[0] });
			((DevExpress.XtraBars.BarButtonItem)F(ui, "menuFormAdd")).PerformClick();
			Assert.AreEqual(2, ed.xdEditor.SelectNodes("//Form[@Code='Plot']").Count);
			Assert.AreEqual(2, tlForms.Nodes[0].Nodes.Count);
			select.Invoke(ui, new object[] { tlForms.Nodes[0].Nodes[1] });
			((DevExpress.XtraBars.BarButtonItem)F(ui, "menuFormDelete")).PerformClick();
			Assert.AreEqual(1, ed.xdEditor.SelectNodes("//Form[@Code='Plot']").Count);
			Assert.AreEqual(1, tlForms.Nodes[0].Nodes.Count);
		}

		[Test]
		public void ListRowsAreAddedEditedSelectedAndRemoved()
		{
			ShowAuto();
			PopupContainerEdit org = C<PopupContainerEdit>("Org");
			org.ShowPopup();
			XtraListControl list = org.Properties.PopupControl.Controls.OfType<XtraListControl>().Single();
			TreeList rows = (TreeList)F(list, "treeList1");
			Func<string, Button> bt = n => (Button)F(list, n);
			Assert.AreEqual(2, rows.Nodes.Count);

			rows.FocusedNode = rows.Nodes[0];
			Assert.IsFalse(bt("sbEdit").Enabled, "fixed row");
			Assert.IsFalse(bt("sbRemove").Enabled, "fixed row");

			Func<string, string, Func<bool>> fillRow = (name, inn) => OnForm("EditorListEditForm", f =>
			{
				f.Controls.Find("OrgName", true).OfType<TextEdit>().Single().Text = name;
				f.Controls.Find("INN", true).OfType<TextEdit>().Single().Text = inn;
				Dialogs.Click(f.Controls.Find("btOK", true)[0]);
			});
			Play(() => bt("sbAdd").PerformClick(),
				fillRow("", ""), Do(() => Assert.IsNotNull(Top("EditorListEditForm"), "empty name refused")),
				fillRow("ООО Лютик", "1234567890"));
			Assert.AreEqual(3, rows.Nodes.Count);
			XmlNode added = (XmlNode)rows.FocusedNode.Tag;
			string id = added.Attributes["id"].Value;

			Play(() => bt("sbEdit").PerformClick(), fillRow("ООО Лютик", "0987654321"));
			Assert.AreEqual("0987654321", added.SelectSingleNode("*[@Code='INN']").InnerText);
			var stored = new PrineLix.Clasess.Tools().GetEditorData(Path.Combine(dir, "EditorData"), "editor.json");
			Assert.AreEqual("0987654321", ((Dictionary<string, Dictionary<string, string>>)stored["D$Orgs"])[id]["INN"]);

			bt("sbSelect").PerformClick();
			Assert.AreEqual("ООО Лютик", org.EditValue);
			Assert.AreEqual(1, ed.GetListItemUsageCount("Orgs", id));

			org.ShowPopup();
			rows.FocusedNode = rows.Nodes[1];
			Assert.IsTrue(bt("sbRemove").Enabled, "local row");
			bt("sbRemove").PerformClick();
			Assert.AreEqual(2, rows.Nodes.Count);
			Assert.IsNull(ed.xdEditor.SelectSingleNode("//Item[@id='local-1']"));

			XmlNode orgs = ed.xdEditor.SelectSingleNode("//List[@Name='Orgs']");
			Append(orgs.SelectSingleNode("Fields"), "<ParamSelectList Code='Kind' Name='Вид' ListName='Kinds'/>");
			Append(orgs.SelectSingleNode("Items/Item[@id='fixed-1']"), "<ParamSelectList Code='Kind'><Item id='k1'/></ParamSelectList>");
			Append(orgs.ParentNode, "<List Name='Kinds'><Fields KeyCode='KindName'/><Items><Item id='k1'/></Items></List>");
			org.ShowPopup();
			Assert.AreEqual("Росреестр", rows.Nodes[0].GetValue(rows.Columns.ColumnByName("OrgName")), "row without the key field of its other list");

			File.WriteAllText(Path.Combine(dir, "EditorData", "editor.json"), SupportToolTests.ForeignTypeJson);
			Assert.Throws<Newtonsoft.Json.JsonSerializationException>(() => new EditorInfo(Path.Combine(dir, "EditorData")), "only editor data types");
		}

		[Test]
		public void UnknownParamGivesTheChainOfMessages()
		{
			XmlNode section = ed.xdEditor.SelectSingleNode("//Form[@Code='Plot']//Section");
			section.AppendChild(ed.xdEditor.CreateElement("NoSuchParam"));
			string sError;
			Assert.IsFalse(ui.ShowUI(true, out sError));
			Assert.GreaterOrEqual(sError.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length, 2, sError);
		}
	}
}
