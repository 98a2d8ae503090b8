/*
 * Builds a data-entry dialog from the XML document in parentEditor.xdEditor and writes the user's
 * edits back into that document. CreateForm walks the Form nodes, and FillForm, FillPage,
 * FillGroup and FillControls turn forms, pages, groups and parameters into tab controls, tab
 * pages, group boxes and editors, each keeping its XmlNode in Tag. Change handlers write values
 * back into those nodes, set DataChanged and may copy values into parentEditor.iInfo.dEditorData.
 * RecalcNumbers and UpdateLinks renumber repeats and refresh link lists; both return at once while
 * bInLoad is set, so bulk changes set it first and call them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;			 
using System.Data;
using System.Xml.Xsl;
using System.Threading;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using System.IO;
using System.Drawing;
using DevExpress.LookAndFeel;
using DevExpress.Skins;
using DevExpress.Utils;
using DevExpress.Utils.Win;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.Popup;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using System.Reflection;
using System.Text;
using XMLFormatCheck.Core;
using Stimulsoft.Report;
using XMLFormatCheck.Editor;
using XMLFormatCheck.Editor.UI.Localization;

#pragma warning disable 0168,0219

namespace XMLFormatCheck.Editor.UI.Forms
{
	/// <summary>
	/// SetParent must run before ShowUI or ValidateData, because building, validating and every
	/// change handler read parentEditor. The Form passed to the constructor is used only to centre
	/// the wait window.
	/// </summary>
	public class MiniEditorUI : System.Windows.Forms.Form, IMiniEditorUI
	{
		/// <summary>
		/// The three Enable flags default to true here and are read later by CreateForm, so a
		/// caller can switch buttons off between construction and ShowUI. Every Skin*.dll beside
		/// the executing assembly is loaded and registered with the DevExpress skin manager, and
		/// DevExpress editor strings are switched to the Russian localizer. A skin file that fails
		/// to load makes the constructor throw.
		/// </summary>
		public MiniEditorUI(Form parent)
		{
			EnableDraft = true;
			EnablePrint = true;
			EnableSaveLoad = true;
			InitializeComponent();
            _ParentForm = parent;

			// fTreeBold is an italic variant of the tree cell font, used only by
			// tlForms_NodeCellStyle for forms that belong to the template. fLabelBold marks labels
			// of fields that reject an empty value.
			fTreeDefault = this.tlcText.AppearanceCell.Font;
			fTreeBold = new Font(fTreeDefault, FontStyle.Italic);
			fLabelBold = new Font(DefaultFont, FontStyle.Bold);

			string path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			string[] skinfiles = Directory.GetFiles(path, "Skin*.dll");

			foreach (string file in skinfiles)
			{
				Assembly skinlib = Assembly.LoadFile(Path.GetFullPath(file));
				SkinManager.Default.RegisterAssembly(skinlib);
			}
			DevExpress.XtraEditors.Controls.Localizer.Active = new RussianLocalizerE();
		}

		#region Private constants
		/// <summary>
		/// Longest Name shown in a plain ParamSelect combo. The same limit is passed to GetAttr
		/// both when the items are filled and when cParamSelect_SelectedValueChanged matches the
		/// chosen text back to a Param, so the two must stay equal or no Param will match.
		/// </summary>
		private const int iMaxComboLen = 70;
		#endregion

		#region Private variables

		private System.ComponentModel.IContainer components;
		private xfcPanel panelControl1;
		private xfcButton btRestore;
		private xfcButton btSave;
		private xfcButton btRestoreLast;
		private xfcSplitContainer splitContainerControl1;
		private xfcTree tlForms;
		private DevExpress.XtraTreeList.Columns.TreeListColumn tlcText;
		private DevExpress.XtraTreeList.Columns.TreeListColumn tlcID;
		private DevExpress.XtraEditors.DXErrorProvider.DXErrorProvider dxErrorProvider1;
		private DevExpress.Utils.ToolTipController toolTipController1;
		private DevExpress.XtraBars.PopupMenu popupMenu1;
		private DevExpress.XtraBars.BarDockControl barDockControlLeft;
		private DevExpress.XtraBars.BarDockControl barDockControlRight;
		private DevExpress.XtraBars.BarDockControl barDockControlBottom;
		private DevExpress.XtraBars.BarDockControl barDockControlTop;
		private DevExpress.XtraBars.BarManager barManager1;
		private DevExpress.XtraBars.BarButtonItem menuFormAdd;
		private DevExpress.XtraBars.BarButtonItem menuFormDelete;
		private DevExpress.XtraBars.BarSubItem barSubItem1;
		internal xfcButton btCreate;
		private xfcButton btDraft;
		private xfcButton btPrint;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;

		private Font fTreeDefault;
		private Font fTreeBold;
		private Font fLabelBold;

		internal MiniEditor parentEditor;
		/// <summary>
		/// Set at the end of CreateForm. After that, ValidateData checks through the built controls
		/// instead of the raw XML.
		/// </summary>
		private bool FormCreated;
		/// <summary>
		/// Raised by every change handler and cleared after a rebuild. CMiniEditor_FormClosing
		/// saves the document to the last-saved copy only when it is set.
		/// </summary>
		private bool DataChanged;
		/// <summary>
		/// While true, RecalcNumbers and UpdateLinks return immediately, so controls created in
		/// bulk do not trigger a renumber or link refresh for each one. The caller clears it and
		/// then calls both once.
		/// </summary>
		private bool bInLoad;
		/// <summary>
		/// True inside tlRadio_SelectedIndexChanged and while FillGroup sets a ConditionalOptional
		/// group's starting state. Checkbox changes caused by evaluating conditions are then not
		/// stored as the user's choice in SetSelected or DefaultConditionTrue.
		/// </summary>
		private bool bAutoSelected;

		/// <summary>
		/// Holds every combo built for a LinkSelect element that currently sits on a section panel.
		/// The panels' ControlAdded and ControlRemoved handlers keep it current, and UpdateLinks
		/// walks it.
		/// </summary>
		private List<xfcComboBox> m_lLinksList = new List<xfcComboBox>();

		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Privare stuff functions
		/// <summary>
		/// Clears the selection before focusing, so the selection holds only tn. The tree context
		/// menu handlers and tlForms_FocusedNodeChanged read Selection[0].
		/// </summary>
		private void SelectNode(TreeListNode tn)
		{
			tlForms.Selection.Clear();
			tlForms.FocusedNode = tn;
			tn.Selected = true;
		}

		/// <summary>
		/// Clears Controls depth-first. Clearing a section panel raises its ControlRemoved event
		/// for each child; that is how btRemove_Click takes the removed section's LinkSelect combos
		/// out of m_lLinksList before links are refreshed again.
		/// </summary>
		private void RemoveChilds(Control c)
		{
			foreach (Control o in c.Controls)
			{
				RemoveChilds(o);
			}
			c.Controls.Clear();
		}

		#endregion

		#region Public static functions
		/// <summary>
		/// Passed to LoadEditorFile as its error callback.
		/// </summary>
		public static void MessageBoxError(string Text, string Caption)
		{
			MessageBox.Show(Text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>
		/// Passed to LoadEditorFile as its question callback; returns true only when the user
		/// answers Yes.
		/// </summary>
		public static bool MessageBoxWarning(string Text, string Caption)
		{
			return MessageBox.Show(Text, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
		}		

		#endregion

		#region Public propeties
		/// <summary>
		/// Caption of the button that validates and closes the dialog with OK.
		/// </summary>
		public string MainButtonText
		{
			set { btCreate.Text = value; }
			get { return btCreate.Text; }
		}

		/// <summary>
		/// Read by CreateForm. Draft and Print also need a draft transform or print types before
		/// they become visible, while the save and open pair follows EnableSaveLoad alone.
		/// </summary>
		public bool EnableDraft { set; get; }
		public bool EnablePrint { set; get; }
		public bool EnableSaveLoad { set; get; }

		#endregion

		#region Public functions

		public void SetParent(MiniEditor parent)
		{
			parentEditor = parent;
		}
        /// <summary>
        /// Window the wait form is centred on. ShowWaitFormThread reads its Location and Size, so
        /// with null the thread fails silently and no wait window appears.
        /// </summary>
        private Form _ParentForm;

		/// <summary>
		/// Builds all controls first. In auto mode it then returns true at once, leaving the
		/// controls in place for ValidateData. Otherwise it shows the dialog and returns true only
		/// when the dialog closes with OK, which btCreate_Click or a Yes in the closing prompt
		/// produce. Restore-last is enabled only when a last-saved stream exists, and that stream
		/// is disposed straight away.
		/// </summary>
		public bool ShowUI(bool bAuto, out string sError)
		{
			sError = "";
			try
			{			
				CreateForm(bAuto);
                using (Stream slx = parentEditor.GetLastSavedFile(false))
                {
                    btRestoreLast.Enabled = slx != null;
                }
                if (bAuto || ShowDialog() == DialogResult.OK)
                    return true;
                else
                    return false;
			}
			catch (Exception ex)
			{
				// Any failure, including a build error wrapped by CreateForm, is reported as the
				// chain of messages from outer to inner exception, one per line. For example, a
				// form error wrapping an unknown-parameter error yields two lines, and the method
				// returns false.
				sError = "";
				while (ex != null)
				{
					sError += ex.Message + "\n";
					ex = ex.InnerException;
				}
				return false;
			}
		}

        /// <summary>
        /// Before CreateForm has run there are no controls, so the Forms node is checked directly.
        /// Afterwards the controls are checked, which also sets error icons and focuses the first
        /// bad form.
        /// </summary>
        public bool ValidateData(List<string> lErrors)
        {
            if (FormCreated)
            {                
                return ValidateForms(lErrors);
            }            
            else
            {
                return Utils.ValidateXML(parentEditor, parentEditor.xdEditor.SelectSingleNode("/MiniEditor/Forms"), lErrors);
            }
        }

        /// <summary>
        /// Thread that runs the modal wait window; null when none is running.
        /// </summary>
        Thread tWait;
        /// <summary>
        /// Stops any earlier wait thread first, so at most one runs. The parent form, skin name and
        /// text go into one WaitInfo because a parameterized thread start takes a single object.
        /// </summary>
        public void ShowWaitWindow(string sText)
        {
            HideWaitWindow();

            tWait = new Thread(this.ShowWaitFormThread);
            WaitInfo wi = new WaitInfo();
            wi.Parent = _ParentForm;
            wi.Skin = UserLookAndFeel.Default.SkinName;
            wi.Text = sText;

            tWait.Start(wi);
        }

        /// <summary>
        /// Signals eStop, which the wait form on the other thread was given, then waits at most
        /// 2000 ms for that thread to end. Any exception is ignored, and the thread reference is
        /// dropped even if the thread is still alive after the timeout.
        /// </summary>
        public void HideWaitWindow()
        {
            try
            {
                if((tWait!=null)&&tWait.IsAlive)
                {
                    eStop.Set();
                    tWait.Join(2000);
                }
            }
            catch { }
            tWait = null;
        }

        class WaitInfo
        {
            public Form Parent;
            public string Skin;
            public string Text;
        }
        /// <summary>
        /// Shared between the UI thread and the wait thread. Being auto-reset, one Set releases one
        /// waiter and then returns to the non-signalled state.
        /// </summary>
        private AutoResetEvent eStop = new AutoResetEvent(false);

        /// <summary>
        /// Runs on the wait thread, where ShowDialog gives the wait form its own message loop.
        /// Every exception is swallowed, so a failure only means no window is shown.
        /// </summary>
        void ShowWaitFormThread(object o)
        {
            try
            {
                WaitInfo wi = o as WaitInfo;
                EditorWaitForm editorWaitForm = new EditorWaitForm(eStop);
                if (!string.IsNullOrEmpty(wi.Text))
                {
                    editorWaitForm.LabelText = wi.Text;
                }

                // Centres the 299 x 93 window on the parent using integer halves. A parent at
                // (100, 100) sized 800 x 600 has its centre at (500, 400), so the window goes to
                // (500 - 149, 400 - 46) = (351, 354).
                Point point = wi.Parent.Location;
                point.X += wi.Parent.Size.Width / 2;
                point.Y += wi.Parent.Size.Height / 2;               

                editorWaitForm.Size = new Size(299, 93);
                editorWaitForm.Location = new Point(point.X - editorWaitForm.Size.Width / 2,
                    point.Y - editorWaitForm.Size.Height / 2);                

                editorWaitForm.Skin = wi.Skin;
                editorWaitForm.ShowDialog();
            }
            catch
            { }
        }
		#endregion		

		#region Private functions
		/// <summary>
		/// Rebuilds the whole UI from xdEditor. It runs on first show and again after any load or
		/// import that replaces the document. The wait window is shown only outside auto mode, and
		/// the finally block hides it whatever happens.
		/// </summary>
		private void CreateForm(bool bAuto)
		{
            if (!bAuto)
                ShowWaitWindow("");

            try
            {
                this.Text = "Редактор";

                XmlNode xnEditorVersion = parentEditor.xdEditor.SelectSingleNode("MiniEditor/@Version");
                if (xnEditorVersion != null)
                {
                    this.Text += " v. " + xnEditorVersion.Value;
                }

                // Old tree nodes, link combos and form controls are dropped before rebuilding, so
                // nothing from the previous document stays visible or linked; the controls are
                // disposed.
                tlForms.Nodes.Clear();
                m_lLinksList.Clear();
                foreach (Control c in splitContainerControl1.Panel2.Controls.Cast<Control>().ToList())
                    c.Dispose();
                splitContainerControl1.Panel2.Controls.Clear();

                XmlNode xnForms = parentEditor.xdEditor.SelectSingleNode("MiniEditor/Forms");
                if (xnForms != null)
                {
                    // A Set* attribute is overwritten only when the document already has it; none
                    // is added. Date and time use the fixed yyyy-MM-dd and HH:mm:ss patterns,
                    // taken at build time.
                    if (xnForms.Attributes["SetUID"] != null)
                    {
                        xnForms.Attributes["SetUID"].Value = parentEditor.iInfo.sID;
                    }
                    if (xnForms.Attributes["SetEditXslt"] != null)
                    {
                        xnForms.Attributes["SetEditXslt"].Value = Path.Combine(parentEditor.sRootPath, parentEditor.sXSLT);
                    }

                    if (xnForms.Attributes["SetCodeReg"] != null)
                    {
                        xnForms.Attributes["SetCodeReg"].Value = parentEditor.iInfo.sRegCode;
                    }
                    if (xnForms.Attributes["SetCodePack"] != null)
                    {
                        xnForms.Attributes["SetCodePack"].Value = parentEditor.iInfo.sDocCode;
                    }
                    if (xnForms.Attributes["SetDate"] != null)
                    {
                        xnForms.Attributes["SetDate"].Value = DateTime.Now.ToString("yyyy-MM-dd");
                    }
                    if (xnForms.Attributes["SetTime"] != null)
                    {
                        xnForms.Attributes["SetTime"].Value = DateTime.Now.ToString("HH:mm:ss");
                    }
                    Utils.SetID(xnForms);
                    XmlNode xnDraft = parentEditor.xdEditor.SelectSingleNode("/MiniEditor/Transforms/Transform/Draft");
                    // Draft needs a non-empty Draft transform path and EnableDraft. Print needs at
                    // least one print type and EnablePrint.
                    if (xnDraft != null && !string.IsNullOrEmpty(xnDraft.InnerText) && EnableDraft)
                    {
                        btDraft.Visible = true;
                    }
                    else
                    {
                        btDraft.Visible = false;
                    }
                    Dictionary<string, string> dPrintTypes = parentEditor.GetPrintTypes();
                    if (dPrintTypes.Count > 0 && EnablePrint)
                    {
                        btPrint.Visible = true;
                    }
                    else
                    {
                        btPrint.Visible = false;
                    }
                    btSave.Visible = EnableSaveLoad;
                    btRestore.Visible = EnableSaveLoad;
                }
                // Counts the tab controls actually built, so the first created form starts
                // visible. A form skipped because its parent node is missing does not use up a
                // slot.
                int i = 0;

                SuspendLayout();
                // Handlers fired while controls receive their initial values would otherwise
                // renumber and refresh links once per control.
                bInLoad = true;
                foreach (XmlNode xnForm in xnForms.SelectNodes("Form"))
                {
                    try
                    {
                        xfcTabControl xtc = FillForm(xnForm, splitContainerControl1.Panel2);
                        if (xtc != null)
                        {
                            xtc.Visible = (i++ == 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Wraps the error with the form name. ShowUI joins the chain of messages,
                        // so the user sees which form, page, group or row failed.
                        throw new MiniEditorException("Ошибка при создании формы " + parentEditor.GetAttr(xnForm, "Name"), ex);
                    }
                }

                bInLoad = false;
                ResumeLayout();

                // Numbers and links need the complete set of controls, so both run once after all
                // forms exist. UpdateLinks(true) also preselects the first item in every empty
                // link combo.
                RecalcNumbers();
                UpdateLinks(true);

                tlForms.ExpandAll();

                if (tlForms.Nodes.Count > 0)
                {
                    // Focusing the first node fires tlForms_FocusedNodeChanged, which shows only
                    // that form's tab control.
                    SelectNode(tlForms.Nodes[0]);
                }

                // Filling the editors fired their change handlers and set DataChanged. It is
                // cleared here so an untouched form is not saved on close.
                DataChanged = false;

                FormCreated = true;
            }
            finally
            {
                HideWaitWindow();
            }
		}

		/// <summary>
		/// Searches c and its descendants depth-first for a control whose Tag node has a SetID
		/// equal to sID, ignoring case. Returns the first one found, or null.
		/// </summary>
		private Control ControlContainsID(Control c, string sID)
		{
			XmlNode o = c.Tag as XmlNode;
			if (o != null && string.Compare(parentEditor.GetAttr(o, "SetID"), sID, true) == 0)
			{
				return c;
			}
			foreach (Control cc in c.Controls)
			{
				Control result = ControlContainsID(cc, sID);
				if (result != null)
				{
					return result;
				}
			}
			return null;
		}

		/// <summary>
		/// Brings the control for a given SetID into view after a rebuild. It finds the tab page
		/// holding the control, focuses the tree node keyed by the tab control's Name, selects that
		/// page and scrolls to the control. Pages of forms without a tree node are passed over, and
		/// the search stops at the first match.
		/// </summary>
		private void SetControlVisible(string sID)
		{
			foreach (Control c in splitContainerControl1.Panel2.Controls)
			{
				xfcTabControl tcForm = c as xfcTabControl;
				if (tcForm != null)
				{
					foreach (xfcTabPage tpPage in tcForm.TabPages)
					{
						Control cCell = ControlContainsID(tpPage, sID);
                        if (cCell != null)
					    {
					        TreeListNode tn = tlForms.FindNodeByFieldValue("tlcID", tcForm.Name);
					        if (tn!=null)
					        {
					            tlForms.FocusedNode = tn;
                                tcForm.SelectedTabPage = tpPage;
                                tpPage.ScrollControlIntoView(cCell);
					            return;
					        }					        
					    }
					}
				}
			}
		}

		/// <summary>
		/// Adds one tree node and one hidden tab control for a Form node. ParentID holds the parent
		/// form's Code_ID; when no tree node with that key exists yet, the form is skipped and null
		/// is returned, so parent forms must come before their children in the document. The tab
		/// control's Name is the same Code_ID key, which the tree, DeleteForm and ValidateForms use
		/// to find it.
		/// </summary>
		private xfcTabControl FillForm(XmlNode xnForm, Control cParent)
		{						
			Utils.SetID(xnForm);

            string sID = parentEditor.GetAttr(xnForm, "ID");
            string sCode = parentEditor.GetAttr(xnForm, "Code");
			string sName = parentEditor.GetAttr(xnForm, "Name");
			string sParentID = parentEditor.GetAttr(xnForm, "ParentID");
			string sSelected = parentEditor.GetAttr(xnForm, "Selected");
			TreeListNode tln;
			if (!string.IsNullOrEmpty(sParentID))
			{
				TreeListNode tlnParentNode = tlForms.FindNodeByFieldValue("tlcID", sParentID);
				if (tlnParentNode == null)
				{
					return null;
				}
				tln = tlForms.AppendNode(null, tlnParentNode);
			}
			else
			{
				tln = tlForms.AppendNode(null, null);
			}
            tln.SetValue(this.tlcID, sCode + "_" + sID);
			// Unselected forms get square brackets around their name: Name "Plot" with
			// Selected="false" shows [Plot]. RecalcNumbers later replaces the text of selected
			// forms only.
			if (string.Compare(parentEditor.GetAttr(xnForm, "Selected"), "false", true) == 0)
			{
				tln.SetValue(this.tlcText, "[" + sName + "]");
			}
			else
			{
				tln.SetValue(this.tlcText, sName);
			}
			// The tree node and the tab control both carry the Form node, which the context menu,
			// cell styling and validation read back.
			tln.Tag = xnForm;

			xfcTabControl xtcForm = new xfcTabControl();
			xtcForm.Tag = xnForm;
            xtcForm.Name = parentEditor.GetAttr(xnForm, "Code") + "_" + parentEditor.GetAttr(xnForm, "ID");
			xtcForm.Visible = false;
			xtcForm.Dock = DockStyle.Fill;
			cParent.Controls.Add(xtcForm);

			foreach (XmlNode xnPage in xnForm.SelectNodes("Page"))
			{				
				try
				{
					FillPage(xnPage, xtcForm);
				}
				catch (Exception ex)
				{
					throw new MiniEditorException("Ошибка при создании страницы " + parentEditor.GetAttr(xnPage, "Name"), ex);
				}
			}
			xtcForm.EndInit();

            // Template forms stay visible but disabled, and ValidateForms skips them.
            bool bFormInTemplate = Utils.IsFormInTemplate(parentEditor, xnForm);
            if (bFormInTemplate)
            {
                xtcForm.Enabled = false;
            }

			return xtcForm;
		}

        /// <summary>
        /// Creates one tab page per Page, with a single-column scrolling layout holding one row per
        /// group plus one spare. RowCount starts at the number of child nodes plus one and drops by
        /// one for each non-element child. Three groups and one comment give 5 - 1 = 4 rows: groups
        /// in rows 0 to 2 and row 3 empty, which is why ValidatePage stops before the last row.
        /// </summary>
        private xfcTabPage FillPage(XmlNode xnPage, xfcTabControl cParent)
		{			
			Utils.SetID(xnPage);
			xfcTabPage xtpPage = new xfcTabPage();
			xtpPage.Tag = xnPage;
			xtpPage.Text = parentEditor.GetAttr(xnPage, "Name");
			cParent.TabPages.Add(xtpPage);

			TableLayoutPanel2 tlPages = new TableLayoutPanel2();
			tlPages.AutoScroll = true;
			tlPages.Dock = DockStyle.Fill;
            tlPages.Padding = new Padding(0, 0, 10, 0);

			tlPages.ColumnCount = 1;
			tlPages.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

			tlPages.RowCount = xnPage.ChildNodes.Count + 1;
			for (int j = 0; j < tlPages.RowCount; j++)
			{
				tlPages.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			}
			xtpPage.Controls.Add(tlPages);

			int i = 0;
			foreach (XmlNode xnGroup in xnPage.ChildNodes)
			{
				if (xnGroup.NodeType != XmlNodeType.Element)
				{
					tlPages.RowCount--;
					continue;
				}
				try
				{
                    // Groups go into consecutive rows by i, which counts elements only.
                    tlPages.SetCellPosition(FillGroup(xnGroup, tlPages), new TableLayoutPanelCellPosition(0, i++));
				}
				catch (Exception ex)
				{
					// Wraps the error with the group name for the message chain built in ShowUI.
					throw new MiniEditorException("Ошибка при создании группы " + parentEditor.GetAttr(xnGroup, "Name"), ex);
				}
			}
			return xtpPage;
		}

        /// <summary>
        /// Builds a group box whose inner layout always has the enable checkbox at row 0 and the
        /// content at row 1. cbEnabled_CheckedChanged, tlRadio_SelectedIndexChanged and
        /// ValidateGroup depend on that layout, and Controls[1] is the content because the checkbox
        /// is added first. The element name picks one of three content kinds, and the Modal
        /// attribute decides how the checkbox behaves.
        /// </summary>
        private xfcGroup FillGroup(XmlNode xnGroup, TableLayoutPanel2 cParent)
        {						
			Utils.SetID(xnGroup);
            xfcGroup gGroup = new xfcGroup();
		    gGroup.Dock = DockStyle.Fill;
			gGroup.Tag = xnGroup;
			gGroup.Text = parentEditor.GetAttr(xnGroup, "Name");
            gGroup.Name = parentEditor.GetAttr(xnGroup, "Code");
			gGroup.AutoSize = true;
			gGroup.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			cParent.Controls.Add(gGroup);

			TableLayoutPanel2 tlGroup = new TableLayoutPanel2();
            tlGroup.AutoSize = true;
			tlGroup.AutoSizeMode = AutoSizeMode.GrowAndShrink;            
            tlGroup.Dock = DockStyle.Fill;
			tlGroup.ColumnCount = 1;
			tlGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			tlGroup.RowCount = 2;
			gGroup.Controls.Add(tlGroup);

            xfcCheckBox cbEnabled = new xfcCheckBox();
			cbEnabled.Dock = DockStyle.Fill;
            cbEnabled.Text = "Заполнить раздел";
			// The handler is attached before Checked is set below, so every initial Checked = true
			// also runs cbEnabled_CheckedChanged.
			cbEnabled.CheckedChanged += new System.EventHandler(this.cbEnabled_CheckedChanged);
			tlGroup.Controls.Add(cbEnabled);
			tlGroup.SetCellPosition(cbEnabled, new TableLayoutPanelCellPosition(0, 0));

			switch (xnGroup.Name)
			{
				// Simple: one Section shown as a two-column label and editor layout.
				case "Simple":
					TableLayoutPanel2 tlSection = new TableLayoutPanel2();
					XmlNode xnSection = xnGroup.SelectSingleNode("Section");
					Utils.SetID(xnSection);
                    tlSection.AutoSize = true;
					tlSection.AutoSizeMode = AutoSizeMode.GrowAndShrink;
					tlSection.Dock = DockStyle.Fill;
					tlSection.RowCount = 0;
					tlSection.ColumnCount = 2;
					tlSection.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
					tlSection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
					tlGroup.Controls.Add(tlSection);
					tlGroup.SetCellPosition(tlSection, new TableLayoutPanelCellPosition(0, 1));
					// These handlers track LinkSelect combos as FillControls adds them to the
					// panel.
					tlSection.ControlAdded += new System.Windows.Forms.ControlEventHandler(tlControls_ControlAdded);
					tlSection.ControlRemoved += new System.Windows.Forms.ControlEventHandler(tlControls_ControlRemoved);
					FillControls(xnSection.ChildNodes, tlSection);
		     		break;
				// Alt: a radio group in row 0 chooses which Section panel, placed in rows 1 to n,
				// is visible. Each panel's Name is its Section Code, the same value as its radio
				// item, and tlRadio_SelectedIndexChanged compares the two to show one panel.
				case "Alt":                    
					TableLayoutPanel2 tlForms = new TableLayoutPanel2();
                    tlForms.AutoSize = true;
                    tlForms.Dock = DockStyle.Fill;
                    tlGroup.Controls.Add(tlForms);
                    tlGroup.SetCellPosition(tlForms, new TableLayoutPanelCellPosition(0, 1));

                    XmlNodeList xnlSections = xnGroup.SelectNodes("Section");                    
			    	tlForms.ColumnCount = 1;
				    tlForms.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
				    tlForms.RowCount = xnlSections.Count + 1;

                    RadioGroup cbChoice = new RadioGroup();
                    cbChoice.SelectedIndexChanged += new EventHandler(tlRadio_SelectedIndexChanged);
                    cbChoice.AutoSize = true;
                    cbChoice.Dock = DockStyle.Fill;
                    cbChoice.Properties.AutoHeight = true;
                    tlForms.Controls.Add(cbChoice);
                    tlForms.SetCellPosition(cbChoice, new TableLayoutPanelCellPosition(0, 0));
                                        
                    int j = 1;
                    // A non-empty CodeSelected that names an existing Section overrides the stored
                    // flags. Every Section marked Selected="true" is reset, and the named one gets
                    // Selected="true", with the attribute added if needed.
                    if (xnGroup.Attributes["CodeSelected"] != null)
                    {
                        string sCodeSelected = parentEditor.GetAttr(xnGroup, "CodeSelected");
                        if (!string.IsNullOrEmpty(sCodeSelected))
                        {
                            XmlNode xnSelected = xnGroup.SelectSingleNode(string.Format("Section[@Code='{0}']", sCodeSelected));
                            if(xnSelected!=null)
                            {
                                foreach (XmlNode xnOldSelected in xnGroup.SelectNodes("Section[@Selected='true']"))
                                {
                                    xnOldSelected.Attributes["Selected"].Value = "false";
                                }
                                if (xnSelected.Attributes["Selected"] == null)
                                {
                                    xnSelected.Attributes.Append(xnSelected.OwnerDocument.CreateAttribute("Selected"));
                                }
                                xnSelected.Attributes["Selected"].Value = "true";                                
                            }
                        }
                    }

                    foreach (XmlNode xnAltSection in xnlSections)
                    {
                        Utils.SetID(xnAltSection);
                        DevExpress.XtraEditors.Controls.RadioGroupItem rgiItem = new DevExpress.XtraEditors.Controls.RadioGroupItem();
                        rgiItem.Value = parentEditor.GetAttr(xnAltSection, "Code");
                        rgiItem.Description = parentEditor.GetAttr(xnAltSection, "Name");
                        cbChoice.Properties.Items.Add(rgiItem);

						Panel pAlt = new Panel();
						pAlt.Dock = DockStyle.Fill;
                        pAlt.Name = parentEditor.GetAttr(xnAltSection, "Code");
						pAlt.Visible = false;
						pAlt.Tag = xnAltSection;
						pAlt.Text = parentEditor.GetAttr(xnAltSection, "Name");
                        pAlt.AutoSize = true;
						tlForms.Controls.Add(pAlt);
						tlForms.SetCellPosition(pAlt, new TableLayoutPanelCellPosition(0, j++));
						TableLayoutPanel2 tlSections = new TableLayoutPanel2();
                        tlSections.AutoSize = true;
						tlSections.Dock = DockStyle.Fill;
						tlSections.RowCount = 0;
						tlSections.ColumnCount = 2;
						tlSections.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
						tlSections.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
						pAlt.Controls.Add(tlSections);
						tlSections.ControlAdded += new System.Windows.Forms.ControlEventHandler(tlControls_ControlAdded);
						tlSections.ControlRemoved += new System.Windows.Forms.ControlEventHandler(tlControls_ControlRemoved);
						FillControls(xnAltSection.ChildNodes, tlSections);

                        // The panel was placed at row j before j was incremented, and rows under
                        // the radio group start at 1, so the item index is j - 2: the first
                        // Section sits in row 1, j becomes 2, index 0. Setting SelectedIndex runs
                        // tlRadio_SelectedIndexChanged, which shows the panel and re-evaluates
                        // conditional groups. When several Sections are selected, the last one
                        // wins.
                        if(string.Compare(parentEditor.GetAttr(xnAltSection, "Selected"), "true", true)==0)
                        {
                            cbChoice.SelectedIndex = j - 2;
                        }
					}			     
		     		break;
				// Multi with Type="Table": each Section is one grid row. The grid is bound to a
				// DataTableWithTags whose Tag is the group node and whose view field the navigator
				// handler uses.
				case "Multi":
                    if(string.Compare(parentEditor.GetAttr(xnGroup, "Type"), "Table", true)==0)
                    {
                        DevExpress.XtraGrid.GridControl gcTable = new DevExpress.XtraGrid.GridControl();
                        DataTableWithTags dtTable = new DataTableWithTags();
                        dtTable.Tag = xnGroup;
                        gcTable.DataSource = dtTable;
                        ((System.ComponentModel.ISupportInitialize)(gcTable)).BeginInit();
                        gcTable.AutoSize = true;                        
                        gcTable.Dock = DockStyle.Fill;                        
                        gcTable.Tag = xnGroup;
                        tlGroup.Controls.Add(gcTable);
                        tlGroup.SetCellPosition(gcTable, new TableLayoutPanelCellPosition(0, 1));
                        
                        DevExpress.XtraGrid.Views.Grid.GridView gvTable = new DevExpress.XtraGrid.Views.Grid.GridView();                        
                        dtTable.view = gvTable;                        
                        ((System.ComponentModel.ISupportInitialize)(gvTable)).BeginInit();
                        gcTable.MainView = gvTable;
                        gcTable.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
			            gvTable});
                        gvTable.GridControl = gcTable;
                        gvTable.OptionsView.ShowGroupPanel = false;
                        // The embedded navigator carries the grid in its Tag, so
                        // EmbeddedNavigator_ButtonClick can reach the table behind it.
                        gcTable.UseEmbeddedNavigator = true;
                        gcTable.EmbeddedNavigator.Tag = gcTable;
                        gcTable.EmbeddedNavigator.ButtonClick += new DevExpress.XtraEditors.NavigatorButtonClickEventHandler(EmbeddedNavigator_ButtonClick);

                        // With sorting and filtering off, the grid shows rows in data-table order,
                        // the order in which SetNumber values are assigned.
                        gvTable.OptionsCustomization.AllowSort = false;
                        gvTable.OptionsCustomization.AllowFilter = false;
                        gvTable.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.Click;

                        ((System.ComponentModel.ISupportInitialize)(gvTable)).EndInit();
                        ((System.ComponentModel.ISupportInitialize)(gcTable)).EndInit();
                        
                        // Sections are numbered 1, 2, 3 in document order before their rows are
                        // built. The number is both the value of the gcSetNumber column and the
                        // key dt_RowChanging uses to find the Section behind a row. Row 0 also
                        // creates the columns.
                        int row = 0;
                        foreach(XmlNode xnRow in xnGroup.SelectNodes("Section"))
                        {
                            if (xnRow.Attributes["SetNumber"] == null)
                            {
                                xnRow.Attributes.Append(parentEditor.xdEditor.CreateAttribute("SetNumber"));
                            }
                            xnRow.Attributes["SetNumber"].Value = (row + 1).ToString();
                            try
                            {
                                FillControls(xnRow.ChildNodes, gvTable, row++);
                            }
                            catch (Exception ex)
                            {
                                throw new MiniEditorException("Ошибка при создании строки " + (row + 1), ex);
                            }
                        }

                        // Attached only after all rows are filled, so writing the initial cell
                        // values does not flow back into the XML through dt_RowChanging. The same
                        // handler also serves RowDeleting.
                        dtTable.RowChanging += new DataRowChangeEventHandler(dt_RowChanging);
                        dtTable.RowDeleting += new DataRowChangeEventHandler(dt_RowChanging);
                        dtTable.RowDeleted += new DataRowChangeEventHandler(dt_RowDeleted);
                    }
                    else
                    {
                        // Multi without Type="Table": each Section becomes a separate block in a
                        // growing one-column layout tagged with the group node. AddMultiGroup(-1)
                        // draws all existing Sections.
                        TableLayoutPanel2 tlMultis = new TableLayoutPanel2();
                        tlMultis.AutoSize = true;
                        tlMultis.Dock = DockStyle.Fill;
                        tlGroup.Controls.Add(tlMultis);
                        tlGroup.SetCellPosition(tlMultis, new TableLayoutPanelCellPosition(0, 1));
                        tlMultis.ColumnCount = 1;
                        tlMultis.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                        tlMultis.RowCount = 0;
                        tlMultis.Tag = xnGroup;                        
                        tlMultis.GrowStyle = TableLayoutPanelGrowStyle.AddRows;
                        AddMultiGroup(tlMultis, -1);
                    }                    
		     		break;
				default:
					// Any other group element stops the build with an exception.
					throw new ArgumentException("Неверный параметр " + xnGroup.Name);
			}

            // Optional: a visible checkbox starts from Selected, and the content is enabled to
            // match.
            if (string.Compare(parentEditor.GetAttr(xnGroup, "Modal"), "Optional", true) == 0)
			{
				cbEnabled.Visible = true;
                cbEnabled.Checked = string.Compare(parentEditor.GetAttr(xnGroup, "Selected"), "True", true) == 0;
                cbEnabled.Enabled = true;
				tlGroup.Controls[1].Enabled = cbEnabled.Checked;
			}
			else if (string.Compare(parentEditor.GetAttr(xnGroup, "Modal"), "Conditional", true) == 0)
			{
                // Conditional: the checkbox is hidden and set from Condition, evaluated against
                // the whole document. The result is written to Selected, so the group node must
                // carry a Selected attribute.
                cbEnabled.Visible = false;
                cbEnabled.Checked = Core.Utils.CheckBooleanFunction(parentEditor.xdEditor, parentEditor.GetAttr(xnGroup, "Condition"));                
                xnGroup.Attributes["Selected"].Value = cbEnabled.Checked ? "true" : "false";
                cbEnabled.Enabled = false;				
				tlGroup.Controls[1].Enabled = cbEnabled.Checked;
			}
            else if (string.Compare(parentEditor.GetAttr(xnGroup, "Modal"), "ConditionalOptional", true) == 0)
            {
                // ConditionalOptional: the checkbox is usable and visible only while Condition
                // holds. Its starting state comes from DefaultConditionTrue when the condition
                // holds and from DefaultConditionFalse when it does not; when the matching
                // attribute is absent, it stays unchecked. Selected is written here too.
                cbEnabled.Enabled = Core.Utils.CheckBooleanFunction(parentEditor.xdEditor, parentEditor.GetAttr(xnGroup, "Condition"));
                cbEnabled.Visible = cbEnabled.Enabled;
                bAutoSelected = true;
                if (cbEnabled.Enabled && xnGroup.Attributes["DefaultConditionTrue"] != null)
                {
                    cbEnabled.Checked = string.Compare(parentEditor.GetAttr(xnGroup, "DefaultConditionTrue"), "True", true) == 0;
                }
                else if (!cbEnabled.Enabled && xnGroup.Attributes["DefaultConditionFalse"] != null)
                {
                    cbEnabled.Checked = string.Compare(parentEditor.GetAttr(xnGroup, "DefaultConditionFalse"), "True", true) == 0;
                }
                bAutoSelected = false;
                xnGroup.Attributes["Selected"].Value = cbEnabled.Checked ? "true" : "false";
                tlGroup.Controls[1].Enabled = cbEnabled.Checked;
            }
			else
			{
				// Any other Modal value makes the group always filled, with the checkbox hidden
				// and checked.
				cbEnabled.Visible = false;
				cbEnabled.Checked = true;
			}
			return gGroup;
		}

        /// <summary>
        /// Replaces two navigator actions. Remove is refused while only one row is left. Append
        /// inserts a copy of the focused row right after it, instead of an empty row at the end,
        /// keeping grid rows and Section nodes numbered alike. With no focused row nothing is
        /// added, but the default append is still suppressed.
        /// </summary>
        void EmbeddedNavigator_ButtonClick(object sender, DevExpress.XtraEditors.NavigatorButtonClickEventArgs e)
        {
            DevExpress.XtraGrid.GridControlNavigator nav = sender as DevExpress.XtraGrid.GridControlNavigator;
            DevExpress.XtraGrid.GridControl gc = nav.Tag as DevExpress.XtraGrid.GridControl;
            if (e.Button.ButtonType == DevExpress.XtraEditors.NavigatorButtonType.Remove
                && gc.MainView.RowCount == 1)
            {
                e.Handled = true;
                MessageBox.Show("Удалить последнюю строку невозможно!", "Предупреждение!", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else if(e.Button.ButtonType == DevExpress.XtraEditors.NavigatorButtonType.Append)
            {
                DataTableWithTags dt = gc.DataSource as DataTableWithTags;
                XmlNode xn = dt.Tag as XmlNode;
                // Pending cell edits are committed first, so the focused row's values reach the
                // XML through dt_RowChanging before the row is copied.
                gc.MainView.CloseEditor();
                gc.MainView.UpdateCurrentRow();
                int sections = xn.SelectNodes("Section").Count;

                if (dt.view.FocusedRowHandle >= 0)
                {
                    dt.view.GetDataRow(dt.view.FocusedRowHandle).AcceptChanges();

                    DataRow dtrNewRow = dt.NewRow();
                    int iRow = dt.view.GetDataSourceRowIndex(dt.view.FocusedRowHandle);

                    // The copy takes the focused row's number plus one.
                    dtrNewRow["gcSetNumber"] = int.Parse(dt.Rows[iRow]["gcSetNumber"].ToString()) + 1;
                    // Detached while renumbering, so changing gcSetNumber is not treated as a cell
                    // edit and written into Section children.
                    dt.RowChanging -= new DataRowChangeEventHandler(dt_RowChanging);

                    int i;
                    // Renumbers from the last row back to the row after the focus, so each Section
                    // is found by its old number before another Section takes that number. With
                    // rows numbered 1, 2, 3 and focus on 1, number 3 becomes 4, then 2 becomes 3,
                    // leaving 2 free for the copy.
                    for (i = dt.Rows.Count - 1; i >= iRow + 1; i--)
                    {
                        int iNumber = int.Parse(dt.Rows[i]["gcSetNumber"].ToString());
                        dt.Rows[i]["gcSetNumber"] = 1 + iNumber;
                        XmlNode xnSectionOfRow = xn.SelectSingleNode(string.Format("Section[@SetNumber='{0}']", iNumber));
                        xnSectionOfRow.Attributes["SetNumber"].Value = (1 + iNumber).ToString();
                    }
                    dt.RowChanging += new DataRowChangeEventHandler(dt_RowChanging);
                    // The focused row's Section is cloned with its current values but without its
                    // IDs, given the new number and inserted right after the original in the document.
                    XmlNode xnSection = xn.SelectSingleNode(string.Format("Section[@SetNumber='{0}']", dt.Rows[iRow]["gcSetNumber"]));
                    XmlNode xnNewSection = xnSection.Clone();
                    Utils.ClearIDs(xnNewSection);
                    xnNewSection.Attributes["SetNumber"].Value = dtrNewRow["gcSetNumber"].ToString();
                    xnSection.ParentNode.InsertAfter(xnNewSection, xnSection);

                    // Cells are copied from column 1 on; column 0 is gcSetNumber, which is already
                    // set.
                    for (i = 1; i < dt.Rows[iRow].ItemArray.Length; i++)
                    {
                        dtrNewRow[i] = dt.Rows[iRow][i];
                    }
                    // InsertAt raises RowChanging with the Add action, which only marks the data
                    // as changed.
                    dt.Rows.InsertAt(dtrNewRow, iRow + 1);
                }
                
                e.Handled = true;
            }
        }

		/// <summary>
		/// Draws one repeated Section as a block. Row 0 holds a caption of the form "group Name #
		/// SetNumber" with Repeat and Delete buttons; row 1 holds a panel with the Section's
		/// controls. btAdd_Click, btRemove_Click and RecalcNumbers find things through this exact
		/// nesting.
		/// </summary>
		private void _DrawMultiGroupSection(TableLayoutPanel2 tlMultis, XmlNode xnGroup, int iInsertAfter)
		{			
			Utils.SetID(xnGroup);
			TableLayoutPanel2 tlMultiSection = new TableLayoutPanel2();
			tlMultiSection.AutoSize = true;
			tlMultiSection.Dock = DockStyle.Fill;
			tlMultiSection.ColumnCount = 1;
			tlMultiSection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			tlMultiSection.RowCount = 2;
			tlMultiSection.Tag = xnGroup;

			// The container always grows by one row. With iInsertAfter at -1, the block goes to
			// the new last row; otherwise rows from the old last one down to iInsertAfter + 1
			// first move one lower. With three blocks in rows 0 to 2 and row 0 repeated, rows 2
			// and 1 move to 3 and 2, and the new block takes row 1.
			int row = tlMultis.RowCount;
			tlMultis.RowCount += 1;
			if (iInsertAfter >= 0)
			{                
			    int iOldRow = row - 1;                
                int iNewRow = iInsertAfter + 1;
				if(iNewRow <= iOldRow)
				{
                    for (int i = iOldRow; i >= iNewRow; i--)
                    {
                        Control c = tlMultis.GetControlFromPosition(0, i);
                        tlMultis.SetCellPosition(c, new TableLayoutPanelCellPosition(0, i + 1));
                    }
					row = iNewRow;
				}				
			}

			TableLayoutPanel2 tlMultiGroup = new TableLayoutPanel2();
			tlMultiGroup.AutoSize = true;
			tlMultiGroup.Dock = DockStyle.Fill;
			tlMultiSection.Controls.Add(tlMultiGroup);
			tlMultiSection.SetCellPosition(tlMultiGroup, new TableLayoutPanelCellPosition(0, 0));			
			tlMultiGroup.ColumnCount = 3;
			tlMultiGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			tlMultiGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80f));
			tlMultiGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80f));
			tlMultiGroup.RowCount = 1;

			// Added first with no cell given, so it takes cell (0, 0), where RecalcNumbers looks
			// for it when relabelling.
			xfcLabel lGroupName = new xfcLabel();
			lGroupName.Dock = DockStyle.Fill;
			lGroupName.AutoSizeMode = LabelAutoSizeMode.None;
			lGroupName.HAlignment = DevExpress.Utils.HorzAlignment.Near;
			lGroupName.VAlignment = DevExpress.Utils.VertAlignment.Center;
			lGroupName.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
			lGroupName.Text = parentEditor.GetAttr(xnGroup.ParentNode, "Name") + " # " + parentEditor.GetAttr(xnGroup, "SetNumber");
			tlMultiGroup.Controls.Add(lGroupName);

			xfcButton btAddGroup = new xfcButton();
			btAddGroup.AutoSize = true;
			btAddGroup.Dock = DockStyle.Fill;
			btAddGroup.Text = "Повторить";
			btAddGroup.Click += new System.EventHandler(btAdd_Click);
			tlMultiGroup.Controls.Add(btAddGroup);

			xfcButton btRemoveGroup = new xfcButton();
			btRemoveGroup.AutoSize = true;
			btRemoveGroup.Dock = DockStyle.Fill;
			btRemoveGroup.Text = "Удалить";
			btRemoveGroup.Click += new System.EventHandler(btRemove_Click);
			tlMultiGroup.Controls.Add(btRemoveGroup);

			Panel p = new Panel();
			p.Text = parentEditor.GetAttr(xnGroup.ParentNode, "Name") + " # " + parentEditor.GetAttr(xnGroup, "SetNumber");
			p.Dock = DockStyle.Fill;
			p.AutoSize = true;
			tlMultiSection.Controls.Add(p);
			tlMultiSection.SetCellPosition(p, new TableLayoutPanelCellPosition(0, 1));

			TableLayoutPanel2 tlMulti = new TableLayoutPanel2();
			tlMulti.AutoSize = true;
			tlMulti.Dock = DockStyle.Fill;
			tlMulti.RowCount = 0;
			tlMulti.ColumnCount = 2;
			tlMulti.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			tlMulti.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
			p.Controls.Add(tlMulti);
			// Same LinkSelect tracking as the Simple and Alt panels.
			tlMulti.ControlAdded += new System.Windows.Forms.ControlEventHandler(tlControls_ControlAdded);
			tlMulti.ControlRemoved += new System.Windows.Forms.ControlEventHandler(tlControls_ControlRemoved);
			FillControls(xnGroup.ChildNodes, tlMulti);

			tlMultis.Controls.Add(tlMultiSection);
			tlMultis.SetCellPosition(tlMultiSection, new TableLayoutPanelCellPosition(0, row));
			// Borders appear once there is more than one block; btRemove_Click takes them off when
			// one is left.
			if (tlMultis.RowCount > 1)
			{
				tlMultis.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
			}
		}

		/// <summary>
		/// With -1, draws every Section of the group node held in tlMultis.Tag. Otherwise it copies
		/// the Section of the block at row iParent, clears IDs in the copy, inserts it after the
		/// original in the document and draws it below that block. The copy keeps the entered
		/// values, and the original's SetNumber, until RecalcNumbers runs.
		/// </summary>
		private void AddMultiGroup(TableLayoutPanel2 tlMultis, int iParent)
		{
			XmlNode xnGroup = null;
			if (iParent == -1)
			{
				xnGroup = tlMultis.Tag as XmlNode;
                foreach (XmlNode xnFirst in xnGroup.SelectNodes("Section"))
                {
                    _DrawMultiGroupSection(tlMultis, xnFirst, iParent);
                }
			}
			else
			{
				XmlNode xnClone = tlMultis.GetControlFromPosition(0, iParent).Tag as XmlNode;
				xnGroup = xnClone.Clone();
				Utils.ClearIDs(xnGroup);
				xnClone.ParentNode.InsertAfter(xnGroup, xnClone);
				_DrawMultiGroupSection(tlMultis, xnGroup, iParent);					 
			}
		}

		/// <summary>
		/// Layout-panel mode; -1 means no grid row.
		/// </summary>
		private void FillControls(XmlNodeList xnControls, TableLayoutPanel2 cParent)
		{
			FillControls(xnControls, cParent, -1);
		}

		/// <summary>
		/// Trims the text, then repeatedly removes one space after each CRLF until nothing changes,
		/// so every line loses its leading spaces. A line break followed by three spaces and a
		/// letter needs three passes to lose all three spaces. Tabs, and lines split by a bare LF,
		/// keep their indentation.
		/// </summary>
		private string TrimXml(string sText)
		{
            //подрезаем пробелы в начале строк
			string sOld = sText.Trim();
			string sNew = "";
			while (true)
			{
				sNew = sOld.Replace("\r\n ", "\r\n");
				if (sNew == sOld)
				{
					break;
				}
				sOld = sNew;
			}
			return sNew;
		}
        /// <summary>
        /// Turns a list of parameter elements into UI in one of two modes. With iTableRow below
        /// zero, o must be a TableLayoutPanel2, and each element gets its own row, with the label
        /// in column 0 and the editor in column 1. With iTableRow zero or more, o must be a
        /// GridView, and the elements fill one new DataRow, one column each; row 0 also creates the
        /// columns. A wrong pairing throws.
        /// </summary>
        internal void FillControls(XmlNodeList xnControls, object o, int iTableRow)
        {
            TableLayoutPanel2 cParent = o as TableLayoutPanel2;
            GridView gv = o as GridView;
            if ((iTableRow >= 0 && gv == null) || (iTableRow < 0 && cParent == null))
            {
                throw new ArgumentException("Неверный вызов функции!");
            }
            GridColumn gc = null;
            int iCol = -1;

            // In the grid, gcSetNumber comes first, then one column per element in order.
            // dt_RowChanging and ValidateGroup pair column i with the i-th child node by walking
            // siblings, which lines up only when Sections hold element children alone.
            bool bGrid = iTableRow >= 0;
            bool bGridHead = bGrid && iTableRow == 0;
            DataRow dtr = null;
            if (bGrid)
            {
                // The DataRow is added before its cells are set; while FillGroup builds the table,
                // no row handlers are attached yet.
                dtr = (gv.GridControl.DataSource as DataTable).NewRow();
                (gv.GridControl.DataSource as DataTable).Rows.Add(dtr);
                if (bGridHead)
                {
                    // The first row creates a read-only, 30-pixel "#" column bound to a table
                    // column of the same name, gcSetNumber.
                    gc = new GridColumn();
                    gv.Columns.Add(gc);
                    gc.Caption = "#";
                    gc.Name = "gcSetNumber";
                    gc.Visible = true;
                    gc.VisibleIndex = 0;
                    gc.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                    gc.AppearanceHeader.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                    gc.AppearanceHeader.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
                    gc.FieldName = gc.Name;
                    (gv.GridControl.DataSource as DataTable).Columns.Add(gc.Name);

                    gc.AppearanceHeader.Font = new Font(gc.AppearanceHeader.Font, FontStyle.Bold);
                    gc.OptionsColumn.AllowEdit = false;
                    gc.OptionsColumn.FixedWidth = true;
                    gc.Width = 30;
                }
                else
                {
                    gc = gv.Columns.ColumnByName("gcSetNumber");
                }
                // SetNumber is taken from the parent Section of the first node, so the list must
                // not be empty in grid mode.
                dtr[gc.FieldName] = parentEditor.GetAttr(xnControls[0].ParentNode, "SetNumber");
            }

            string sFormat;
            foreach (XmlNode xn in xnControls)
            {
                if (xn.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                Utils.SetID(xn);
                // iCol counts elements only: it is the row in layout mode and the column offset in
                // grid mode.
                iCol++;
                if (bGrid)
                {
                    if (bGridHead)
                    {
                        gc = new GridColumn();
                        gv.Columns.Add(gc);
                        gc.Caption = parentEditor.GetAttr(xn, "Name");
                        // Grid columns are named "gc" plus Code, and later rows find their column
                        // by that name, so Codes within a table must be unique.
                        gc.Name = "gc" + parentEditor.GetAttr(xn, "Code");
                        gc.Visible = true;
                        gc.VisibleIndex = iCol + 1;
                        gc.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                        gc.AppearanceHeader.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                        gc.AppearanceHeader.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
                        gc.FieldName = gc.Name;
                        (gv.GridControl.DataSource as DataTable).Columns.Add(gc.Name);

                        // Headers of columns whose check rejects an empty value are drawn bold,
                        // like labels in layout mode.
                        if (!Utils.CheckRegex(parentEditor, xn, "", false))
                        {
                            gc.AppearanceHeader.Font = new Font(gc.AppearanceHeader.Font, FontStyle.Bold);
                        }

                    }
                    else
                    {
                        gc = gv.Columns.ColumnByName("gc" + parentEditor.GetAttr(xn, "Code"));
                    }
                }
                else
                {
                    // Adds one new layout row per element, even for ParamHidden, which adds no
                    // control.
                    cParent.RowCount += 1;
                }
                switch (xn.Name)
                {
                    // ActionImport, layout only: a label plus an inner two-column panel holding a
                    // file path box and an import button. The inner panel keeps the path box at
                    // (0, 0), where bImport_MIF_Click reads it.
                    case "ActionImport":
                        #region "ActionImport"
                        if (bGrid)
                        {
                            throw new ArgumentException("Параметр " + xn.Name + " не может быть помещен в таблицу!");
                        }
                        sFormat = parentEditor.GetAttr(xn, "Format");
                        xfcLabel lImport = new xfcLabel();                                
                        if (bGridHead)
                        {
                            lImport.AutoSizeMode = LabelAutoSizeMode.Horizontal;
                            lImport.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                            lImport.VAlignment = DevExpress.Utils.VertAlignment.Center;
                            lImport.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
                        }
                        else
                        {
                            lImport.AutoSize = true; 
                        }
                        lImport.Dock = DockStyle.Fill;
                        lImport.Text = parentEditor.GetAttr(xn, "Name");
                        lImport.ToolTip = parentEditor.GetErrorText(xn);
                        lImport.ToolTipController = toolTipController1;
                        cParent.Controls.Add(lImport);
                        cParent.SetCellPosition(lImport, new TableLayoutPanelCellPosition(0, iCol));

                        TableLayoutPanel2 tlImport = new TableLayoutPanel2();
                        tlImport.AutoSize = true;
                        tlImport.Dock = DockStyle.Fill;
                        tlImport.RowCount = 1;
                        tlImport.ColumnCount = 2;
                        tlImport.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                        tlImport.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));

                        ButtonEdit cImport_MIF = new ButtonEdit();
                        cImport_MIF.ToolTipController = toolTipController1;
                        cImport_MIF.AutoSize = true;
                        cImport_MIF.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                        cImport_MIF.Tag = xn;
                        cImport_MIF.Name = parentEditor.GetAttr(xn, "Code");
                        tlImport.Controls.Add(cImport_MIF);
                        tlImport.SetCellPosition(cImport_MIF, new TableLayoutPanelCellPosition(0, 0));

                        xfcButton btImport_MIF = new xfcButton();
                        btImport_MIF.AutoSize = true;
                        btImport_MIF.Dock = DockStyle.Fill;
                        btImport_MIF.Text = "Импортировать";
                        // Only the "mif" format, in any letter case, is accepted; anything else
                        // stops the build.
                        switch (sFormat.ToLower())
                        {
                            case "mif":
                                cImport_MIF.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(cImport_MIF_ButtonClick);
                                btImport_MIF.Click += new EventHandler(bImport_MIF_Click);
                                break;
                            default:
                                throw new ArgumentException("Недопустимый формат импортируемого файла: " + sFormat);
                        }
                        btImport_MIF.Tag = xn;
                        tlImport.Controls.Add(btImport_MIF);
                        tlImport.SetCellPosition(btImport_MIF, new TableLayoutPanelCellPosition(1, 0));

                        cParent.Controls.Add(tlImport);
                        cParent.SetCellPosition(tlImport, new TableLayoutPanelCellPosition(1, iCol));
                        break;
                        #endregion
                    // Param: a text cell in a grid, or a label and a text edit in layout mode.
                    case "Param":
                        #region "Param"
                        if (bGrid)
                        {
                            if (bGridHead)
                            {
                                // The repository item is created once per column, on row 0;
                                // ReadOnly="true" turns off editing for the whole column.
                                RepositoryItemTextEdit riText = new RepositoryItemTextEdit();
                                riText.Name = "ri" + parentEditor.GetAttr(xn, "Code");
                                gv.GridControl.RepositoryItems.Add(riText);
                                gc.ColumnEdit = riText;
                                if (string.Compare(parentEditor.GetAttr(xn, "ReadOnly"), "true", true) == 0)
                                {
                                    gc.OptionsColumn.AllowEdit = false;
                                }
                            }                            
                            dtr[gc.FieldName] = parentEditor.ProcessText(xn.InnerText);
                        }
                        else
                        {
                            xfcLabel lxn = new xfcLabel();
                            if (bGridHead)
                            {
                                lxn.AutoSizeMode = LabelAutoSizeMode.Horizontal;
                                lxn.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                                lxn.VAlignment = DevExpress.Utils.VertAlignment.Center;
                                lxn.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
                            }
                            else
                            {
                                lxn.AutoSize = true;
                            }
                            lxn.Dock = DockStyle.Fill;
                            lxn.Text = parentEditor.GetAttr(xn, "Name");
                            lxn.ToolTip = parentEditor.GetErrorText(xn);
                            lxn.ToolTipController = toolTipController1; 
                            // The label is bold when Utils.CheckRegex rejects an empty value for
                            // this node.
                            if (!Utils.CheckRegex(parentEditor, xn, "", false))
                            {
                                lxn.Font = fLabelBold;
                            }
                            cParent.Controls.Add(lxn);
                            cParent.SetCellPosition(lxn, new TableLayoutPanelCellPosition(0, iCol));
                            xfcTextEdit cParam = new xfcTextEdit();
                            cParam.ToolTipController = toolTipController1;
                            cParam.Tag = xn;
                            // The handler is attached before Text is set and then called once
                            // directly. That way the processed text is written back into the node,
                            // and any SetEditor value is stored, even when setting Text fires no
                            // event, for example for an empty value.
                            cParam.TextChanged += new EventHandler(cParam_TextChanged);
                            cParam.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                            cParam.Text = parentEditor.ProcessText(xn.InnerText);
                            cParam_TextChanged(cParam, null);
                            cParam.Name = parentEditor.GetAttr(xn, "Code");
                            if (string.Compare(parentEditor.GetAttr(xn, "ReadOnly"), "true", true) == 0)
                            {
                                cParam.Enabled = false;
                            }
                            cParent.Controls.Add(cParam);
                            cParent.SetCellPosition(cParam, new TableLayoutPanelCellPosition(1, iCol));
                        }
                        break;
                        #endregion
                        // ParamList: child Param texts joined with Separator, skipping empty ones.
                        // Children "A", "" and "B" with separator "; " give "A; B". A missing
                        // Separator stops the build.
                        case "ParamList":
                        #region "ParamList"
                        string s = "";
                        string sSeparator = parentEditor.GetAttr(xn, "Separator");
                        if (string.IsNullOrEmpty(sSeparator))
                        {
                            throw new ArgumentException("Не задан аттрибут Separators в параметре ParamList #" + parentEditor.GetAttr(xn, "Code"));
                        }
                        foreach (XmlNode child in xn.SelectNodes("Param"))
                        {
                            if (!string.IsNullOrEmpty(child.InnerText))
                            {
                                if (!string.IsNullOrEmpty(s))
                                {
                                    s += sSeparator;
                                }
                                s += parentEditor.ProcessText(child.InnerText);
                            }
                        }

                        if (bGrid)
                        {
                            if (bGridHead)
                            {
                                RepositoryItemTextEdit riText = new RepositoryItemTextEdit();
                                riText.Name = "ri" + parentEditor.GetAttr(xn, "Code");
                                gv.GridControl.RepositoryItems.Add(riText);
                                gc.ColumnEdit = riText;
                                if (string.Compare(parentEditor.GetAttr(xn, "ReadOnly"), "true", true) == 0)
                                {
                                    gc.OptionsColumn.AllowEdit = false;
                                }
                            }
                            dtr[gc.FieldName] = s;
                        }
                        else
                        {
                            xfcLabel lxn = new xfcLabel();
                            lxn.AutoSize = true;
                            lxn.Dock = DockStyle.Fill;
                            lxn.Text = parentEditor.GetAttr(xn, "Name");
                            lxn.ToolTip = parentEditor.GetErrorText(xn);
                            lxn.ToolTipController = toolTipController1; 
                            if (!Utils.CheckRegex(parentEditor, xn, "", false))
                            {
                                lxn.Font = fLabelBold;
                            }
                            cParent.Controls.Add(lxn);
                            cParent.SetCellPosition(lxn, new TableLayoutPanelCellPosition(0, iCol));

                            xfcTextEdit cParam = new xfcTextEdit();
                            cParam.ToolTipController = toolTipController1;
                            cParam.Tag = xn;
                            cParam.TextChanged += new EventHandler(cParamList_TextChanged);
                            cParam.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                            cParam.Text = s;
                            cParamList_TextChanged(cParam, null);
                            cParam.Name = parentEditor.GetAttr(xn, "Code");
                            if (string.Compare(parentEditor.GetAttr(xn, "ReadOnly"), "true", true) == 0)
                            {
                                cParam.Enabled = false;
                            }
                            cParent.Controls.Add(cParam);
                            cParent.SetCellPosition(cParam, new TableLayoutPanelCellPosition(1, iCol));
                        }
                        break;
                        #endregion
                    // ParamText, layout only: a read-only label. A literal backslash-n in the text
                    // becomes a line break before leading spaces are trimmed from each line.
                    case "ParamText":
                        #region "ParamText"
                        if (bGrid)
                        {
                            throw new ArgumentException("Параметр " + xn.Name + " не может быть помещен в таблицу!");
                        }
                        xfcLabel lText = new xfcLabel();
                        lText.AutoSize = true;
                        lText.Dock = DockStyle.Fill;
                        lText.Text = parentEditor.GetAttr(xn, "Name");
                        lText.ToolTip = parentEditor.GetErrorText(xn);
                        lText.ToolTipController = toolTipController1;
                        if (!Utils.CheckRegex(parentEditor, xn, "", false))
                        {
                            lText.Font = fLabelBold;
                        }
                        cParent.Controls.Add(lText);
                        cParent.SetCellPosition(lText, new TableLayoutPanelCellPosition(0, iCol));
                        xfcLabel tbParam = new xfcLabel();
                        tbParam.ToolTipController = toolTipController1;
                        tbParam.Tag = xn;
                        tbParam.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
                        tbParam.HAlignment = DevExpress.Utils.HorzAlignment.Near;
                        tbParam.VAlignment = DevExpress.Utils.VertAlignment.Center;
                        tbParam.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
                        tbParam.Dock = DockStyle.Fill;
                        tbParam.Text = parentEditor.ProcessText(TrimXml(xn.InnerText.Replace("\\n", "\r\n")));
                        cParent.Controls.Add(tbParam);
                        cParent.SetCellPosition(tbParam, new TableLayoutPanelCellPosition(1, iCol));
                        break;
                        #endregion
                    // ParamMemo, layout only: a word-wrapped memo. Its text, trimmed per line, is
                    // written back through the same attach-then-call pattern.
                    case "ParamMemo":
                        #region "ParamMemo"
                        if (bGrid)
                        {
                            throw new ArgumentException("Параметр " + xn.Name + " не может быть помещен в таблицу!");
                        }
                        xfcLabel lMemo = new xfcLabel();
                        lMemo.AutoSize = true;
                        lMemo.Dock = DockStyle.Fill;
                        lMemo.Text = parentEditor.GetAttr(xn, "Name");
                        lMemo.ToolTip = parentEditor.GetErrorText(xn);
                        lMemo.ToolTipController = toolTipController1;
                        if (!Utils.CheckRegex(parentEditor, xn, "", false))
                        {
                            lMemo.Font = fLabelBold;
                        }
                        cParent.Controls.Add(lMemo);
                        cParent.SetCellPosition(lMemo, new TableLayoutPanelCellPosition(0, iCol));

                        MemoEdit cParamMemo = new MemoEdit();
                        cParamMemo.ToolTipController = toolTipController1;
                        cParamMemo.Tag = xn;
                        cParamMemo.Properties.WordWrap = true;
                        cParamMemo.TextChanged += new EventHandler(cParamMemo_TextChanged);
                        cParamMemo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                        cParamMemo.Text = parentEditor.ProcessText(TrimXml(xn.InnerText));
                        cParamMemo_TextChanged(cParamMemo, null);
                        cParamMemo.Name = parentEditor.GetAttr(xn, "Code");
                        if (string.Compare(parentEditor.GetAttr(xn, "ReadOnly"), "true", true) == 0)
                        {
                            cParamMemo.Enabled = false;
                        }
                        cParent.Controls.Add(cParamMemo);
                        cParent.SetCellPosition(cParamMemo, new TableLayoutPanelCellPosition(1, iCol));
                        break;
                        #endregion
                    // ParamDate, layout only: the text is parsed exactly with the node's Format. A
                    // value that does not parse leaves the editor empty, and the direct handler
                    // call then clears the node text.
                    case "ParamDate":
                        #region "ParamDate"
                        if (bGrid)
                        {
                            throw new ArgumentException("Параметр " + xn.Name + " не может быть помещен в таблицу!");
                        }
                        xfcLabel lDate = new xfcLabel();                        
                        lDate.AutoSize = true;
                        lDate.Dock = DockStyle.Fill;
                        lDate.Text = parentEditor.GetAttr(xn, "Name");
                        lDate.ToolTip = parentEditor.GetErrorText(xn);
                        lDate.ToolTipController = toolTipController1;
                        if (!Utils.CheckRegex(parentEditor, xn, "", false))
                        {
                            lDate.Font = fLabelBold;
                        }
                        cParent.Controls.Add(lDate);
                        cParent.SetCellPosition(lDate, new TableLayoutPanelCellPosition(0, iCol));

                        DateEdit cParamDate = new DateEdit();
                        cParamDate.ToolTipController = toolTipController1;
                        cParamDate.Tag = xn;
                        cParamDate.EditValueChanged += new EventHandler(cParamDate_ValueChanged);
                        cParamDate.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                        DateTime dt;
                        if (DateTime.TryParseExact(parentEditor.ProcessText(xn.InnerText), parentEditor.GetAttr(xn, "Format"), null, System.Globalization.DateTimeStyles.None, out dt))
                        {
                            cParamDate.EditValue = dt;
                        }
                        else
                        {
                            cParamDate.EditValue = null;
                        }
                        cParamDate_ValueChanged(cParamDate, null);
                        cParamDate.Name = parentEditor.GetAttr(xn, "Code");
                        if (string.Compare(parentEditor.GetAttr(xn, "ReadOnly"), "true", true) == 0)
                        {
                            cParamDate.Enabled = false;
                        }
                        cParent.Controls.Add(cParamDate);
                        cParent.SetCellPosition(cParamDate, new TableLayoutPanelCellPosition(1, iCol));
                        break;
                        #endregion
                    // ParamFile, layout only: a path box with a browse button. The handler keeps
                    // InnerText, SetEditor and SetType in step with the path.
                    case "ParamFile":
                        #region "ParamFile"
                        if (bGrid)
                        {
                            throw new ArgumentException("Параметр " + xn.Name + " не может быть помещен в таблицу!");
                        }
                        xfcLabel lFile = new xfcLabel();
                        lFile.AutoSize = true;
                        lFile.Dock = DockStyle.Fill;
                        lFile.Text = parentEditor.GetAttr(xn, "Name");
                        lFile.ToolTip = parentEditor.GetErrorText(xn);
                        lFile.ToolTipController = toolTipController1;
                        if (!Utils.CheckRegex(parentEditor, xn, "", false))
                        {
                            lFile.Font = fLabelBold;
                        }
                        cParent.Controls.Add(lFile);
                        cParent.SetCellPosition(lFile, new TableLayoutPanelCellPosition(0, iCol));

                        ButtonEdit cParamFile = new ButtonEdit();
                        cParamFile.ToolTipController = toolTipController1;
                        cParamFile.AutoSize = true;
                        cParamFile.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                        cParamFile.Tag = xn;
                        cParamFile.Name = parentEditor.GetAttr(xn, "Code");
                        cParamFile.TextChanged += new EventHandler(cParamFile_TextChanged);
                        cParamFile.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(cParamFile_ButtonClick);
                        cParamFile.Text = parentEditor.ProcessText(xn.InnerText);
                        cParamFile_TextChanged(cParamFile, null);
                        cParent.Controls.Add(cParamFile);
                        cParent.SetCellPosition(cParamFile, new TableLayoutPanelCellPosition(1, iCol));
                        break;
                        #endregion
                    // ParamSelect: a choice among the child Param names.
                    case "ParamSelect":
                        #region "ParamSelect"
                        if (bGrid)
                        {
                            if (bGridHead)
                            {
                                RepositoryItemComboBox riComboBox = new RepositoryItemComboBox();
                                riComboBox.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
                                riComboBox.Name = "ri" + parentEditor.GetAttr(xn, "Code");
                                gv.GridControl.RepositoryItems.Add(riComboBox);
                                gc.ColumnEdit = riComboBox;
                                if (string.Compare(parentEditor.GetAttr(xn, "ReadOnly"), "true", true) == 0)
                                {
                                    gc.OptionsColumn.AllowEdit = false;
                                }
                                // Grid combo items use full names, without the iMaxComboLen cut
                                // used in layout mode.
                                foreach (XmlNode xnList in xn.SelectNodes("Param"))
                                {
                                    riComboBox.Items.Add(parentEditor.GetAttr(xnList, "Name"));
                                }                                

                            }
                            // The cell shows the Name of the child marked Selected; if several are
                            // marked, the last one wins.
                            foreach (XmlNode xnList in xn.SelectNodes("Param"))
                            {
                                if (string.Compare(parentEditor.GetAttr(xnList, "Selected"), "true", true) == 0)
                                {
                                    dtr[gc.FieldName] = parentEditor.GetAttr(xnList, "Name");
                                }
                            }
                        }
                        else
                        {
                            xfcLabel lSelect = new xfcLabel();
                            lSelect.AutoSize = true;
                            lSelect.Dock = DockStyle.Fill;
                            lSelect.Text = parentEditor.GetAttr(xn, "Name");
                            lSelect.ToolTip = parentEditor.GetErrorText(xn);
                            lSelect.ToolTipController = toolTipController1;
                            if (!Utils.CheckRegex(parentEditor, xn, "", false))
                            {
                                lSelect.Font = fLabelBold;
                            }
                            cParent.Controls.Add(lSelect);
                            cParent.SetCellPosition(lSelect, new TableLayoutPanelCellPosition(0, iCol));

                            // TreeTemplate decides between a flat combo and a tree popup.
                            string sTreeTemplate = parentEditor.GetAttr(xn, "TreeTemplate");

                            // Same CodeSelected override as in Alt groups: when it names an
                            // existing child Param, that Param becomes the only child with
                            // Selected="true".
                            if (xn.Attributes["CodeSelected"] != null)
                            {
                                string sCodeSelected = parentEditor.GetAttr(xn, "CodeSelected");
                                if (!string.IsNullOrEmpty(sCodeSelected))
                                {
                                    XmlNode xnSelected = xn.SelectSingleNode(string.Format("Param[@Code='{0}']", sCodeSelected));
                                    if (xnSelected != null)
                                    {
                                        foreach (XmlNode xnOldSelected in xn.SelectNodes("Param[@Selected='true']"))
                                        {
                                            xnOldSelected.Attributes["Selected"].Value = "false";
                                        }
                                        if (xnSelected.Attributes["Selected"] == null)
                                        {
                                            xnSelected.Attributes.Append(xnSelected.OwnerDocument.CreateAttribute("Selected"));
                                        }
                                        xnSelected.Attributes["Selected"].Value = "true";
                                    }
                                }
                            }
                            if (string.IsNullOrEmpty(sTreeTemplate))
                            {
                                xfcComboBox cSelect = new xfcComboBox();
                                cSelect.ToolTipController = toolTipController1;
                                cSelect.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                                cSelect.Tag = xn;
                                cSelect.Name = parentEditor.GetAttr(xn, "Code");
                                cSelect.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
                                cSelect.SelectedValueChanged += new EventHandler(cParamSelect_SelectedValueChanged);
                                cParent.Controls.Add(cSelect);
                                cParent.SetCellPosition(cSelect, new TableLayoutPanelCellPosition(1, iCol));

                                foreach (XmlNode xnList in xn.SelectNodes("Param"))
                                {
                                    // Items hold names cut to iMaxComboLen. Setting SelectedIndex
                                    // for the marked child fires the change handler, and the
                                    // direct call afterwards covers the case where nothing is
                                    // selected.
                                    int i = cSelect.Items.Add(parentEditor.GetAttr(xnList, "Name", iMaxComboLen));
                                    if (string.Compare(parentEditor.GetAttr(xnList, "Selected"), "true", true) == 0)
                                    {
                                        cSelect.SelectedIndex = i;
                                    }
                                }
                                cParamSelect_SelectedValueChanged(cSelect, null);
                            }
                            else
                            {
                                // Tree mode: pcTreeEdit_Popup rebuilds the tree on each popup, so
                                // here only the edit value is set, to the Name of the selected
                                // child.
                                PopupContainerEdit cTree = new PopupContainerEdit();
                                cTree.ToolTipController = toolTipController1;
                                cTree.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                                cTree.Tag = xn;
                                cTree.Name = parentEditor.GetAttr(xn, "Code");
                                cTree.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
                                cTree.EditValueChanged += new EventHandler(pcTreeEdit_EditValueChanged);
                                cTree.Popup += new EventHandler(pcTreeEdit_Popup);
                                cTree.Properties.ShowPopupCloseButton = false;

                                cParent.Controls.Add(cTree);
                                cParent.SetCellPosition(cTree, new TableLayoutPanelCellPosition(1, iCol));

                                cTree.Properties.PopupControl = new PopupContainerControl();
                                cTree.Properties.PopupControl.Controls.Add(new XtraTreeControl());
                                cTree.Properties.PopupControl.Controls[0].Dock = DockStyle.Fill;
                                Regex r = new Regex(sTreeTemplate, RegexOptions.IgnoreCase);

                                foreach (XmlNode xnList in xn.SelectNodes("Param"))
                                {
                                    string sName = parentEditor.GetAttr(xnList, "Name");                                    
                                    if (string.Compare(parentEditor.GetAttr(xnList, "Selected"), "true", true) == 0)
                                    {
                                        cTree.EditValue = sName;
                                    }
                                }
                                pcTreeEdit_EditValueChanged(cTree, null);
                            }
                        }
                        break;
                        #endregion
                    // ParamSelectList, layout only: a popup list editor with an extra Delete
                    // button that clears the value. The list control receives this form and the
                    // editor.
                    case "ParamSelectList":
                        #region "ParamSelectList"
                        if (bGrid)
                        {
                            throw new ArgumentException("Параметр " + xn.Name + " не может быть помещен в таблицу!");
                        }
                        xfcLabel lList = new xfcLabel();
                        lList.AutoSize = true;
                        lList.Dock = DockStyle.Fill;
                        lList.Text = parentEditor.GetAttr(xn, "Name");
                        lList.ToolTip = parentEditor.GetErrorText(xn);
                        lList.ToolTipController = toolTipController1; 
                        if (!Utils.CheckRegex(parentEditor, xn, "", false))
                        {
                            lList.Font = fLabelBold;
                        }
                        cParent.Controls.Add(lList);
                        cParent.SetCellPosition(lList, new TableLayoutPanelCellPosition(0, iCol));

                        PopupContainerEdit cListEdit = new PopupContainerEdit();
                        cListEdit.ToolTipController = toolTipController1;
                        cListEdit.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                        cListEdit.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
                        cListEdit.Tag = xn;
                        cListEdit.Name = parentEditor.GetAttr(xn, "Code");
                        cListEdit.EditValueChanged += new EventHandler(pcListEdit_EditValueChanged);
                        cListEdit.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(pcEdit_ButtonClick);
                        cListEdit.Properties.ShowPopupCloseButton = false;
                        cListEdit.Properties.PopupSizeable = false;
                        cListEdit.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
                        cListEdit.Properties.CloseOnOuterMouseClick = false;

                        DevExpress.XtraEditors.Controls.EditorButton ebListEdit = new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Delete);
                        ebListEdit.ToolTip = "Очистить";
                        cListEdit.Properties.Buttons.Add(ebListEdit);

                        cParent.Controls.Add(cListEdit);
                        cParent.SetCellPosition(cListEdit, new TableLayoutPanelCellPosition(1, iCol));

                        cListEdit.Properties.PopupControl = new PopupContainerControl();
                        XtraListControl xlPopup = new XtraListControl(this, cListEdit);
                        cListEdit.Properties.PopupControl.Controls.Add(xlPopup);
                        xlPopup.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;

                        pcListEdit_EditValueChanged(cListEdit, null);

                        break;
                        #endregion
                    // LinkSelect, layout only: a sorted combo whose node text is the SetID of the
                    // linked node. When that node exists, the combo text is set to its display
                    // text; UpdateLinks later adds the items and selects the one whose text
                    // matches.
                    case "LinkSelect":
                        #region "LinkSelect"
                        if (bGrid)
                        {
                            throw new ArgumentException(string.Format("Параметр {0} не может быть помещен в таблицу!", xn.Name));
                        }
                        xfcLabel lLink = new xfcLabel();
                        lLink.AutoSize = true;
                        lLink.Dock = DockStyle.Fill;
                        lLink.Text = parentEditor.GetAttr(xn, "Name");
                        lLink.ToolTip = parentEditor.GetErrorText(xn);
                        lLink.ToolTipController = toolTipController1; 
                        if (!Utils.CheckRegex(parentEditor, xn, "", false))
                        {
                            lLink.Font = fLabelBold;
                        }
                        cParent.Controls.Add(lLink);
                        cParent.SetCellPosition(lLink, new TableLayoutPanelCellPosition(0, iCol));

                        xfcComboBox cLink = new xfcComboBox();
                        cLink.ToolTipController = toolTipController1;
                        cLink.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                        cLink.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
                        cLink.Tag = xn;
                        cLink.Name = parentEditor.GetAttr(xn, "Code");
                        cLink.Sorted = true;
                        cLink.SelectedValueChanged += new EventHandler(cLinkSelect_SelectedValueChanged);
                        if(!string.IsNullOrEmpty(xn.InnerText))
                        {
                            XmlNode xnSource = parentEditor.xdEditor.SelectSingleNode(string.Format("//*[@SetID='{0}']", xn.InnerText));
                            if (xnSource != null)
                            {
                                LinkItem li = new LinkItem(this, xnSource);
                                cLink.Text = li.ToString();
                            }
                        }
                        // Adding the combo to a section panel registers it in m_lLinksList through
                        // the ControlAdded handler.
                        cParent.Controls.Add(cLink);
                        cParent.SetCellPosition(cLink, new TableLayoutPanelCellPosition(1, iCol));

                        break;
                        #endregion
                    // ParamHidden: no control is created; the node text is replaced by its
                    // processed form.
                    case "ParamHidden":
                        #region "ParamHidden"
                        xn.InnerText = parentEditor.ProcessText(xn.InnerText);
                        break;
                        #endregion
                    // ParamAddress, layout only: a group box spanning both columns, holding its
                    // own two-column layout filled recursively. ValidateControl recognises it by
                    // its Tag and checks the inner layout.
                    case "ParamAddress":
                        #region "ParamAddress"
                        if (bGrid)
                        {
                            throw new ArgumentException("Параметр " + xn.Name + " не может быть помещен в таблицу!");
                        }
                        xfcGroup gGroup = new xfcGroup();
                        gGroup.Tag = xn;
                        gGroup.AutoSize = true;
                        gGroup.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                        gGroup.Text = parentEditor.GetAttr(xn, "Name");                        
                        gGroup.Dock = DockStyle.Fill;
                        cParent.Controls.Add(gGroup);
                        cParent.SetCellPosition(gGroup, new TableLayoutPanelCellPosition(0, iCol));
                        cParent.SetColumnSpan(gGroup, 2);

                        TableLayoutPanel2 tlGroup = new TableLayoutPanel2();						
						gGroup.Controls.Add(tlGroup);
                        tlGroup.AutoSize = true;
                        tlGroup.AutoSizeMode = AutoSizeMode.GrowAndShrink;
						tlGroup.Dock = DockStyle.Fill;
                        tlGroup.RowCount = 0;
						tlGroup.ColumnCount = 2;
						tlGroup.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
						tlGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
                        FillControls(xn.ChildNodes, tlGroup);
                        
                        break;
                        #endregion
                    default:
                        // Unknown element names stop the build.
                        throw new ArgumentException("Неверный параметр " + xn.Name);
                }
            }
        }

		/// <summary>
		/// Shows only the Panel2 child whose Name equals the ID column of the selected node. With
		/// no selection, every form is hidden.
		/// </summary>
		private void tlForms_FocusedNodeChanged(object sender, DevExpress.XtraTreeList.FocusedNodeChangedEventArgs e)
		{
			string sCheck = "";
			if (tlForms.Selection.Count > 0)
			{
				sCheck = tlForms.Selection[0].GetValue(tlcID) as string;
			}
			foreach (Control c in splitContainerControl1.Panel2.Controls)
			{
				c.Visible = (c.Name == sCheck);
			}
		}

		/// <summary>
		/// The checkbox sits in a group's inner layout, whose parent group box carries the group
		/// node. The new state goes to Selected when that attribute exists. Outside a radio-driven
		/// refresh, it is also stored under the SetSelected key in editor data and copied into
		/// DefaultConditionTrue, so a later re-evaluation of a ConditionalOptional group restores
		/// the user's choice.
		/// </summary>
		private void cbEnabled_CheckedChanged(object sender, System.EventArgs e)
		{
			xfcCheckBox cbg = sender as xfcCheckBox;
			TableLayoutPanel2 tlGroup = cbg.Parent as TableLayoutPanel2;
            XmlNode xnGroup = tlGroup.Parent.Tag as XmlNode;
            if (xnGroup != null)
            {
                if (xnGroup.Attributes["Selected"] != null)
                    xnGroup.Attributes["Selected"].Value = cbg.Checked ? "true" : "false";
            }
            if (!bAutoSelected)
            {
                if(xnGroup.Attributes["SetSelected"]!=null)
                {
                    string sSetSelected = xnGroup.Attributes["SetSelected"].Value;
                    parentEditor.iInfo.dEditorData[sSetSelected] = xnGroup.Attributes["Selected"].Value;
                    parentEditor.iInfo.SaveEditorData();
                }
                if(xnGroup.Attributes["DefaultConditionTrue"]!=null)
                {
                    xnGroup.Attributes["DefaultConditionTrue"].Value = cbg.Checked ? "true" : "false";
                }
            }
            // The content in row 1 is enabled only while checked; UpdateLinks then refreshes the
            // link lists.
            tlGroup.Controls[1].Enabled = cbg.Checked;
			DataChanged = true;
			UpdateLinks(false);
		}

		/// <summary>
		/// Shows the Alt panel whose Name equals the chosen item's value and sets each Section's
		/// Selected to match. The choice also goes into CodeSelected and, under the SetEditor key,
		/// into editor data. Because conditions may depend on this choice, every Conditional and
		/// ConditionalOptional group in the document is then re-evaluated, with bAutoSelected set
		/// so those checkbox changes are not saved as user choices.
		/// </summary>
		private void tlRadio_SelectedIndexChanged(object sender, System.EventArgs e)
		{
            bAutoSelected = true;
            try
            {
                RadioGroup cbg = sender as RadioGroup;
                string sSettingEditor = cbg.Properties.Items[cbg.SelectedIndex].Value as string;
                // cbg.Parent is the Alt layout; two levels above that is the group box tagged with
                // the group node.
                TableLayoutPanel2 tlGroup = cbg.Parent as TableLayoutPanel2;
                XmlNode xnGroup = tlGroup.Parent.Parent.Tag as XmlNode;
                if (xnGroup == null)
                {
                    return;
                }
                foreach (Control c in tlGroup.Controls)
                {
                    // TableLayoutPanel2 derives from Panel, so the extra test limits the choice to
                    // the plain section panels.
                    if (c is Panel && !(c is TableLayoutPanel2))
                    {
                        bool bVisible = c.Name == cbg.Properties.Items[cbg.SelectedIndex].Value as string;
                        c.Visible = bVisible;
                        XmlNode xn = c.Tag as XmlNode;
                        if (xn != null && xn.Attributes["Selected"] != null)
                        {
                            xn.Attributes["Selected"].Value = bVisible ? "true" : "false";
                        }
                    }
                }

                if (xnGroup.Attributes["CodeSelected"] != null)
                {
                    xnGroup.Attributes["CodeSelected"].Value = sSettingEditor;
                }
                if (xnGroup.Attributes["SetEditor"] != null)
                {
                    string sSetEditor = xnGroup.Attributes["SetEditor"].Value;
                    parentEditor.iInfo.dEditorData[sSetEditor] = sSettingEditor;
                    parentEditor.iInfo.SaveEditorData();
                }

                //Обновление групп с условным обязательным разделом
                foreach (XmlNode _xnGroup in parentEditor.xdEditor.SelectNodes("//*[@Modal='Conditional']"))
                {
                    // Conditional groups: the checkbox is hidden and set from the condition, the
                    // result is written to Selected, and the content is enabled to match. Groups
                    // whose controls are not found are skipped.
                    xfcGroup gGroup = FindControlByTag(splitContainerControl1.Panel2, _xnGroup) as xfcGroup;
                    if (gGroup != null)
                    {
                        TableLayoutPanel2 tlConditionalGroup = gGroup.Controls[0] as TableLayoutPanel2;
                        xfcCheckBox cbEnabled = tlConditionalGroup.Controls[0] as xfcCheckBox;
                        cbEnabled.Visible = false;
                        cbEnabled.Checked = Core.Utils.CheckBooleanFunction(parentEditor.xdEditor, parentEditor.GetAttr(_xnGroup, "Condition"));
                        _xnGroup.Attributes["Selected"].Value = cbEnabled.Checked ? "true" : "false";
                        tlConditionalGroup.Controls[1].Enabled = cbEnabled.Checked;
                    }
                }

                //Обновление групп с условным необязательным разделом
                foreach (XmlNode _xnGroup in parentEditor.xdEditor.SelectNodes("//*[@Modal='ConditionalOptional']"))
                {
                    // ConditionalOptional groups get the same treatment as in FillGroup: usable
                    // only while the condition holds, with the default state taken from
                    // DefaultConditionTrue or DefaultConditionFalse.
                    xfcGroup gGroup = FindControlByTag(splitContainerControl1.Panel2, _xnGroup) as xfcGroup;
                    if (gGroup != null)
                    {
                        TableLayoutPanel2 tlConditionalGroup = gGroup.Controls[0] as TableLayoutPanel2;
                        xfcCheckBox cbEnabled = tlConditionalGroup.Controls[0] as xfcCheckBox;
                        cbEnabled.Enabled = Core.Utils.CheckBooleanFunction(parentEditor.xdEditor, parentEditor.GetAttr(_xnGroup, "Condition"));
                        cbEnabled.Visible = cbEnabled.Enabled;
                        if (cbEnabled.Enabled && _xnGroup.Attributes["DefaultConditionTrue"]!=null)
                        {
                            cbEnabled.Checked = string.Compare(parentEditor.GetAttr(_xnGroup, "DefaultConditionTrue"), "True", true) == 0;
                        }
                        else if (!cbEnabled.Enabled && _xnGroup.Attributes["DefaultConditionFalse"] != null)
                        {
                            cbEnabled.Checked = string.Compare(parentEditor.GetAttr(_xnGroup, "DefaultConditionFalse"), "True", true) == 0;
                        }
                        _xnGroup.Attributes["Selected"].Value = cbEnabled.Checked ? "true" : "false";
                        tlConditionalGroup.Controls[1].Enabled = cbEnabled.Checked;
                    }
                }

                DataChanged = true;
            }
            finally
            {
                // Reset in finally, so the flag cannot stay on after an exception or the early
                // return.
                bAutoSelected = false;
            }
		}

		/// <summary>
		/// Repeat button of a Multi block. The button sits in the caption layout, inside the block,
		/// inside the container of blocks. The copy is drawn with bInLoad set; numbering and links
		/// are then refreshed once, which gives the copy its own number.
		/// </summary>
		private void btAdd_Click(object sender, System.EventArgs e)
		{
			xfcButton bt = sender as xfcButton;
			TableLayoutPanel2 tlGroup = bt.Parent as TableLayoutPanel2;
			TableLayoutPanel2 tlSection = tlGroup.Parent as TableLayoutPanel2;
			XmlNode xnGroup = tlSection.Tag as XmlNode;
			TableLayoutPanel2 tlMultis = tlSection.Parent as TableLayoutPanel2;
			bInLoad = true;
			AddMultiGroup(tlMultis, tlMultis.GetPositionFromControl(tlSection).Row);
			bInLoad = false;
			DataChanged = true;
			RecalcNumbers();
			
			UpdateLinks(false);			
		}

		/// <summary>
		/// Delete button of a Multi block; the last remaining block cannot be deleted. Blocks below
		/// move up one row before the container shrinks, and the border goes when one block
		/// remains.
		/// </summary>
		private void btRemove_Click(object sender, System.EventArgs e)
		{
			xfcButton bt = sender as xfcButton;
			TableLayoutPanel2 tlGroup = bt.Parent as TableLayoutPanel2;
			TableLayoutPanel2 tlSection = tlGroup.Parent as TableLayoutPanel2;
			XmlNode xnGroup = tlSection.Tag as XmlNode;
			TableLayoutPanel2 tlMultis = tlSection.Parent as TableLayoutPanel2;
			if (tlMultis.RowCount == 1)
			{
				MessageBox.Show("Удалить последний раздел невозможно!", "Предупреждение!", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
            int row = tlMultis.GetPositionFromControl(tlSection).Row;			
            for (int i = row + 1; i < tlMultis.RowCount; i++)			
			{
				tlMultis.SetCellPosition(tlMultis.GetControlFromPosition(0, i), new TableLayoutPanelCellPosition(0, i - 1));
			}
			tlMultis.RowCount -= 1;
			if (tlMultis.RowCount == 1)
			{
				tlMultis.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
			}
			bInLoad = true;
			
			// The Section leaves the document first. Clearing the block's controls then raises
			// ControlRemoved, taking its link combos out of m_lLinksList. UpdateLinks afterwards
			// drops link items whose node no longer has a parent.
			xnGroup.ParentNode.RemoveChild(xnGroup);
			RemoveChilds(tlSection);
	        tlMultis.Controls.Remove(tlSection);
			bInLoad = false;

			DataChanged = true;
			RecalcNumbers();
			UpdateLinks(false);
		}

        /// <summary>
        /// Only combos whose Tag node is a LinkSelect are tracked; ParamSelect combos are the same
        /// type and are ignored. Every combo added to these panels must carry an XmlNode Tag.
        /// </summary>
        private void tlControls_ControlRemoved(object sender, System.Windows.Forms.ControlEventArgs e)
        {
            if (e.Control is xfcComboBox)
            {
                XmlNode xnLink = e.Control.Tag as XmlNode;
                if (xnLink.Name == "LinkSelect")
                {
                    m_lLinksList.Remove(e.Control as xfcComboBox);                    
                }
            }
        }

        private void tlControls_ControlAdded(object sender, System.Windows.Forms.ControlEventArgs e)
        {
            if (e.Control is xfcComboBox)
            {
                XmlNode xnLink = e.Control.Tag as XmlNode;
                if (xnLink.Name == "LinkSelect")
                {
                    m_lLinksList.Add(e.Control as xfcComboBox);                    
                }
            }
        }

        /// <summary>
        /// Accepts the deletion so the row leaves Rows instead of staying there in the Deleted
        /// state. Values of a Deleted row cannot be read by the renumbering loops that index Rows.
        /// </summary>
        private void dt_RowDeleted(object sender, DataRowChangeEventArgs e)
        {
            DataTableWithTags dt = sender as DataTableWithTags;
            dt.AcceptChanges();
        }

        /// <summary>
        /// Mirrors grid edits and deletions into the Section nodes. Every action, including the Add
        /// raised by the navigator's insert, marks the data as changed.
        /// </summary>
        private void dt_RowChanging(object sender, DataRowChangeEventArgs e)
        {
            DataTableWithTags dt = sender as DataTableWithTags;            
            XmlNode xn = dt.Tag as XmlNode;
            XmlNode xnSection = null;
            DataChanged = true;

            switch (e.Action)
            {
                default:
                    break;
                case DataRowAction.Change:
                    // Change: the Section is found by the row's number, then columns from 1 on are
                    // paired with its children in sibling order. Param takes the text; ParamSelect
                    // marks the child whose Name equals the text exactly, so each child needs a
                    // Selected attribute; ParamList is rebuilt from the separated parts. Other
                    // kinds are ignored.
                    xnSection = xn.SelectSingleNode(string.Format("Section[@SetNumber='{0}']", e.Row["gcSetNumber"]));
                    XmlNode xnChild = xnSection.FirstChild;
                    for (int i = 1; i < e.Row.ItemArray.Length; i++, xnChild = xnChild.NextSibling)
                    {
                        string s = e.Row[i].ToString();
                        switch (xnChild.LocalName)
                        {
                            case "Param":
                                xnChild.InnerText = s;
                                break;
                            case "ParamSelect":
                                foreach (XmlNode xnParam in xnChild.SelectNodes("Param"))
                                {
                                    xnParam.Attributes["Selected"].Value = parentEditor.GetAttr(xnParam, "Name") == s ? "true" : "false";
                                }
                                break;
                            case "ParamList":
                                // Parts are trimmed and empty ones dropped: "A; B; " with
                                // separator ";" yields Param children A and B.
                                string sSeparator = parentEditor.GetAttr(xnChild, "Separator");
                                xnChild.InnerXml = "";                                
                                foreach (string sPart in s.Split(new string[] { sSeparator }, StringSplitOptions.None))
                                {
                                    string sValue = sPart.Trim();
                                    if (!string.IsNullOrEmpty(sValue))
                                    {
                                        XmlNode xnParam = parentEditor.xdEditor.CreateElement("Param");
                                        xnParam.InnerText = sValue;
                                        xnChild.AppendChild(xnParam);
                                    }                                    
                                }
                                break;
                            default: break;
                        }
                    }
                    break;
                case DataRowAction.Delete:
                    // Delete: later rows and their Sections drop one number, with the handler
                    // detached so the renumbering is not written as an edit, and the deleted
                    // Section is then removed. Going forward works because each lookup is for a
                    // higher number: deleting row 1 of 1, 2, 3 turns 2 into 1 and 3 into 2.
                    xnSection = xn.SelectSingleNode(string.Format("Section[@SetNumber='{0}']", e.Row["gcSetNumber"]));
                    dt.RowChanging -= new DataRowChangeEventHandler(dt_RowChanging);
                    int iDeletedRow = dt.Rows.IndexOf(e.Row);
                    for (int i = iDeletedRow + 1; i < dt.Rows.Count; i++)
                    {
                        int iSetNumber = int.Parse(dt.Rows[i]["gcSetNumber"].ToString());                        
                        XmlNode xnNextSection = xnSection.ParentNode.SelectSingleNode(string.Format("Section[@SetNumber='{0}']", iSetNumber));
                        dt.Rows[i]["gcSetNumber"] = iSetNumber - 1;
                        xnNextSection.Attributes["SetNumber"].Value = (iSetNumber - 1).ToString();
                    }
                    xnSection.ParentNode.RemoveChild(xnSection);
                    dt.RowChanging += new DataRowChangeEventHandler(dt_RowChanging);
                    break;
            }
        }

        /// <summary>
        /// Searches depth-first for a control whose Tag is this exact object, compared by
        /// reference. It must therefore be the same XmlNode instance the control was built with.
        /// </summary>
        private Control FindControlByTag(Control cParent, object tag)
        {
            foreach (Control c in cParent.Controls)
            {
                if (c.Tag == tag)
                {
                    return c;
                }
                else
                {
                    Control result = FindControlByTag(c, tag);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            return null;
        }

		/// <summary>
		/// Builds a dotted number from the chain of parent forms. ParentID is split at its first
		/// underscore into Code and ID, so Codes must not contain an underscore. A parent numbered
		/// 2 and this form numbered 3 give "2.3"; levels without SetNumber add nothing, so an
		/// unnumbered parent gives "3".
		/// </summary>
		private string GetFullNumber(XmlNode xnForm)
		{
			if (xnForm == null)
			{
				return "";
			}
			string ParentID = parentEditor.GetAttr(xnForm, "ParentID");
			string sResult = "";
			int index = ParentID.IndexOf('_');
			if (index > 0)
			{
				string Code = ParentID.Substring(0, index);
				string ID = ParentID.Substring(index + 1);
				XmlNode xnParentForm = parentEditor.xdEditor.SelectSingleNode("/MiniEditor/Forms/Form[@Code='" + Code + "' and @ID='" + ID + "']");
				sResult = GetFullNumber(xnParentForm);
			}
			string sNum = parentEditor.GetAttr(xnForm, "SetNumber");
			if (!string.IsNullOrEmpty(sNum))
			{
				if (!string.IsNullOrEmpty(sResult))
				{
					sResult += ".";
				}
				sResult += sNum;
			}
			return sResult;
		}

		/// <summary>
		/// Numbers repeatable forms and Multi sections in document order. Forms whose MaxOcc is not
		/// "1" are grouped by Code and ParentID; within each group, forms not marked
		/// Selected="false" get 1, 2, and so on, and their tree text becomes "Name # full number".
		/// With three siblings where the second is unselected, the first gets 1 and the third 2,
		/// while the second keeps its old number and bracketed text.
		/// </summary>
		private void RecalcNumbers()
		{
			if (bInLoad)
			{
				return;
			}
			Dictionary<string, List<string>> dParentIDs = new Dictionary<string, List<string>>();
            foreach (XmlNode xnForm in parentEditor.xdEditor.SelectNodes("/MiniEditor/Forms/Form"))
            {
                string sCode = parentEditor.GetAttr(xnForm, "Code");
                string sParentID = parentEditor.GetAttr(xnForm, "ParentID");
                string sMaxOcc = parentEditor.GetAttr(xnForm, "MaxOcc");
				if (sMaxOcc != "1")
				{
					if (!dParentIDs.ContainsKey(sCode))
					{
						dParentIDs.Add(sCode, new List<string>());
					}
					if (!dParentIDs[sCode].Contains(sParentID))
					{
						dParentIDs[sCode].Add(sParentID);
					}
				}		
            }
			foreach (KeyValuePair<string, List<string>> k in dParentIDs)
			{
				string sCode = k.Key;
				foreach (string sParentID in k.Value)
				{
					int iNumber = 0;
                    foreach (XmlNode xnForm in parentEditor.xdEditor.SelectNodes(
						string.Format("/MiniEditor/Forms/Form[@Code='{0}' and @ParentID='{1}']", sCode, sParentID)))
					{
                        if (string.Compare(parentEditor.GetAttr(xnForm, "Selected"), "false", true) != 0)
						{
							iNumber++;
                            if (xnForm.Attributes["SetNumber"] == null)
                            {
                                xnForm.Attributes.Append(parentEditor.xdEditor.CreateAttribute("SetNumber"));
                            }
                            string sName = parentEditor.GetAttr(xnForm, "Name");
                            xnForm.Attributes["SetNumber"].Value = iNumber.ToString();
                            string sID = xnForm.Attributes["Code"].Value + "_" + xnForm.Attributes["ID"].Value;
                            TreeListNode t = tlForms.FindNodeByFieldValue("tlcID", sID);
                            if (t != null)
                            {
                                t.SetValue(tlcText, sName + " # " + GetFullNumber(xnForm));
                            }
						}
					}
				}
			}
            // Non-table Multi groups directly under a Page get their Sections numbered 1 to n, and
            // a caption label is rewritten only when its number changed. Table groups are numbered
            // by the grid handlers instead.
            foreach (XmlNode xnGroup in parentEditor.xdEditor.SelectNodes("/MiniEditor/Forms/Form/Page/Multi"))
            {
                if (string.Compare(parentEditor.GetAttr(xnGroup, "Type"), "Table", true) != 0)
                {
                    int i = 0;
                    foreach (XmlNode xnSection in xnGroup.SelectNodes("Section"))
                    {
                        i++;
                        if (xnSection.Attributes["SetNumber"] == null)
                        {
                            xnSection.Attributes.Append(parentEditor.xdEditor.CreateAttribute("SetNumber"));
                        }
                        if (xnSection.Attributes["SetNumber"].Value != i.ToString())
                        {
                            xnSection.Attributes["SetNumber"].Value = i.ToString();
                            TableLayoutPanel2 tlSection = FindControlByTag(splitContainerControl1.Panel2, xnSection) as TableLayoutPanel2;
                            if (tlSection != null)
                            {
                                xfcLabel lbl = ((TableLayoutPanel2)tlSection.GetControlFromPosition(0, 0)).GetControlFromPosition(0, 0) as xfcLabel;
                                lbl.Text = parentEditor.GetAttr(xnSection.ParentNode, "Name") + " # " + parentEditor.GetAttr(xnSection, "SetNumber");
                            }
                        }
                    }
                }
            }
		}

		/// <summary>
		/// Refreshes every tracked link combo in three steps: drop items whose node has left the
		/// document, add items for the nodes matched by the Linked XPath, then settle the
		/// selection.
		/// </summary>
		private void UpdateLinks(bool bSelectFirstValue)
		{
			if (bInLoad)
			{
				return;
			}
			foreach (xfcComboBox cLink in m_lLinksList)
			{
				//сначала очищаем и сохраняем текущее значение:
                bool bLoop = true;
                // An item is removed inside the loop, so the scan stops and restarts after each
                // removal. Removing the selected item also clears the selection and text.
                while (bLoop)
                {
                    bLoop = false;
                    foreach (LinkItem li in cLink.Items)
                    {
                        if (li.m_xn.ParentNode == null)
                        {
                            if (cLink.SelectedItem == li)
                            {
                                cLink.SelectedIndex = -1;
                                cLink.Text = "";
                            }
						    cLink.Items.Remove(li);
						    bLoop = true;
                            break;
                        }
                    }
                }

				XmlNode xnLink = cLink.Tag as XmlNode;

				// The Linked attribute is an XPath evaluated relative to the LinkSelect node.
				// Items are compared by node reference, so a node is never listed twice.
				foreach (XmlNode xn in xnLink.SelectNodes(parentEditor.GetAttr(xnLink, "Linked")))
				{
				    bool bFound = false;
					foreach (LinkItem li in cLink.Items)
					{
						if (li.m_xn == xn)
						{
							bFound = true;
						    break;
						}
					}
					if (!bFound)
					{
						LinkItem li = new LinkItem(this,xn);
						int i = cLink.Items.Add(li);
						// This is how a value stored as a SetID becomes a selection: FillControls
						// put the linked node's display text into the combo, and the first new
						// item with the same text is selected.
						if (cLink.Text == li.ToString())
						{
							cLink.SelectedIndex = i;
						}
					}
				}
                // Text left without a matching item is cleared. An empty combo takes its first
                // item only with bSelectFirstValue, which CreateForm alone passes as true; that
                // selection fires cLinkSelect_SelectedValueChanged, which stores the link.
                if (cLink.SelectedIndex == -1)
                {
                    cLink.Text = "";
                }
                if (cLink.SelectedIndex == -1)
                {
                    if (bSelectFirstValue && cLink.Items.Count > 0)
                    {
                        cLink.SelectedIndex = 0;
                    }
                }
			}
		}

		/// <summary>
		/// Imports a MIF file into the form. After the user chooses whether X and Y are swapped
		/// (Cancel aborts), Utils.LoadMIF returns the new content, or null with an error. The
		/// content replaces the ActionImport node's inner XML, and the node's XSLT runs over the
		/// whole document into a temporary file. That file is checked against Regulation.xsd,
		/// loaded as the new document, and the form is rebuilt.
		/// </summary>
		private void bImport_MIF_Click(object sender, EventArgs e)
		{
			xfcButton bImport = sender as xfcButton;
			XmlNode xnImport = bImport.Tag as XmlNode;
			// Read before the rebuild, because CreateForm replaces every control; the SetID then
			// locates the new import control.
			string sSetID = parentEditor.GetAttr(xnImport, "SetID");
			TableLayoutPanel2 tlImport = bImport.Parent as TableLayoutPanel2;			
			ButtonEdit cFile = tlImport.GetControlFromPosition(0, 0) as ButtonEdit;
			string sFile = cFile.Text;
			DialogResult dr = MessageBox.Show("Следует преобразовать математические координаты в геодезические\n(поменять местами X и Y)?", 
				"Подтвердите преобразование", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
			if(dr == DialogResult.Cancel)
			{
				return;
			}
            bool bSwitchCoords = dr == DialogResult.Yes;
			string sError;
			XmlNode xnNewEditor = Utils.LoadMIF(parentEditor, sFile, bSwitchCoords, out sError);
			if (xnNewEditor == null)
			{
				MessageBox.Show(sError, "Импорт невозможен!", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			string sTempXML = "";
			try
			{				
				sTempXML = Path.GetTempFileName();

				// The current document is changed here, before the transform and validation, so
				// the import result stays in it even when a later step fails.
				xnImport.InnerXml = xnNewEditor.OuterXml;
				string sImportXmlXslt = parentEditor.GetAttr(xnImport, "XSLT");
				if(string.IsNullOrEmpty(sImportXmlXslt))
				{
					throw new Exception("Не найден файл XSLT-преобразования!");
				}
				XslCompiledTransform xct = new XslCompiledTransform(false);
				// The XSLT path is relative to sRootPath.
				xct.Load(string.Format("{0}\\{1}", parentEditor.sRootPath, sImportXmlXslt));
				using (XmlWriter xtw = XmlWriter.Create(sTempXML, xct.OutputSettings))
				{
					xct.Transform(parentEditor.xdEditor, xtw);
                    xtw.Close();
				}
				List<string> lErrors;
				if(!parentEditor.ValidateXML(sTempXML, parentEditor.sRootPath + "\\Regulations\\Regulation.xsd", 
					out lErrors, true))
				{
					string meserr = string.Format("Файл {0} не соответствует xml-схеме:\n", sTempXML);
					foreach (string ss in lErrors)
					{
						meserr += ss + "\n";
					}
					throw new Exception(meserr);
				}
				
				using (FileStream fs = new FileStream(sTempXML, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					if (parentEditor.LoadEditorFile(fs, null, MessageBoxError, MessageBoxWarning))
					{
						// The whole form is rebuilt from the loaded document and marked changed,
						// then scrolled to the import control.
						CreateForm(false);

						DataChanged = true;

						if (!string.IsNullOrEmpty(sSetID))
						{
							SetControlVisible(sSetID);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// All exception messages, outer to inner, go into one message box.
				string s = "";
				while (ex != null)
				{
					s += ex.Message + "\n";
					ex = ex.InnerException;
				}
				MessageBox.Show(s, "Ошибка при импорте MIF-файла!", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				// The temporary file is removed on every path; a failed delete is ignored.
				try
				{
					if (!string.IsNullOrEmpty(sTempXML))
					{
						File.Delete(sTempXML);
					}
				}
				catch
				{ }
			}
		}

		/// <summary>
		/// Browse button of the import path box. Only the text changes; nothing is written to the
		/// document.
		/// </summary>
		private void cImport_MIF_ButtonClick(object sender, ButtonPressedEventArgs e)
		{
			ButtonEdit cFile = sender as ButtonEdit;
			OpenFileDialog dofImport = new OpenFileDialog();
			dofImport.FileName = cFile.Text;						
			dofImport.CheckFileExists = true;
			dofImport.Multiselect = false;
			string sExtention = "mif";
			dofImport.DefaultExt = sExtention;
			string sFilter = "";
			if (!string.IsNullOrEmpty(sExtention))
			{
				// With the fixed "mif" extension, the filter lists mif files first, then all
				// files.
				sFilter = sExtention + "-файлы|*." + sExtention + "|";
			}
			sFilter += "Все файлы|*.*";
			dofImport.Filter = sFilter;
			if(dofImport.ShowDialog()== DialogResult.OK)
			{
				cFile.Text = dofImport.FileName;
			}
		}

		/// <summary>
		/// Browse button of a ParamFile box. The default extension comes from the child Param with
		/// Code="Type"; without one, the lookup throws, is caught, and only the all-files filter is
		/// offered. With Type "pdf", the filter is the pdf entry followed by all files. DataChanged
		/// is set even when the dialog is cancelled.
		/// </summary>
		private void cParamFile_ButtonClick(object sender, ButtonPressedEventArgs e)
		{
			ButtonEdit cFile = sender as ButtonEdit;
			XmlNode xn = cFile.Tag as XmlNode;			
			OpenFileDialog dofParamFile = new OpenFileDialog();
			dofParamFile.FileName = cFile.Text;
			dofParamFile.CheckFileExists = true;
			dofParamFile.Multiselect = false;
			string sExtention = "";
			try
			{
				sExtention = xn.SelectSingleNode("Param[@Code='Type']").InnerText;
			}
			catch
			{
				sExtention = "";
			}
			dofParamFile.DefaultExt = sExtention;
			string sFilter = "";
			if (!string.IsNullOrEmpty(sExtention))
			{
				sFilter = sExtention + "-файлы|*." + sExtention + "|";
			}
			sFilter += "Все файлы|*.*";
			dofParamFile.Filter = sFilter;
			if(dofParamFile.ShowDialog()== DialogResult.OK)
			{
				cFile.Text = dofParamFile.FileName;
			}
			DataChanged = true;
		}

		/// <summary>
		/// Writes the text into the node and the tooltip. When SetEditor is present, the text is
		/// stored under that key and editor data is saved on every change. The null checks let
		/// FillControls call it directly.
		/// </summary>
		private void cParam_TextChanged(object sender, EventArgs e)
		{
			TextEdit cParam = sender as TextEdit;
			if (cParam == null)
				return;
			XmlNode xn = cParam.Tag as XmlNode;
			if (xn == null)
				return;
			xn.InnerText = cParam.Text;
			cParam.ToolTip = cParam.Text;
			if (xn.Attributes["SetEditor"] != null)
			{
				string sSetEditor = xn.Attributes["SetEditor"].Value;
				parentEditor.iInfo.dEditorData[sSetEditor] = cParam.Text;
				parentEditor.iInfo.SaveEditorData();
			}
			DataChanged = true;
		}

		/// <summary>
		/// Rebuilds the ParamList children from the edited text. All child nodes are removed one at
		/// a time, restarting the enumeration after each removal; the text is then split on
		/// Separator, parts are trimmed and empty ones dropped. "a; b;;c" with separator ";" gives
		/// a, b and c. The raw text, not the parts, is stored under SetEditor.
		/// </summary>
		private void cParamList_TextChanged(object sender, EventArgs e)
		{
			TextEdit cParam = sender as TextEdit;
			if (cParam == null)
				return;
			XmlNode xn = cParam.Tag as XmlNode;
			if (xn == null)
				return;

			string sSeparator = parentEditor.GetAttr(xn, "Separator");
			while (xn.ChildNodes.Count > 0)
			{
				foreach (XmlNode xmlParam in xn.ChildNodes)
				{
					xn.RemoveChild(xmlParam);
					break;
				}
			}
			string[] sParts = cParam.Text.Split(new string[] { sSeparator }, StringSplitOptions.None);
			foreach (string sPart in sParts)
			{
				string sValue = sPart.Trim();
				if (!string.IsNullOrEmpty(sValue))
				{
					XmlNode xnParam = parentEditor.xdEditor.CreateElement("Param");
					xnParam.InnerText = sValue;
					xn.AppendChild(xnParam);
				}
			}
			cParam.ToolTip = cParam.Text;
			if (xn.Attributes["SetEditor"] != null)
			{
				string sSetEditor = xn.Attributes["SetEditor"].Value;
				parentEditor.iInfo.dEditorData[sSetEditor] = cParam.Text;
				parentEditor.iInfo.SaveEditorData();
			}
			DataChanged = true;
		}

		/// <summary>
		/// Same write-back as cParam_TextChanged, for memo editors.
		/// </summary>
		private void cParamMemo_TextChanged(object sender, EventArgs e)
		{
			MemoEdit cParam = sender as MemoEdit;
			if (cParam == null)
				return;
			XmlNode xn = cParam.Tag as XmlNode;
			if (xn == null)
				return;
			xn.InnerText = cParam.Text;
			cParam.ToolTip = cParam.Text;
			if (xn.Attributes["SetEditor"] != null)
			{
				string sSetEditor = xn.Attributes["SetEditor"].Value;
				parentEditor.iInfo.dEditorData[sSetEditor] = cParam.Text;
				parentEditor.iInfo.SaveEditorData();
			}
			DataChanged = true;
		}

		/// <summary>
		/// Besides the text and SetEditor, SetType, when present, gets the path's extension without
		/// the dot: plan.pdf gives pdf, and a name without an extension gives an empty string.
		/// </summary>
		private void cParamFile_TextChanged(object sender, EventArgs e)
		{
			ButtonEdit cParam = sender as ButtonEdit;
			if (cParam == null)
				return;
			XmlNode xn = cParam.Tag as XmlNode;
			if (xn == null)
				return;

            xn.InnerText = cParam.Text;
            cParam.ToolTip = cParam.Text;
            if (xn.Attributes["SetEditor"] != null)
            {
                string sSetEditor = xn.Attributes["SetEditor"].Value;
                parentEditor.iInfo.dEditorData[sSetEditor] = cParam.Text;
                parentEditor.iInfo.SaveEditorData();
            }
            if (xn.Attributes["SetType"] != null)
            {
                xn.Attributes["SetType"].Value = System.IO.Path.GetExtension(cParam.Text).TrimStart('.');
            }
			DataChanged = true;
		}

		/// <summary>
		/// A date is written in the node's Format, with a long day-month-year tooltip in the
		/// current culture. An empty editor clears the node and any SetEditor value. Editor data is
		/// saved on every call, with or without SetEditor.
		/// </summary>
		private void cParamDate_ValueChanged(object sender, EventArgs e)
		{
			DevExpress.XtraEditors.DateEdit cParamDate = sender as DevExpress.XtraEditors.DateEdit;
			if (cParamDate == null)
				return;
			XmlNode xn = cParamDate.Tag as XmlNode;
			if (xn == null)
				return;

            if (cParamDate.EditValue is DateTime)
            {
                DateTime dt = (DateTime)cParamDate.EditValue;
                cParamDate.ToolTip = dt.ToString("dd MMMM yyyy");
                xn.InnerText = dt.ToString(parentEditor.GetAttr(xn, "Format"));

                if (xn.Attributes["SetEditor"] != null)
                {
                    string sSetEditor = xn.Attributes["SetEditor"].Value;
                    parentEditor.iInfo.dEditorData[sSetEditor] = xn.InnerText;
                }
            }
            else
            {
                xn.InnerText = "";
                cParamDate.ToolTip = "";

                if (xn.Attributes["SetEditor"] != null)
                {
                    string sSetEditor = xn.Attributes["SetEditor"].Value;
                    parentEditor.iInfo.dEditorData[sSetEditor] = "";
                }
            }
            parentEditor.iInfo.SaveEditorData();
            DataChanged = true;
		}
        		
		/// <summary>
		/// Matches the combo text against child names cut to iMaxComboLen, ignoring case, and sets
		/// Selected on every child, so each child needs that attribute. The tooltip shows the full
		/// name. CodeSelected and SetEditor get the matched Code, or an empty string when nothing
		/// matches; if two names share the same cut text, both are marked and the last Code wins.
		/// </summary>
		private void cParamSelect_SelectedValueChanged(object sender, EventArgs e)
		{
			xfcComboBox cSelect = sender as xfcComboBox;
			if (cSelect == null)
				return;
			XmlNode xn = cSelect.Tag as XmlNode;
			if (xn == null)
				return;
            cSelect.ToolTip = cSelect.Text;
            string sSelected = "";
			foreach (XmlNode xnList in xn.SelectNodes("Param"))
			{
				if (string.Compare(parentEditor.GetAttr(xnList, "Name", iMaxComboLen), cSelect.Text, true) == 0)
				{
					xnList.Attributes["Selected"].Value = "true";
                    cSelect.ToolTip = parentEditor.GetAttr(xnList, "Name");
                    sSelected = parentEditor.GetAttr(xnList, "Code");
				}
				else
				{
					xnList.Attributes["Selected"].Value = "false";
				}
			}
            if (xn.Attributes["CodeSelected"] != null)
            {
                xn.Attributes["CodeSelected"].Value = sSelected;
            }
            if (xn.Attributes["SetEditor"] != null)
            {
                string sSetEditor = xn.Attributes["SetEditor"].Value;
                parentEditor.iInfo.dEditorData[sSetEditor] = sSelected;
                parentEditor.iInfo.SaveEditorData();
            }
			DataChanged = true;
		}

        /// <summary>
        /// Stores the chosen item's value in the node: its SetID when present. Text without a
        /// selected item is stored as it is.
        /// </summary>
        private void cLinkSelect_SelectedValueChanged(object sender, EventArgs e)
        {
            xfcComboBox cSelect = sender as xfcComboBox;
            if (cSelect == null)
                return;
            XmlNode xn = cSelect.Tag as XmlNode;
            if (xn == null)
                return;
            LinkItem li = cSelect.SelectedItem as LinkItem;
            cSelect.ToolTip = cSelect.Text;
            if (li!=null)
            {
                xn.InnerText = li.GetValue();
            }
            else
            {
                xn.InnerText = cSelect.Text;
            }
            DataChanged = true;
        }

		/// <summary>
		/// Rebuilds the popup tree on every opening, sized to the editor's width and 200 pixels
		/// high. Each child Param whose Code matches TreeTemplate becomes a node, placed under the
		/// deepest existing node whose Code gives the same values for capture groups 1, 2 and so
		/// on. Codes that do not match are left out, and parents must come before their children in
		/// the document.
		/// </summary>
		private void pcTreeEdit_Popup(object sender, EventArgs e)
		{
			PopupContainerEdit cTree = sender as PopupContainerEdit;
			if(cTree==null || cTree.Properties.PopupControl == null || cTree.Properties.PopupControl.Controls.Count != 1)
			{
				return;
			}
			XtraTreeControl ptc = cTree.Properties.PopupControl.Controls[0] as XtraTreeControl;
			if(ptc == null)
			{
				return;
			}
			(sender as IPopupControl).PopupWindow.Width = cTree.Size.Width;
			(sender as IPopupControl).PopupWindow.Height = 200;

			ptc.treeList1.Nodes.Clear();

			XmlNode xn = cTree.Tag as XmlNode;
			if(xn == null)
			{
				return;
			}

            string sTreeTemplate = parentEditor.GetAttr(xn, "TreeTemplate");
            Regex r = new Regex(sTreeTemplate, RegexOptions.IgnoreCase);
            foreach (XmlNode xnList in xn.SelectNodes("Param"))
			{
                string sName = parentEditor.GetAttr(xnList, "Name");
				string sCode = parentEditor.GetAttr(xnList, "Code");
                Match m = r.Match(sCode);
                if (m.Success)
				{                    
                    TreeListNode node = null;
                    // Trace with template ^(\d\d)(\d\d)?$ and codes 01 then 0102. For 01 there are
                    // no root nodes yet, so it goes to the root. For 0102, group 1 gives 01 and
                    // matches the root node 01; group 2 finds no children there, so 0102 goes
                    // under 01.
                    for (int i = 1; i < m.Groups.Count; i++)
					{
						bool bFound = false;
                        foreach (TreeListNode child in (i == 1) ? ptc.treeList1.Nodes : node.Nodes)
						{
                            Match cm = r.Match(child.GetValue("tcCode").ToString());
                            if (cm.Success && cm.Groups[i.ToString()].Value == m.Groups[i.ToString()].Value)
							{
								node = child;
								bFound = true;
							    break;
							}
						}
                        if (!bFound || node == null)
						{
							break;
						}
					}

                    // node stays at the last level matched, or null for the root.
                    TreeListNode tln = ptc.treeList1.AppendNode(sName, node);
					tln.SetValue("tcCode", sCode);
					tln.SetValue("tcName", sName);
					if (string.Compare(parentEditor.GetAttr(xnList, "Selected"), "true", true) == 0)
					{
                        ptc.treeList1.FocusedNode = tln;
					}
				}
			}
		}

		/// <summary>
		/// Same marking as cParamSelect_SelectedValueChanged, but compared with full names, since
		/// the tree editor shows them uncut.
		/// </summary>
		private void pcTreeEdit_EditValueChanged(object sender, EventArgs e)
		{
			PopupContainerEdit cTree = sender as PopupContainerEdit;
			if (cTree == null)
				return;
			XmlNode xn = cTree.Tag as XmlNode;
			if (xn == null)
				return;

            cTree.ToolTip = cTree.Text;
            string sSelected = "";
            foreach (XmlNode xnList in xn.SelectNodes("Param"))
            {
                if (string.Compare(parentEditor.GetAttr(xnList, "Name"), cTree.Text, true) == 0)
                {
                    xnList.Attributes["Selected"].Value = "true";
                    cTree.ToolTip = parentEditor.GetAttr(xnList, "Name");
                    sSelected = parentEditor.GetAttr(xnList, "Code");
                }
                else
                {
                    xnList.Attributes["Selected"].Value = "false";
                }
            }
            if (xn.Attributes["CodeSelected"] != null)
            {
                xn.Attributes["CodeSelected"].Value = sSelected;
            }
            if (xn.Attributes["SetEditor"] != null)
            {
                string sSetEditor = xn.Attributes["SetEditor"].Value;
                parentEditor.iInfo.dEditorData[sSetEditor] = sSelected;
                parentEditor.iInfo.SaveEditorData();
            }
            DataChanged = true;
		}

		/// <summary>
		/// The Delete button clears the node's children and the edit value; the resulting
		/// EditValueChanged stores the emptied inner XML.
		/// </summary>
		private void pcEdit_ButtonClick(object sender, ButtonPressedEventArgs e)
		{
			if (e.Button.Kind == DevExpress.XtraEditors.Controls.ButtonPredefines.Delete)
			{
				XmlNode xn = (sender as PopupContainerEdit).Tag as XmlNode;
				if (xn != null)
				{
					xn.InnerXml = "";
				}
				(sender as PopupContainerEdit).EditValue = "";
			}
		}

        /// <summary>
        /// Stores the node's inner XML, not the display text, under SetEditor.
        /// </summary>
        private void pcListEdit_EditValueChanged(object sender, EventArgs e)
        {
            PopupContainerEdit cListEdit = sender as PopupContainerEdit;
            if (cListEdit == null)
                return;
            XmlNode xn = cListEdit.Tag as XmlNode;
            if (xn == null)
                return;
            if (xn.Attributes["SetEditor"] != null)
            {
                string sSetEditor = xn.Attributes["SetEditor"].Value;
                parentEditor.iInfo.dEditorData[sSetEditor] = xn.InnerXml;
                parentEditor.iInfo.SaveEditorData();
            }
            DataChanged = true;
        }

        /// <summary>
        /// Removes error icons from c and every descendant. It is used for sections that are
        /// unchecked or not chosen, so stale errors do not stay.
        /// </summary>
        private void ClearError(Control c)
        {
            if(c == null)
            {
                return;
            }
            dxErrorProvider1.SetError(c, "");
            foreach (Control c1 in c.Controls)
            {
                ClearError(c1);
            }
        }

        /// <summary>
        /// Checks every form that has a tab control and is not part of the template. It continues
        /// after failures so every bad field gets its icon. Only the first failing form is selected
        /// in the tree and receives the flag that lets lower levels switch page and scroll. Any
        /// exception ends the check with a message and returns false.
        /// </summary>
        private bool ValidateForms(List<string> lErrors)
        {
            bool bResult = true;
            try
            {
                foreach (XmlNode xnForm in parentEditor.xdEditor.SelectNodes("/MiniEditor/Forms/Form"))
                {
                    xfcTabControl tcForm = FindControlByTag(splitContainerControl1.Panel2, xnForm) as xfcTabControl;
                    if (tcForm == null)
                    {
                        continue;
                    }

                    bool bFormInTemplate = Utils.IsFormInTemplate(parentEditor, xnForm);
                    if (bFormInTemplate)
                    {
                        continue;
                    }

                    try
                    {
                        if (!ValidateForm(tcForm, (bResult == true), lErrors))
                        {
                            if (bResult)
                            {
                                SelectNode(tlForms.FindNodeByFieldValue("tlcID", tcForm.Name));
                            }
                            bResult = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new MiniEditorException("Ошибка при проверке формы " + parentEditor.GetAttr(xnForm, "Name"), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                string s = "";
                do
                {
                    s += ex.Message + "\n";
                    ex = ex.InnerException;
                }while(ex!=null);
                MessageBox.Show(s, "Ошибка при проверке", MessageBoxButtons.OK, MessageBoxIcon.Error);
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Validates each page, and selects the first page with an error when allowed. Like every
        /// level below, it passes the scroll flag on only while no error has been found, so just
        /// the first bad control is brought into view.
        /// </summary>
        private bool ValidateForm(xfcTabControl tcForm, bool bSetOnError, List<string> lErrors)
        {
            bool bResult = true;
            foreach (xfcTabPage tpPage in tcForm.TabPages)
            {
                try
                {
                    if (!ValidatePage(tpPage, bResult == true && bSetOnError, lErrors))
                    {
                        if (bResult)
                        {
                            if (bSetOnError)
                            {
                                tcForm.SelectedTabPage = tpPage;
                            }
                        }
                        bResult = false;
                    }
                }
                catch (Exception ex)
                {
                    throw new MiniEditorException("Ошибка при проверке страницы " + tpPage.Text, ex);
                }
            }
            return bResult;
        }

        /// <summary>
        /// Stops before the last row, the spare row FillPage adds after the groups.
        /// </summary>
        private bool ValidatePage(xfcTabPage tpPage, bool bSetOnError, List<string> lErrors)
        {
            bool bResult = true;
            foreach (Control c1 in tpPage.Controls)
            {
                TableLayoutPanel2 tlPage = c1 as TableLayoutPanel2;
                if (tlPage == null)
                {
                    continue;
                }
                for (int i = 0; i < tlPage.RowCount - 1; i++)
                {
                    xfcGroup gGroup = tlPage.GetControlFromPosition(0, i) as xfcGroup;
                    if (gGroup == null)
                    {
                        continue;
                    }
                    try
                    {
                        if (!ValidateGroup(gGroup, tlPage, bResult == true && bSetOnError, lErrors))
                        {
                            bResult = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new MiniEditorException("Ошибка при проверке группы " + gGroup.Text, ex);
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Unchecked groups are not checked, and their errors are cleared. Checked groups are
        /// validated by kind: Simple checks its section, Alt only the chosen panel, Table every
        /// grid cell, and plain Multi every block.
        /// </summary>
        private bool ValidateGroup(xfcGroup gGroup, TableLayoutPanel2 tlPage, bool bSetOnError, List<string> lErrors)
        {
            bool bResult = true;
            XmlNode xnGroup = gGroup.Tag as XmlNode;
            foreach (Control c in gGroup.Controls)
            {
                TableLayoutPanel2 tlGroup = c as TableLayoutPanel2;
                if (tlGroup == null)
                {
                    continue;
                }
                xfcCheckBox cbEnabled = tlGroup.GetControlFromPosition(0, 0) as xfcCheckBox;
                if (cbEnabled.Checked)
                {                    
                    switch (xnGroup.Name)
                    {
                        case "Simple":
                            TableLayoutPanel2 tlSection = tlGroup.GetControlFromPosition(0, 1) as TableLayoutPanel2;
                            if(!ValidateControls(tlSection, tlPage, bResult == true && bSetOnError, lErrors))
                            {
                                bResult = false;
                            }
                            break;
                        case "Alt":
                            TableLayoutPanel2 tlSections = tlGroup.GetControlFromPosition(0, 1) as TableLayoutPanel2;
                            // Index 0 is the radio group, added first, so panels start at 1;
                            // panels not chosen lose their errors.
                            for (int i = 1; i < tlSections.Controls.Count; i++)
                            {
                                Panel pChild = tlSections.Controls[i] as Panel;
                                if (pChild == null)
                                {
                                    continue;
                                }
                                XmlNode xnChild = pChild.Tag as XmlNode;
                                if (xnChild == null)
                                {
                                    continue;
                                }
                                if(string.Compare(parentEditor.GetAttr(xnChild, "Selected"), "true", true) != 0)
                                {
                                    ClearError(pChild);
                                    continue;
                                }       
                                TableLayoutPanel2 tlAlt = pChild.Controls[0] as TableLayoutPanel2;
                                if (!ValidateControls(tlAlt, tlPage, bResult == true && bSetOnError, lErrors))
                                {
                                    bResult = false;
                                }
                            }
                            break;
                        case "Multi":
							if (string.Compare(parentEditor.GetAttr(xnGroup, "Type"), "Table", true) == 0)
							{
                                DevExpress.XtraGrid.GridControl gc1 = tlGroup.GetControlFromPosition(0, 1) as DevExpress.XtraGrid.GridControl;
                                DataTableWithTags dtf = gc1.DataSource as DataTableWithTags;
                                int iRow = -1;
                                // Each row is paired with its Section by gcSetNumber, and each
                                // column from 1 on with the next child node. Failures show as cell
                                // errors, and the first bad row gets focus when allowed; nothing
                                // is added to lErrors.
                                foreach (DataRow dr in dtf.Rows)
                                {
                                    iRow++;
                                    XmlNode xnnew = xnGroup.SelectSingleNode(string.Format("Section[@SetNumber='{0}']", dr["gcSetNumber"]));
                                    XmlNode xnChild = xnnew.FirstChild;
                                    for (int i = 1; i < dtf.Rows[dtf.Rows.Count - 1].ItemArray.Length; i++)
                                    {
                                        if (!Utils.CheckRegex(parentEditor, xnChild, dr[i].ToString(), false))
                                        {
                                            dr.SetColumnError(i, parentEditor.GetAttr(xnChild, "ErrorText"));
                                            if (bResult)
                                            {
                                                if (bSetOnError)
                                                {
                                                    tlPage.ScrollControlIntoView(gc1);
                                                    ((GridView)gc1.MainView).FocusedRowHandle = ((GridView)gc1.MainView).GetRowHandle(iRow);                                                        
                                                }
                                            }
                                            bResult = false;
                                        }
                                        else
                                        {
                                            dr.SetColumnError(i, "");
                                        }
                                        xnChild = xnChild.NextSibling;
                                    }
                                }
							}
                            else
                            {
                                TableLayoutPanel2 tlSectionsMulti = tlGroup.GetControlFromPosition(0, 1) as TableLayoutPanel2;
                                // Each block keeps its controls in the panel at (0, 1), whose
                                // first control is the two-column layout.
                                for (int irow = 0; irow < tlSectionsMulti.RowCount; irow++)
                                {
                                    TableLayoutPanel2 tlSectionMulti = tlSectionsMulti.GetControlFromPosition(0, irow) as TableLayoutPanel2;
                                    if (tlSectionMulti == null)
                                    {
                                        continue;
                                    }
                                    Panel pMulti = tlSectionMulti.GetControlFromPosition(0, 1) as Panel;
                                    TableLayoutPanel2 tlMulti = pMulti.Controls[0] as TableLayoutPanel2;
                                    if (!ValidateControls(tlMulti, tlPage, bResult == true && bSetOnError, lErrors))
                                    {
                                        bResult = false;
                                    }
                                }
                            }
                            break;
                        default:
                            throw new ArgumentException("Неверный параметр " + xnGroup.Name);
                    }                    
                }
                else
                {
                    ClearError(tlGroup.GetControlFromPosition(0, 1));
                }
            }
            return bResult;
        }

        /// <summary>
        /// Clears the control's error, then checks its text with Utils.CheckRegex, telling it
        /// whether the control is a memo. A failure sets the icon and, when a list is given, adds
        /// an entry naming the element and its enclosing Page. A valid ParamFile must also name an
        /// existing file when not empty. A valid ParamSelectList has its chosen list item checked,
        /// and fails with a warning icon. An exception, for example from a bad pattern, fails the
        /// control with a message naming the RegEx attribute.
        /// </summary>
        private bool ValidateControl(Control c, TableLayoutPanel2 tlPage, bool bSetOnError, List<string> lErrors)
        {
            dxErrorProvider1.SetError(c, "");
            XmlNode xn = c.Tag as XmlNode;
            if (xn == null)
                return true;            
            // An address group has no value of its own, so its inner layout is checked instead.
            if (xn.Name == "ParamAddress" && c is xfcGroup)
            {
                xfcGroup gGroup = c as xfcGroup;
                TableLayoutPanel2 tlGroup = gGroup.Controls[0] as TableLayoutPanel2;
                return ValidateControls(tlGroup, tlPage, bSetOnError, lErrors);
            }
            try
            {
                bool bResult = true;
                if (!Utils.CheckRegex(parentEditor, xn, c.Text, c is MemoEdit))
                {
                    if (bResult)
                    {
                        if (bSetOnError)
                        {
                            tlPage.ScrollControlIntoView(c);
                        }
                    }
                    bResult = false;
                    dxErrorProvider1.SetError(c, parentEditor.GetErrorText(xn));
					if(lErrors!=null)
                    {
                        string sName = xn.Attributes["Name"].Value;
                        XmlNode xnPage = xn;
                        // Walks up to the enclosing Page for its Name; with no Page, the page name
                        // stays empty.
                        while(xnPage != null && xnPage.LocalName != "Page")
                        {
                            xnPage = xnPage.ParentNode;
                        }
                        string sPageName = "";
                        if(xnPage!=null)
                        {
                            sPageName = xnPage.Attributes["Name"].Value;
                        }
                        lErrors.Add(string.Format("Ошибка при проверке элемента '{0}' на форме '{1}': {2}", 
                                       sName, sPageName, parentEditor.GetErrorText(xn)));
                    }
                }
                else
                {
                    if (xn.Name == "ParamFile")
                    {
                        if (!string.IsNullOrEmpty(c.Text) && !File.Exists(c.Text))
                        {
                            if (bResult)
                            {
                                if (bSetOnError)
                                {
                                    tlPage.ScrollControlIntoView(c);
                                }
                            }
                            bResult = false;
                            dxErrorProvider1.SetError(c, "Файл не существует!");
                            if (lErrors != null)
                            {
                                string sName = xn.Attributes["Name"].Value;
                                XmlNode xnPage = xn;
                                while (xnPage != null && xnPage.LocalName != "Page")
                                {
                                    xnPage = xnPage.ParentNode;
                                }
                                string sPageName = "";
                                if (xnPage != null)
                                {
                                    sPageName = xnPage.Attributes["Name"].Value;
                                }
                                lErrors.Add(string.Format("Ошибка при проверке элемента '{0}' на форме '{1}': Файл не существует!",
                                               sName, sPageName));
                            }
                        }
                    }
                    if (xn.Name == "ParamSelectList")
                    {
                        // The chosen entry is looked up by the id of the first Item child, among
                        // the Items of the List named by ListName, and checked by
                        // Utils.ValidateXML. Its errors go only into the warning tooltip.
                        string SelectListID = parentEditor.GetAttr(xn.SelectSingleNode("Item"), "id");
                        string ListName = parentEditor.GetAttr(xn, "ListName");
                        if (!string.IsNullOrEmpty(SelectListID))
                        {
                            XmlNode xnListItem = parentEditor.xdEditor.SelectSingleNode("/MiniEditor/Lists/List[@Name='"
                                + ListName + "']/Items/Item[@id='" + SelectListID + "']");
                            List<string> lErrors2 = new List<string>();
                            if (!Utils.ValidateXML(parentEditor, xnListItem, lErrors2))
                            {
                                if (bResult)
                                {
                                    if (bSetOnError)
                                    {
                                        tlPage.ScrollControlIntoView(c);
                                    }
                                }
                                bResult = false;
                                string errors = "";
                                foreach (string s in lErrors2)
                                {
                                    errors += s + "\n";
                                }
                                dxErrorProvider1.SetError(c, "Выбрано неправильное значение:\n" + errors, DevExpress.XtraEditors.DXErrorProvider.ErrorType.Warning);
                            }
                        }
                    }
                }
                return bResult;
            }
            catch (Exception ex)
            {
                string sRegEx = parentEditor.GetAttr(xn, "RegEx");
                string serror = "Не удалось проверить значение '" + c.Text + "' по шаблону '" + sRegEx + "': " + ex.Message;
                dxErrorProvider1.SetError(c, serror);
                if (lErrors != null)
                {
                    lErrors.Add(serror);
                }
                return false;
            }
        }

        /// <summary>
        /// Checks the control in column 1 of each row, where editors sit; labels in column 0 and
        /// empty rows are skipped. Errors are wrapped with the control being checked.
        /// </summary>
        internal bool ValidateControls(TableLayoutPanel2 tlControls, TableLayoutPanel2 tlPage, bool bSetOnError, List<string> lErrors)
        {
            Control c = null;
            try
            {
                bool bResult = true;
                for (int i = 0; i < tlControls.RowCount; i++)
                {
                    c = tlControls.GetControlFromPosition(1, i);
                    if (c == null)
                    {
                        continue;
                    }
                    if (!ValidateControl(c, tlPage, bResult == true && bSetOnError, lErrors))
                    {
                        bResult = false;
                    }
                }
                return bResult;
            }
            catch (Exception ex)
            {
                throw new MiniEditorException("Ошибка при проверке элемента " + c, ex);
            }
        }		

        /// <summary>
        /// Validates without an error list and closes with OK only when all forms pass. Closing
        /// then saves the last-saved copy if anything changed.
        /// </summary>
        private void btCreate_Click(object sender, EventArgs e)
        {
            if (!ValidateForms(null))
                return;
            DialogResult = DialogResult.OK;
            Close();
        }
		#endregion

        /// <summary>
        /// Suggests a name made of Editor_, the registration code, an exclamation mark, the
        /// document code, an underscore and a yyyyMMddHHmmss timestamp. The first filter shows only
        /// files with that prefix for the current codes.
        /// </summary>
        private void btSave_Click(object sender, EventArgs e)
        {
            SaveFileDialog sfDialog = new SaveFileDialog();
            sfDialog.AddExtension = true;
            sfDialog.DefaultExt = "xml";
            sfDialog.FileName = string.Format("Editor_{0}!{1}_{2:yyyyMMddHHmmss}.xml",
                parentEditor.iInfo.sRegCode, parentEditor.iInfo.sDocCode, DateTime.Now);
            sfDialog.Filter = string.Format("Сохраненные файлы|Editor_{0}!{1}_*.xml"+
                "|XML-файлы (*.xml)|*.xml|Все файлы (*.*)|*.*", 
                parentEditor.iInfo.sRegCode, parentEditor.iInfo.sDocCode);
            if(sfDialog.ShowDialog() == DialogResult.OK)
            {
                parentEditor.SaveEditorFile(sfDialog.FileName);
            }
        }

        /// <summary>
        /// Loads a saved file only after it passes Regulation.xsd, passing the file's folder to
        /// LoadEditorFile. The form is rebuilt only when loading succeeds.
        /// </summary>
        private void btRestore_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofDialog = new OpenFileDialog();
            ofDialog.AddExtension = true;
            ofDialog.DefaultExt = "xml";
            ofDialog.Filter = string.Format("Сохраненные файлы|Editor_{0}!{1}_*.xml" +
                "|XML-файлы (*.xml)|*.xml|Все файлы (*.*)|*.*",
                parentEditor.iInfo.sRegCode, parentEditor.iInfo.sDocCode);
            if (ofDialog.ShowDialog() == DialogResult.OK)
            {
                List<string> lErrors;
                if (!parentEditor.ValidateXML(ofDialog.FileName, parentEditor.sRootPath + "\\Regulations\\Regulation.xsd", 
                    out lErrors, true))
                {
                    string meserr = string.Format("Файл {0} не соответствует xml-схеме:\n", ofDialog.FileName);
					foreach (string ss in lErrors)
					{
						meserr += ss + "\n";
					}
                    MessageBox.Show(meserr, "Ошибка при загрузке файла!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                using (FileStream fs = new FileStream(ofDialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (parentEditor.LoadEditorFile(fs, Path.GetDirectoryName(ofDialog.FileName), MessageBoxError, MessageBoxWarning))
                    {
                        CreateForm(false);
                    }
                }
            }
        }

        /// <summary>
        /// Restores the stored last copy after a confirmation. A copy that fails the schema check
        /// is closed and deleted, and the button is disabled.
        /// </summary>
        private void bRestoreLast_Click(object sender, EventArgs e)
        {
            using (Stream lastsavedfile = parentEditor.GetLastSavedFile(false))
            {
                if (lastsavedfile != null)
                {
                    if (MessageBox.Show("Восстановить последний вариант заполнения?", "Подтвердите восстановление",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                }
                else
                    return;
                List<string> lErrors;
                if (!parentEditor.ValidateXML(lastsavedfile, parentEditor.sRootPath + "\\Regulations\\Regulation.xsd", 
                    out lErrors, true))
                {
                    lastsavedfile.Close();
                    parentEditor.DeleteLastSavedFile();
                    btRestoreLast.Enabled = false;
                    string meserr = "Последний вариант заполнения не соответствует xml-схеме:\n";
                    foreach (string ss in lErrors)
                    {
                        meserr += ss + "\n";
                    }
                    MessageBox.Show(meserr, "Ошибка при загрузке файла!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // Schema validation read the stream, so it is rewound before loading.
                lastsavedfile.Seek(0, SeekOrigin.Begin);
                if (parentEditor.LoadEditorFile(lastsavedfile, null, MessageBoxError, MessageBoxWarning))
                {
                    CreateForm(false);
                }
            }
        }

		#region Инициализаия производится здесь:
		/// <summary>
		/// Designer layout. The bottom row holds, left to right, restore-last, save, open, draft,
		/// print and the main button. The tree has a hidden tlcID column holding each form's
		/// Code_ID key and a visible text column.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.panelControl1 = new xfcPanel();
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.btCreate = new xfcButton();
			this.btPrint = new xfcButton();
			this.btDraft = new xfcButton();
			this.btRestore = new xfcButton();
			this.btSave = new xfcButton();
			this.btRestoreLast = new xfcButton();
			this.splitContainerControl1 = new xfcSplitContainer();
			this.tlForms = new xfcTree();
			this.tlcID = new DevExpress.XtraTreeList.Columns.TreeListColumn();
			this.tlcText = new DevExpress.XtraTreeList.Columns.TreeListColumn();
			this.dxErrorProvider1 = new DevExpress.XtraEditors.DXErrorProvider.DXErrorProvider(this.components);
			this.toolTipController1 = new DevExpress.Utils.ToolTipController(this.components);
			this.barDockControlTop = new DevExpress.XtraBars.BarDockControl();
			this.barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
			this.barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
			this.barDockControlRight = new DevExpress.XtraBars.BarDockControl();
			this.popupMenu1 = new DevExpress.XtraBars.PopupMenu(this.components);
			this.menuFormAdd = new DevExpress.XtraBars.BarButtonItem();
			this.menuFormDelete = new DevExpress.XtraBars.BarButtonItem();
			this.barManager1 = new DevExpress.XtraBars.BarManager(this.components);
			this.barSubItem1 = new DevExpress.XtraBars.BarSubItem();
			((System.ComponentModel.ISupportInitialize)(this.panelControl1)).BeginInit();
			this.panelControl1.SuspendLayout();
			this.tableLayoutPanel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1)).BeginInit();
			this.splitContainerControl1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.tlForms)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.dxErrorProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.popupMenu1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.barManager1)).BeginInit();
			this.SuspendLayout();
			// 
			// panelControl1
			// 
			this.panelControl1.Controls.Add(this.tableLayoutPanel1);
			this.panelControl1.Controls.Add(this.splitContainerControl1);
			this.panelControl1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelControl1.Location = new System.Drawing.Point(0, 0);
			this.panelControl1.Name = "panelControl1";
			this.panelControl1.Size = new System.Drawing.Size(684, 464);
			this.panelControl1.TabIndex = 3;
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.tableLayoutPanel1.ColumnCount = 6;
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel1.Controls.Add(this.btCreate, 5, 0);
			this.tableLayoutPanel1.Controls.Add(this.btPrint, 4, 0);
			this.tableLayoutPanel1.Controls.Add(this.btDraft, 3, 0);
			this.tableLayoutPanel1.Controls.Add(this.btRestore, 2, 0);
			this.tableLayoutPanel1.Controls.Add(this.btSave, 1, 0);
			this.tableLayoutPanel1.Controls.Add(this.btRestoreLast, 0, 0);
			this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 429);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.RowCount = 1;
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel1.Size = new System.Drawing.Size(684, 30);
			this.tableLayoutPanel1.TabIndex = 1;
			// 
			// btCreate
			// 
			this.btCreate.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.btCreate.Location = new System.Drawing.Point(444, 4);
			this.btCreate.Name = "btCreate";
			this.btCreate.Size = new System.Drawing.Size(237, 23);
			this.btCreate.TabIndex = 4;
			this.btCreate.Text = "Сформировать пакет";
			this.btCreate.Click += new System.EventHandler(this.btCreate_Click);
			// 
			// btPrint
			// 
			this.btPrint.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btPrint.Location = new System.Drawing.Point(363, 4);
			this.btPrint.Name = "btPrint";
			this.btPrint.Size = new System.Drawing.Size(75, 23);
			this.btPrint.TabIndex = 3;
			this.btPrint.Text = "Печать";
			this.btPrint.Click += new System.EventHandler(this.btPrint_Click);
			// 
			// btDraft
			// 
			this.btDraft.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btDraft.Location = new System.Drawing.Point(282, 4);
			this.btDraft.Name = "btDraft";
			this.btDraft.Size = new System.Drawing.Size(75, 23);
			this.btDraft.TabIndex = 3;
			this.btDraft.Text = "Чертеж";
			this.btDraft.Click += new System.EventHandler(this.btDraft_Click);
			// 
			// btRestore
			// 
			this.btRestore.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btRestore.Location = new System.Drawing.Point(201, 4);
			this.btRestore.Name = "btRestore";
			this.btRestore.Size = new System.Drawing.Size(75, 23);
			this.btRestore.TabIndex = 2;
			this.btRestore.Text = "Открыть";
			this.btRestore.Click += new System.EventHandler(this.btRestore_Click);
			// 
			// btSave
			// 
			this.btSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btSave.Location = new System.Drawing.Point(96, 4);
			this.btSave.Name = "btSave";
			this.btSave.Size = new System.Drawing.Size(99, 23);
			this.btSave.TabIndex = 1;
			this.btSave.Text = "Сохранить как...";
			this.btSave.Click += new System.EventHandler(this.btSave_Click);
			// 
			// btRestoreLast
			// 
			this.btRestoreLast.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btRestoreLast.Location = new System.Drawing.Point(3, 4);
			this.btRestoreLast.Name = "btRestoreLast";
			this.btRestoreLast.Size = new System.Drawing.Size(87, 23);
			this.btRestoreLast.TabIndex = 0;
			this.btRestoreLast.Text = "Восстановить";
			this.btRestoreLast.Click += new System.EventHandler(this.bRestoreLast_Click);
			// 
			// splitContainerControl1
			// 
			this.splitContainerControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.splitContainerControl1.Location = new System.Drawing.Point(0, 0);
			this.splitContainerControl1.Name = "splitContainerControl1";
			this.splitContainerControl1.Panel1.Controls.Add(this.tlForms);
			this.splitContainerControl1.Panel1.Text = "Panel1";
			this.splitContainerControl1.Panel2.Text = "Panel2";
			this.splitContainerControl1.Size = new System.Drawing.Size(684, 423);
			this.splitContainerControl1.SplitterPosition = 173;
			this.splitContainerControl1.TabIndex = 0;
			this.splitContainerControl1.Text = "splitContainerControl1";
			// 
			// tlForms
			// 
			this.tlForms.Columns.AddRange(new DevExpress.XtraTreeList.Columns.TreeListColumn[] {
			this.tlcID,
			this.tlcText});
			this.tlForms.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tlForms.Location = new System.Drawing.Point(0, 0);
			this.tlForms.Name = "tlForms";
			this.tlForms.OptionsBehavior.Editable = false;
			this.tlForms.OptionsSelection.EnableAppearanceFocusedCell = false;
			this.tlForms.OptionsView.ShowHorzLines = false;
			this.tlForms.OptionsView.ShowIndicator = false;
			this.tlForms.OptionsView.ShowVertLines = false;
			this.tlForms.Size = new System.Drawing.Size(173, 423);
			this.tlForms.TabIndex = 0;
			this.tlForms.NodeCellStyle += new DevExpress.XtraTreeList.GetCustomNodeCellStyleEventHandler(this.tlForms_NodeCellStyle);
			this.tlForms.MouseUp += new System.Windows.Forms.MouseEventHandler(this.tlForms_MouseUp);
			this.tlForms.FocusedNodeChanged += new DevExpress.XtraTreeList.FocusedNodeChangedEventHandler(this.tlForms_FocusedNodeChanged);
			// 
			// tlcID
			// 
			this.tlcID.Caption = "ID";
			this.tlcID.FieldName = "tlcID";
			this.tlcID.Name = "tlcID";
			this.tlcID.OptionsColumn.AllowEdit = false;
			this.tlcID.OptionsColumn.AllowMove = false;
			this.tlcID.OptionsColumn.AllowSort = false;
			this.tlcID.OptionsColumn.ReadOnly = true;
			this.tlcID.OptionsColumn.ShowInCustomizationForm = false;
			// 
			// tlcText
			// 
			this.tlcText.Caption = "Формы";
			this.tlcText.FieldName = "Формы";
			this.tlcText.Name = "tlcText";
			this.tlcText.OptionsColumn.AllowEdit = false;
			this.tlcText.OptionsColumn.AllowMove = false;
			this.tlcText.OptionsColumn.AllowSort = false;
			this.tlcText.OptionsColumn.ReadOnly = true;
			this.tlcText.OptionsColumn.ShowInCustomizationForm = false;
			this.tlcText.UnboundType = DevExpress.XtraTreeList.Data.UnboundColumnType.String;
			this.tlcText.Visible = true;
			this.tlcText.VisibleIndex = 0;
			// 
			// dxErrorProvider1
			// 
			this.dxErrorProvider1.ContainerControl = this;
			// 
			// toolTipController1
			// 
			this.toolTipController1.AutoPopDelay = 60000;
			this.toolTipController1.Rounded = true;
			this.toolTipController1.ShowBeak = true;
			this.toolTipController1.ToolTipType = DevExpress.Utils.ToolTipType.SuperTip;
			// 
			// popupMenu1
			// 
			this.popupMenu1.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
			new DevExpress.XtraBars.LinkPersistInfo(this.menuFormAdd),
			new DevExpress.XtraBars.LinkPersistInfo(this.menuFormDelete)});
			this.popupMenu1.Manager = this.barManager1;
			this.popupMenu1.Name = "popupMenu1";
			// 
			// menuFormAdd
			// 
			this.menuFormAdd.Caption = "Добавить форму";
			this.menuFormAdd.Id = 0;
			this.menuFormAdd.Name = "menuFormAdd";
			this.menuFormAdd.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.menuFormAdd_ItemClick);
			// 
			// menuFormDelete
			// 
			this.menuFormDelete.Caption = "Удалить форму";
			this.menuFormDelete.Id = 1;
			this.menuFormDelete.Name = "menuFormDelete";
			this.menuFormDelete.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.menuFormDelete_ItemClick);
			// 
			// barManager1
			// 
			this.barManager1.DockControls.Add(this.barDockControlTop);
			this.barManager1.DockControls.Add(this.barDockControlBottom);
			this.barManager1.DockControls.Add(this.barDockControlLeft);
			this.barManager1.DockControls.Add(this.barDockControlRight);
			this.barManager1.Form = this;
			this.barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] {
			this.menuFormAdd,
			this.menuFormDelete,
			this.barSubItem1});
			this.barManager1.MaxItemId = 4;
			// 
			// barSubItem1
			// 
			this.barSubItem1.Caption = "barSubItem1";
			this.barSubItem1.Id = 2;
			this.barSubItem1.Name = "barSubItem1";
			// 
			// MiniEditorUI
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(684, 464);
			this.Controls.Add(this.panelControl1);
			this.Controls.Add(this.barDockControlLeft);
			this.Controls.Add(this.barDockControlRight);
			this.Controls.Add(this.barDockControlBottom);
			this.Controls.Add(this.barDockControlTop);
			this.MinimumSize = new System.Drawing.Size(645, 418);
			this.Name = "MiniEditorUI_Forms";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Редактор";
			this.Load += new System.EventHandler(this.MiniEditorUI_Forms_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CMiniEditor_FormClosing);
			((System.ComponentModel.ISupportInitialize)(this.panelControl1)).EndInit();
			this.panelControl1.ResumeLayout(false);
			this.tableLayoutPanel1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1)).EndInit();
			this.splitContainerControl1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.tlForms)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.dxErrorProvider1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.popupMenu1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.barManager1)).EndInit();
			this.ResumeLayout(false);
		}
        #endregion

        /// <summary>
        /// Restores the stored window size, and the stored position when there is one.
        /// </summary>
        private void MiniEditorUI_Forms_Load(object sender, EventArgs e)
        {
            Size = Properties.Settings.Default.EditorSize;
            if (!Properties.Settings.Default.EditorPosition.IsEmpty)
                Location = Properties.Settings.Default.EditorPosition;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Runs only when data changed. With partial save enabled and the dialog not closing with
        /// OK, Yes saves and turns the result into OK so ShowUI returns true, No closes without
        /// saving, and Cancel keeps the dialog open. In every other case the document is saved.
        /// Saving writes the whole document, indented, to the last-saved stream that restore-last
        /// reads. Size and position are kept only in the normal window state.
        /// </summary>
        private void CMiniEditor_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (DataChanged)
            {
                bool bSave = true;
                if (parentEditor.EnablePartialSave && DialogResult != DialogResult.OK)
                {
                    DialogResult result = MessageBox.Show("Сохранить изменения?", "Подтвердите", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes)
                    {
                        DialogResult = DialogResult.OK;
                        bSave = true;
                    }
                    else if (result == DialogResult.No)
                    {
                        bSave = false;
                    }
                    else
                    {
                        e.Cancel = true;
                        return;
                    }
                }

                if (bSave)
                {
                    using (Stream stream = parentEditor.GetLastSavedFile(true))
                    using (XmlTextWriterEE xmlTW = new XmlTextWriterEE(stream, null))
                    {
                        xmlTW.Formatting = Formatting.Indented;
                        parentEditor.xdEditor.Save(xmlTW);
                        xmlTW.Close();
                    }
                }
            }
            if (WindowState == FormWindowState.Normal)
            {
                // A size with zero area is not stored.
                if (this.Size.Height * this.Size.Width != 0)
                    Properties.Settings.Default.EditorSize = Size;
                if (!Location.IsEmpty)
                {
                    Properties.Settings.Default.EditorPosition = Location;
                }
                Properties.Settings.Default.Save();
            }
        }
		
		/// <summary>
		/// Right-click menu for a form node. Add is offered while the number of selected siblings
		/// with the same Code and ParentID is below MaxOcc, where "*" means no limit. Delete is
		/// offered for a selected form while that count exceeds MinOcc. Neither is offered when the
		/// parent form is part of the template. MinOcc and MaxOcc must be integers, or "*" for
		/// MaxOcc.
		/// </summary>
		private void tlForms_MouseUp(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				TreeListHitInfo info = tlForms.CalcHitInfo(e.Location);
                bool bShowSub = false, bShowSelf = false, bShowCopy = false;
                if (info.Node != null)
                {
                    XmlNode xnGroup = info.Node.Tag as XmlNode;
                    if (xnGroup == null)
                        return;
                    string Code = parentEditor.GetAttr(xnGroup, "Code");
                    string ID = parentEditor.GetAttr(xnGroup, "ID");
                    string FullCode = Code + "_" + ID;
                    string Selected = parentEditor.GetAttr(xnGroup, "Selected");
                    string ParentID = parentEditor.GetAttr(xnGroup, "ParentID");
                    int index = ParentID.IndexOf('_');
                    bool bFormInTemplate = false;
                    if (index > 0)
                    {
                        string pcode = ParentID.Substring(0, index);
                        string pid = ParentID.Substring(index + 1);
                        XmlNode xnParent = parentEditor.xdEditor.SelectSingleNode("/MiniEditor/Forms/Form[@Code='" + pcode + "' and @ID='" + pid + "']");
                        bFormInTemplate = Utils.IsFormInTemplate(parentEditor, xnParent);
                    }
                    // For an unselected form the add item uses its create caption; otherwise it
                    // uses its repeat caption.
                    bShowCopy = string.Compare(Selected, "false", true) == 0;
                    string sMinOcc = parentEditor.GetAttr(xnGroup, "MinOcc");
                    string sMaxOcc = parentEditor.GetAttr(xnGroup, "MaxOcc");
                    if (sMaxOcc == "*")
                    {
                        sMaxOcc = "-1";
                    }
                    int imin = int.Parse(sMinOcc);
                    int imax = int.Parse(sMaxOcc);
                    int i = parentEditor.xdEditor.SelectNodes(
                        "/MiniEditor/Forms/Form[@Code='" + Code + "' and @ParentID='" + ParentID + "' and not(@Selected='false')]").Count;
                    // For example, with MinOcc 1, MaxOcc "*" and two selected siblings, Add and
                    // Delete both show; with one sibling, Delete is hidden.
                    bShowSub = !bFormInTemplate && (i < imax || imax == -1);
                    bShowSelf = !bFormInTemplate && (string.Compare(Selected, "false", true) != 0) && i > imin;
                }
                if (bShowSub || bShowSelf)
                {
                    SelectNode(info.Node);
                    menuFormAdd.Caption = bShowCopy ? "Создать форму" : "Повторить форму";
                    menuFormAdd.Visibility = bShowSub ? DevExpress.XtraBars.BarItemVisibility.Always : DevExpress.XtraBars.BarItemVisibility.Never;
                    menuFormDelete.Visibility = bShowSelf ? DevExpress.XtraBars.BarItemVisibility.Always : DevExpress.XtraBars.BarItemVisibility.Never;
					popupMenu1.ShowPopup(Control.MousePosition);
                }
			}
		}

        /// <summary>
        /// Follows the last child form, then that form's last child, and so on. A with children A1
        /// and A2, where A2 has A2a, gives A2a. A copy inserted after that node lands after the
        /// whole subtree, so parents keep preceding their children.
        /// </summary>
        private XmlNode GetLastSubForm(XmlNode xnForm)
        {
            XmlNode xnParent = xnForm.ParentNode;
            XmlNodeList xnl = xnParent.SelectNodes("Form[@ParentID='" + xnForm.Attributes["Code"].Value + "_" + xnForm.Attributes["ID"].Value + "']");
            if (xnl.Count == 0)
            {
                return xnForm;
            }
            else
            {
                return GetLastSubForm(xnl[xnl.Count - 1]);
            }
        }

		/// <summary>
		/// Copies a form and, recursively, all its child forms. The copy gets a fresh GUID ID, the
		/// given ParentID and, when made from a template, Selected="true". Its controls are built
		/// first; it then goes into the document after the original's last descendant. Its tree
		/// node is moved right after the original among the siblings, and its tab control is
		/// hidden. Child forms are copied under the new Code_ID and keep their own Selected.
		/// Returns the new tree node.
		/// </summary>
		private TreeListNode CloneForm(XmlNode xnForm, string sNewParentID, bool bFromTemplate)
		{
			XmlNode xnClone = xnForm.Clone();
            xnClone.Attributes["ID"].Value = Guid.NewGuid().ToString();
            xnClone.Attributes["ParentID"].Value = sNewParentID;
            if (bFromTemplate && xnClone.Attributes["Selected"] != null)
            {
                xnClone.Attributes["Selected"].Value = "true";
            }

            Utils.ClearIDs(xnClone);
            xfcTabControl xtc = FillForm(xnClone, splitContainerControl1.Panel2);
			XmlNode xnLastChild = GetLastSubForm(xnForm);
			xnForm.ParentNode.InsertAfter(xnClone, xnLastChild);

            TreeListNode tlOldForm = tlForms.FindNodeByFieldValue("tlcID", xnForm.Attributes["Code"].Value + "_" + xnForm.Attributes["ID"].Value);
            TreeListNode tlNewForm = tlForms.FindNodeByFieldValue("tlcID", xnClone.Attributes["Code"].Value + "_" + xnClone.Attributes["ID"].Value);
            if(tlOldForm!=null)
            {
                if (tlOldForm.ParentNode != null)
                {
                    tlForms.SetNodeIndex(tlNewForm, tlOldForm.ParentNode.Nodes.IndexOf(tlOldForm) + 1);
                }
                else
                {
                    tlForms.SetNodeIndex(tlNewForm, tlForms.Nodes.IndexOf(tlOldForm) + 1);
                }
            }
			
			if (xtc != null)
			{
				xtc.Visible = false;
			}

            foreach (XmlNode xnSubForm in parentEditor.xdEditor.SelectNodes(
                "/MiniEditor/Forms/Form[@ParentID='" + xnForm.Attributes["Code"].Value + "_" + xnForm.Attributes["ID"].Value + "']"))
            {
                CloneForm(xnSubForm, xnClone.Attributes["Code"].Value + "_" + xnClone.Attributes["ID"].Value, false);
            }

            return tlNewForm;
		}

        /// <summary>
        /// Deletes child forms first, then this form's tree node, its tab control found by the
        /// Code_ID key, and its node.
        /// </summary>
        private void DeleteForm(XmlNode xnForm)
        {
            string FullCode = string.Format("{0}_{1}", xnForm.Attributes["Code"].Value, xnForm.Attributes["ID"].Value);
            foreach (XmlNode xnSubForm in parentEditor.xdEditor.SelectNodes(
                "/MiniEditor/Forms/Form[@ParentID='" + FullCode + "']"))
            {
                DeleteForm(xnSubForm);
            }
            TreeListNode tln = tlForms.FindNodeByFieldValue("tlcID", FullCode);
            (tln.ParentNode != null ? tln.ParentNode.Nodes : tlForms.Nodes).Remove(tln);
            splitContainerControl1.Panel2.Controls.RemoveByKey(FullCode);
            xnForm.ParentNode.RemoveChild(xnForm);
        }

        /// <summary>
        /// Copies the single selected form under the same parent with bInLoad set, then renumbers,
        /// refreshes links and expands the copy.
        /// </summary>
        private void menuFormAdd_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (tlForms.Selection.Count != 1)
            {
                return;
            }
            TreeListNode tlnFrm = tlForms.Selection[0];
            if (tlnFrm == null)
            {
                return;
            }
            XmlNode xnForm = tlnFrm.Tag as XmlNode;
            if (xnForm == null)
                return;
            bInLoad = true;
            tlnFrm = CloneForm(xnForm, xnForm.Attributes["ParentID"].Value, true);
            bInLoad = false;

            RecalcNumbers();
            UpdateLinks(false);
            if (tlnFrm != null)
            {
                tlnFrm.ExpandAll();
            }
        }

        /// <summary>
        /// Deletes the selected form and its subforms, then renumbers and refreshes links once.
        /// </summary>
        private void menuFormDelete_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (tlForms.Selection.Count != 1)
            {
                return;
            }
            TreeListNode tlnFrm = tlForms.Selection[0];
            if (tlnFrm == null)
            {
                return;
            }
            XmlNode xnForm = tlnFrm.Tag as XmlNode;
            if (xnForm == null)
                return;
            bInLoad = true;
            DeleteForm(xnForm);
            bInLoad = false;
            DataChanged = true;

            RecalcNumbers();
            UpdateLinks(false);
        }

        /// <summary>
        /// Template forms are drawn in fTreeBold with grey text.
        /// </summary>
        private void tlForms_NodeCellStyle(object sender, GetCustomNodeCellStyleEventArgs e)
        {
            XmlNode xn = e.Node.Tag as XmlNode;
            if (xn != null && xn.Name == "Form" && Utils.IsFormInTemplate(parentEditor, xn))
            {
                e.Appearance.Font = fTreeBold;
                e.Appearance.ForeColor = Color.FromKnownColor(KnownColor.GrayText);
            }
        }

        /// <summary>
        /// Runs the Draft XSLT, a path under sRootPath, over the whole document into a temporary
        /// UTF-8 file and shows the result in DraftForm. ShowDialog blocks, so the file is deleted
        /// only after the window closes. Nothing happens when the transform file does not exist.
        /// </summary>
        private void btDraft_Click(object sender, EventArgs e)
        {
            XmlNode xnTransformDraft = parentEditor.xdEditor.SelectSingleNode("/MiniEditor/Transforms/Transform/Draft");
            if (xnTransformDraft != null && !string.IsNullOrEmpty(xnTransformDraft.InnerText)
                && File.Exists(parentEditor.sRootPath + "\\" + xnTransformDraft.InnerText))
            {
                string sDraftXML = Path.GetTempFileName();
                try
                {
                    XslCompiledTransform xctDraft = new XslCompiledTransform(false);
                    xctDraft.Load(parentEditor.sRootPath + "\\" + xnTransformDraft.InnerText);
                    using (XmlTextWriterEE xtw = new XmlTextWriterEE(sDraftXML, Encoding.UTF8))
                    {
                        xtw.Formatting = Formatting.Indented;
                        xctDraft.Transform(parentEditor.xdEditor, xtw);
                    }

                    DraftForm df = new DraftForm();
                    df.DraftXML = sDraftXML;
                    df.ShowDialog();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка при построении чертежа: " + ex.Message, "Ошибка!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    try
                    {
                        File.Delete(sDraftXML);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Print types are keyed by report name, with captions as values. A single type prints at
        /// once; several show a menu. Print may report that it changed the data, and that flag is
        /// merged into DataChanged so the copy is saved on close.
        /// </summary>
        private void btPrint_Click(object sender, EventArgs e)
        {
            Dictionary<string, string> dPrintTypes = parentEditor.GetPrintTypes();
            if (dPrintTypes.Count == 0)
            {
                return;
            }
            if (dPrintTypes.Count == 1)
            {
                foreach (KeyValuePair<string, string> k in dPrintTypes)
                {
                    bool bDataChanged;
					IReport reportInstance = parentEditor.Print(k.Key, out bDataChanged);
					ReportClass sr = reportInstance as ReportClass;
					if (sr != null)
						sr.Report.Show();
					DataChanged |= bDataChanged;
                    break;
                }
            }
            else
            {
                PopupMenu pm = new PopupMenu(barManager1);
                foreach (KeyValuePair<string, string> k in dPrintTypes)
                {
                    BarButtonItem it = new BarButtonItem(barManager1, k.Value);
                    it.Tag = k.Key;
                    it.ItemClick += new ItemClickEventHandler(menuP_ItemClick);
                    pm.AddItem(it);
                }
                pm.ShowPopup(barManager1, Control.MousePosition);
            }
        }

        /// <summary>
        /// Prints the type stored in the clicked item's Tag.
        /// </summary>
        private void menuP_ItemClick(object sender, ItemClickEventArgs e)
        {
            bool bDataChanged;
			IReport reportInstance = parentEditor.Print(e.Item.Tag as string, out bDataChanged);
			ReportClass sr = reportInstance as ReportClass;
			if (sr != null)
				sr.Report.Show();			
            DataChanged |= bDataChanged;
        }

		/// <summary>
		/// Loads a report either from a compiled .dll, taking a type whose direct base is StiReport
		/// (the last one found if there are several), or from an .mrt or .mrz template, which is
		/// loaded and compiled. Extensions are compared ignoring case, and Assembly.LoadFile needs
		/// an absolute path. Any other extension, or a dll without such a type, throws. A fixed set
		/// of PreviewSettings flags is then cleared.
		/// </summary>
		public IReport GetReport(string sTemplate)
		{
			ReportClass sr = null;
			if (sTemplate.EndsWith(".dll", true, null))
			{
				Assembly pReport = Assembly.LoadFile(sTemplate);
				foreach (System.Type t in pReport.GetTypes())
				{
					if (t.BaseType.FullName == "Stimulsoft.Report.StiReport")
					{
						sr = new ReportClass((StiReport) Activator.CreateInstance(t));
					}
				}
			}
			else if (sTemplate.EndsWith(".mrt", true, null) || sTemplate.EndsWith(".mrz", true, null))
			{
				sr = new ReportClass(new Stimulsoft.Report.StiReport());
				sr.Report.Load(sTemplate);
                sr.Report.Compile();
			}
			else
			{
				throw new ApplicationException("Неизвестный тип файла: " + sTemplate);
			}

			if (sr == null)
			{
				throw new ApplicationException("Не удалось загрузить библиотеку отчета " + sTemplate);
			}

            sr.Report.PreviewSettings &= ~(0x10000 | 0x20 | 0x100 | 0x200 | 0x400 | 0x800);            
			return sr;
		}


		/// <summary>
		/// Combo item for a linkable node: the combo shows ToString, and the link stores GetValue.
		/// </summary>
		private class LinkItem
		{
			public XmlNode m_xn;
            private MiniEditorUI parent;

			public LinkItem(MiniEditorUI p, XmlNode xn)
			{
                parent = p;
				m_xn = xn;
			}

			/// <summary>
			/// A Section shows its group's Name and SetNumber, a repeatable Form shows its Name and
			/// dotted full number, and anything else shows its Name attribute or element name. A
			/// Section numbered 2 in group "Rooms" shows "Rooms # 2".
			/// </summary>
			public override string ToString()
			{
				string sResult = m_xn.Name;
				if (m_xn.Name == "Section")
				{
                    sResult = parent.parentEditor.GetAttr(m_xn.ParentNode, "Name") + " # " + parent.parentEditor.GetAttr(m_xn, "SetNumber");
				}
                else if (m_xn.Name == "Form" && (parent.parentEditor.GetAttr(m_xn, "MaxOcc") != "1"))
				{
					sResult = parent.parentEditor.GetAttr(m_xn, "Name") + " # " + parent.GetFullNumber(m_xn);
				}
				else if (m_xn.Attributes["Name"] != null)
				{
					sResult = m_xn.Attributes["Name"].Value;
				}
				return sResult;
			}

			public string GetValue()
			{
				string sResult = ToString();
				if (m_xn.Attributes["SetID"] != null)
				{
					sResult = m_xn.Attributes["SetID"].Value;
				}
				return sResult;
			}
		}
	}
}
