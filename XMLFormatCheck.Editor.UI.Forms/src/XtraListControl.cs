/*
 * Shows the rows of one named list from the editor's XML document in a popup table and lets the
 * user pick, create, edit or remove rows. The owning PopupContainerEdit carries in its Tag an XML
 * node whose ListName attribute names the list and whose single Item child holds the chosen row's
 * id. The constructor builds the columns and normalises that stored selection, and each time the
 * popup opens OnPopup brings the table rows back in line with the list's Items. Create, edit and
 * remove change the XML document and also a per-list dictionary in iInfo.dEditorData, then call
 * SaveEditorData. A change of focused row recomputes which buttons are enabled and which tooltips
 * they carry, and mouse movement over the control shows those tooltips.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid;
using DevExpress.Utils;
using DevExpress.Utils.Win;
using System.Xml;
using DevExpress.XtraEditors.ViewInfo;
using DevExpress.XtraEditors.Repository;
using DevExpress.Utils.Drawing;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Popup body hosted in a PopupContainerControl; every button handler reaches the owning edit
    /// through this.Parent, so it only works once the control has been placed inside such a
    /// container.
    /// </summary>
    public class XtraListControl : DevExpress.XtraEditors.XtraUserControl
    {
        private System.ComponentModel.IContainer components = null;
        private xfcButton sbRemove;
        private xfcButton sbAdd;
        private xfcButton sbEdit;
        private DevExpress.XtraTreeList.TreeList treeList1;
        private xfcButton sbSelect;
        /// <summary>
        /// Shared hint controller: sbEdit and sbRemove take their ToolTip text through it, and
        /// XtraListControl_MouseMove shows hints with it directly.
        /// </summary>
        private DevExpress.Utils.DefaultToolTipController defaultToolTipController1;

        Font fBold = null;
        Font fItalic = null;
        /// <summary>
        /// Owning editor; all XML access (xdEditor, GetAttr, ProcessText, iInfo) goes through
        /// parentForms.parentEditor.
        /// </summary>
        MiniEditorUI parentForms;

        /// <summary>
        /// The tooltip controller was created with the components container, so disposing
        /// components also disposes it; the two fonts made in the constructor go with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
                fBold.Dispose();
                fItalic.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the table fills the upper area and the four buttons sit along the
        /// bottom. Edit and Remove start disabled until treeList1_FocusedNodeChanged decides
        /// otherwise. The table is read-only and shows no root lines, so rows appear as a flat
        /// list.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.sbRemove = new xfcButton();
            this.defaultToolTipController1 = new DevExpress.Utils.DefaultToolTipController(this.components);
            this.sbAdd = new xfcButton();
            this.sbEdit = new xfcButton();
            this.treeList1 = new DevExpress.XtraTreeList.TreeList();
            this.sbSelect = new xfcButton();
            ((System.ComponentModel.ISupportInitialize)(this.treeList1)).BeginInit();
            this.SuspendLayout();
            // 
            // sbRemove
            // 
            this.sbRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.sbRemove.Enabled = false;
            this.sbRemove.Location = new System.Drawing.Point(317, 129);
            this.sbRemove.Name = "sbRemove";
            this.sbRemove.Size = new System.Drawing.Size(65, 23);
            this.sbRemove.TabIndex = 5;
            this.sbRemove.Text = "Удалить";
            this.sbRemove.ToolTipController = this.defaultToolTipController1.DefaultController;
            this.sbRemove.Click += new System.EventHandler(this.sbRemove_Click);
            // 
            // sbAdd
            // 
            this.sbAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.sbAdd.Location = new System.Drawing.Point(175, 129);
            this.sbAdd.Name = "sbAdd";
            this.sbAdd.Size = new System.Drawing.Size(65, 23);
            this.sbAdd.TabIndex = 3;
            this.sbAdd.Text = "Создать";
            this.sbAdd.Click += new System.EventHandler(this.sbAdd_Click);
            // 
            // sbEdit
            // 
            this.sbEdit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.sbEdit.Enabled = false;
            this.sbEdit.Location = new System.Drawing.Point(246, 129);
            this.sbEdit.Name = "sbEdit";
            this.sbEdit.Size = new System.Drawing.Size(65, 23);
            this.sbEdit.TabIndex = 6;
            this.sbEdit.Text = "Изменить";
            this.sbEdit.ToolTipController = this.defaultToolTipController1.DefaultController;
            this.sbEdit.Click += new System.EventHandler(this.sbEdit_Click);
            // 
            // treeList1
            // 
            this.treeList1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.treeList1.Location = new System.Drawing.Point(0, 0);
            this.treeList1.Name = "treeList1";
            this.treeList1.OptionsBehavior.AllowIncrementalSearch = true;
            this.treeList1.OptionsBehavior.AutoChangeParent = false;
            this.treeList1.OptionsBehavior.Editable = false;
            this.treeList1.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.treeList1.OptionsView.EnableAppearanceEvenRow = true;
            this.treeList1.OptionsView.EnableAppearanceOddRow = true;
            this.treeList1.OptionsView.ShowFocusedFrame = false;
            this.treeList1.OptionsView.ShowHorzLines = false;
            this.treeList1.OptionsView.ShowIndicator = false;
            this.treeList1.OptionsView.ShowRoot = false;
            this.treeList1.OptionsView.ShowVertLines = false;
            this.treeList1.Size = new System.Drawing.Size(389, 125);
            this.treeList1.TabIndex = 7;
            this.treeList1.FocusedNodeChanged += new DevExpress.XtraTreeList.FocusedNodeChangedEventHandler(this.treeList1_FocusedNodeChanged);
            this.treeList1.DoubleClick += new System.EventHandler(this.treeList1_DoubleClick);
            // 
            // sbSelect
            // 
            this.sbSelect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.sbSelect.Location = new System.Drawing.Point(7, 129);
            this.sbSelect.Name = "sbSelect";
            this.sbSelect.Size = new System.Drawing.Size(65, 23);
            this.sbSelect.TabIndex = 8;
            this.sbSelect.Text = "Выбрать";
            this.sbSelect.Click += new System.EventHandler(this.sbSelect_Click);
            // 
            // XtraListControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.sbSelect);
            this.Controls.Add(this.treeList1);
            this.Controls.Add(this.sbEdit);
            this.Controls.Add(this.sbRemove);
            this.Controls.Add(this.sbAdd);
            this.Name = "XtraListControl";
            this.Size = new System.Drawing.Size(389, 156);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.XtraListControl_MouseMove);
            ((System.ComponentModel.ISupportInitialize)(this.treeList1)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// InitializeComponent must run before the fonts are made, because they are derived from
        /// treeList1.Font. parentForms must be set before FillData, which reads the editor
        /// document. pcEdit.Tag must hold the control's XML node; without it FillData returns and
        /// no columns are built.
        /// </summary>
        public XtraListControl(MiniEditorUI ParentEditor, PopupContainerEdit pcEdit)
        {
            parentForms = ParentEditor;
            InitializeComponent();

            fBold = new Font(treeList1.Font, FontStyle.Bold);
            fItalic = new System.Drawing.Font(treeList1.Font, FontStyle.Italic);

            // Rows are loaded on every popup rather than here, so edits made to the list elsewhere
            // in the editor show up the next time the popup opens.
            pcEdit.Popup += new EventHandler(this.OnPopup);

            FillData(pcEdit.Tag as XmlNode, pcEdit);
        }

        /// <summary>
        /// Returns the text shown for one field node, chosen by the kind of field definition its
        /// Code matches in the enclosing List's Fields. Plain fields show their inner text.
        /// ParamSelect fields show the Name of the selected Param. ParamSelectList fields show the
        /// key field of a row in another list. A null node gives an empty string.
        /// </summary>
        private string GetDisplayText(XmlNode xn)
        {
            if (xn == null)
                return "";

            string s = xn.InnerText;
            string sCode = parentForms.parentEditor.GetAttr(xn, "Code");
            
            XmlNode xnList = xn;
            // Walks up to the nearest element named List. For a field inside Items/Item this is
            // the real list; for a field inside a clone made by List.Clone() in sbAdd_Click or
            // sbEdit_Click, the loop stops at the detached clone itself, which is why templates
            // built that way still resolve their field definitions.
            while (xnList != null && xnList.LocalName != "List")
            {
                xnList = xnList.ParentNode;
            }

            if(xnList == null)
                return s;
            
            // The element name of the matching definition decides the field kind. When the node is
            // not inside a List, or no definition has this Code, the raw inner text is returned.
            XmlNode xnField = xnList.SelectSingleNode("Fields/*[@Code='" + sCode + "']");

            if (xnField == null)
                return s;

            if (xnField.LocalName == "ParamSelect")
            {
                // Example: a field whose content holds Param elements, one of them with
                // Selected='true' and Name 'Red', displays 'Red'.
                s = parentForms.parentEditor.GetAttr(xn.SelectSingleNode("Param[@Selected='true']"), "Name");
            }

            // The field holds an Item child that refers by id to a row of the list named in the
            // definition's ListName. The text shown is that row's value under the other list's
            // KeyCode field, or an empty string when the referenced row no longer exists or has no
            // such field.
            if (xnField.LocalName == "ParamSelectList")
            {
                s = "";
                string sListName = parentForms.parentEditor.GetAttr(xnField, "ListName");
                string sListItemID = parentForms.parentEditor.GetAttr(xn.SelectSingleNode("Item[@id]"), "id");

                XmlNode xnListItem = parentForms.parentEditor.xdEditor.SelectSingleNode(
                    "//MiniEditor/Lists/List[@Name='" + sListName + "']/Items/Item[@id='" + sListItemID + "']");

                string sKeyCode = parentForms.parentEditor.GetAttr(parentForms.parentEditor.xdEditor.SelectSingleNode("//MiniEditor/Lists/List[@Name='" + sListName + "']/Fields"), "KeyCode");

                if (xnListItem != null)
                {
                    s = xnListItem.SelectSingleNode("*[@Code='" + sKeyCode + "']")?.InnerText ?? "";
                }
            }

            return s;
        }

        /// <summary>
        /// Rebuilds the columns for the list named by the control node and resets the stored
        /// selection to a single valid Item, updating the edit's displayed value to match. It
        /// returns early, leaving the table unchanged, when the node or the list cannot be found.
        /// </summary>
        private void FillData(XmlNode xnControl, PopupContainerEdit pcEdit)
        {
            if (xnControl == null) return;

            XmlNode xnList = parentForms.parentEditor.xdEditor.SelectSingleNode("//MiniEditor/Lists/List[@Name='" + parentForms.parentEditor.GetAttr(xnControl, "ListName") + "']");
            if (xnList == null) return;

            // A hidden "id" column always comes first; OnPopup finds rows through it with
            // FindNodeByFieldValue. Each field definition then adds a visible column whose Name
            // and FieldName are its Code, so SetValue(ColumnByName(code)) elsewhere finds the
            // right cell.
            treeList1.Columns.Clear();

            TreeListColumn clmn = treeList1.Columns.Add();
            clmn.Name = "id";
            clmn.Caption = "id";
            clmn.FieldName = "id";
            clmn.Visible = false;

            foreach (XmlNode xnField in xnList.SelectNodes("Fields/*"))
            {
                clmn = treeList1.Columns.Add();
                clmn.Name = parentForms.parentEditor.GetAttr(xnField, "Code");
                clmn.Caption = parentForms.parentEditor.GetAttr(xnField, "Name");
                clmn.FieldName = parentForms.parentEditor.GetAttr(xnField, "Code");
                clmn.Visible = true;
            }

            // The stored inner XML is passed through the editor's ProcessText before the selected
            // Item id is read from it.
            xnControl.InnerXml = parentForms.parentEditor.ProcessText(xnControl.InnerXml);
            string sItemID = parentForms.parentEditor.GetAttr(xnControl.SelectSingleNode("Item"), "id");
            string sKeyCode = parentForms.parentEditor.GetAttr(xnList.SelectSingleNode("Fields"), "KeyCode");
            XmlNode xnItem = xnList.SelectSingleNode("Items/Item[@id='" + sItemID + "']");

            {
                // The stored id names no existing row (for example, the row was removed or nothing
                // was selected), so the selection and the displayed value are both cleared.
                if (xnItem == null)
                {
                    sItemID = "";
                    xnControl.InnerXml = "";
                    pcEdit.EditValue = "";
                }
                else
                {
                    // The control node is rewritten to hold only the id, discarding any other
                    // content it had.
                    xnControl.InnerXml = "<Item id='" + sItemID + "'/>";

                    string s = "";
                    // The displayed value is the display text of the row's KeyCode field, or an
                    // empty string when the row has no such field.
                    XmlNode xnField = xnItem.SelectSingleNode("*[@Code='" + sKeyCode + "']");
                    if (xnField != null)
                    {
                        s = GetDisplayText(xnField);
                    }
                    pcEdit.EditValue = s;
                }
            }

            // The table stays empty here; OnPopup fills it when the popup first opens.
            treeList1.Nodes.Clear();
            treeList1.Selection.Clear();
        }

        /// <summary>
        /// Creates a new row. The edit dialog works on a clone of the whole List element. On OK, a
        /// new Item with a fresh GUID id is appended to Items, each field of the clone is copied
        /// into it, a table row is added and focused, the row is recorded in dEditorData, and the
        /// data is saved. Cancel leaves everything unchanged.
        /// </summary>
        private void sbAdd_Click(object sender, EventArgs e)
        {
            PopupContainerControl pcc = this.Parent as PopupContainerControl;
            PopupContainerEdit pceCombo = pcc.OwnerEdit;
            if (pceCombo == null) return;
            XmlNode xnControl = pceCombo.Tag as XmlNode;
            if (xnControl == null) return;

            XmlNode xnList = parentForms.parentEditor.xdEditor.SelectSingleNode("//MiniEditor/Lists/List[@Name='" + parentForms.parentEditor.GetAttr(xnControl, "ListName") + "']");
            if (xnList == null) return;

            // Per-list store kept under the key "D$" plus the list name: it maps item id to a
            // dictionary of field Code to field inner XML. It is created on first use; the same
            // lookup is repeated in sbRemove_Click and sbEdit_Click.
            string sMark = "D$" + parentForms.parentEditor.GetAttr(xnControl, "ListName");
            Dictionary<string,Dictionary<string,string>> dListData = null;
            if (parentForms.parentEditor.iInfo.dEditorData.ContainsKey(sMark))
                dListData = parentForms.parentEditor.iInfo.dEditorData[sMark] as Dictionary<string,Dictionary<string,string>>;
            if(dListData == null)
            {
                dListData = new Dictionary<string,Dictionary<string,string>>();
                parentForms.parentEditor.iInfo.dEditorData[sMark] = dListData;
            }
            
            XmlNode xnItem = xnList.Clone();
            TreeListNode tnFocused = treeList1.FocusedNode;
            // With a row focused, the new row starts as a copy of that row's values, and
            // definitions the row lacks start empty. With no row focused, the definitions keep
            // whatever content they already hold.
            if (tnFocused != null && tnFocused.Tag is XmlNode)
            {                
                foreach (XmlNode xnItemField in xnItem.SelectNodes("Fields/*"))
                {
                    if (xnItemField.NodeType == XmlNodeType.Element)
                    {
                        string code = parentForms.parentEditor.GetAttr(xnItemField, "Code");
                        XmlNode xn = (tnFocused.Tag as XmlNode).SelectSingleNode("*[@Code='" + code + "']");
                        if (xn != null)
                            xnItemField.InnerXml = xn.InnerXml;
                        else
                            xnItemField.InnerXml = "";
                    }
                }
            }

            EditorListEditForm editFrm = new EditorListEditForm(this.parentForms, xnItem);
            if (editFrm.ShowDialog() == DialogResult.OK)
            {
                string sKeyCode = parentForms.parentEditor.GetAttr(xnList.SelectSingleNode("Fields"), "KeyCode");
                XmlNode xnField = xnItem.SelectSingleNode("Fields/*[@Code='" + sKeyCode + "']");
                string s = "";
                if (xnField != null)
                {
                    s = GetDisplayText(xnField);
                }
                
                // The Item is attached to Items before its fields are added; its id is a new GUID,
                // so it cannot match an existing row's id in practice.
                XmlNode xnNewItem = parentForms.parentEditor.xdEditor.CreateElement("Item");
                xnList.SelectSingleNode("Items").AppendChild(xnNewItem);

                XmlAttribute xmlAttr = parentForms.parentEditor.xdEditor.CreateAttribute("id");
                string sID = Guid.NewGuid().ToString();
                xmlAttr.Value = sID;
                xnNewItem.Attributes.Append(xmlAttr);

                Dictionary<string, string> dItem = new Dictionary<string, string>();
                dListData[xmlAttr.Value] = dItem;

                // The table row's Tag is the live Item element; Edit, Remove, Select and the focus
                // handler all read the id and fields through that Tag.
                tnFocused = treeList1.AppendNode(null, -1, xnNewItem);
                tnFocused.SetValue(treeList1.Columns.ColumnByName("id"), sID);

                foreach (XmlNode xnItemField in xnItem.SelectNodes("Fields/*"))
                {
                    string sFieldCode = parentForms.parentEditor.GetAttr(xnItemField, "Code");

                    // The deep clone keeps the definition's element name and attributes, including
                    // Code, so later lookups by element name and Code in sbEdit_Click find this
                    // field.
                    XmlNode xnCloned = xnItemField.CloneNode(true);
                    xnNewItem.AppendChild(xnCloned);
                    xnCloned.InnerXml = xnItemField.InnerXml;

                    s = GetDisplayText(xnCloned);
                    
                    tnFocused.SetValue(treeList1.Columns.ColumnByName(sFieldCode), s);

                    // Field Codes must be distinct within Fields: Dictionary.Add throws
                    // ArgumentException on a repeated key.
                    dItem.Add(sFieldCode, xnCloned.InnerXml);
                }
                // Refocusing the new row lets treeList1_FocusedNodeChanged set the buttons for it.
                treeList1.FocusedNode = tnFocused;

                parentForms.parentEditor.iInfo.SaveEditorData();
            }
        }

        /// <summary>
        /// Deletes the focused row from the XML document, the table and dEditorData, then saves.
        /// When the deleted row was the control's chosen row, its reference and the displayed value
        /// are cleared.
        /// </summary>
        private void sbRemove_Click(object sender, EventArgs e)
        {
            PopupContainerControl pcc = this.Parent as PopupContainerControl;
            PopupContainerEdit pceCombo = pcc.OwnerEdit;
            if (pceCombo == null) return;

            // Id of the row the control currently holds, read before the deletion so it can be
            // compared with the deleted row's id.
            string s = parentForms.parentEditor.GetAttr((pceCombo.Tag as XmlNode).SelectSingleNode("Item"), "id");

            XmlNode xnControl = pceCombo.Tag as XmlNode;
            if (xnControl == null) return;

            XmlNode xnList = parentForms.parentEditor.xdEditor.SelectSingleNode("//MiniEditor/Lists/List[@Name='" + parentForms.parentEditor.GetAttr(xnControl, "ListName") + "']");
            if (xnList == null) return;

            TreeListNode tnFocused = treeList1.FocusedNode;
            if (tnFocused == null) return;
            XmlNode xnFocused = tnFocused.Tag as XmlNode;
            if (xnFocused == null) return;
            
            string sItemID = parentForms.parentEditor.GetAttr(xnFocused, "id");
            
            // Removing the table row moves focus, so treeList1_FocusedNodeChanged recomputes the
            // buttons for whichever row becomes focused.
            xnFocused.ParentNode.RemoveChild(xnFocused);
            treeList1.Nodes.Remove(tnFocused);

            if (s == sItemID)
            {
                xnControl.InnerXml = "";
                pceCombo.EditValue = "";
            }
            string sMark = "D$" + parentForms.parentEditor.GetAttr(xnControl, "ListName");
            Dictionary<string, Dictionary<string, string>> dListData = null;
            if (parentForms.parentEditor.iInfo.dEditorData.ContainsKey(sMark))
                dListData = parentForms.parentEditor.iInfo.dEditorData[sMark] as Dictionary<string, Dictionary<string, string>>;
            if (dListData == null)
            {
                dListData = new Dictionary<string, Dictionary<string, string>>();
                parentForms.parentEditor.iInfo.dEditorData[sMark] = dListData;
            }

            if (dListData.ContainsKey(sItemID))
                dListData.Remove( sItemID );

            parentForms.parentEditor.iInfo.SaveEditorData();
        }

        /// <summary>
        /// Edits the focused row through the same cloned-List template used by sbAdd_Click, always
        /// prefilled from the focused row. On OK it writes every template field back into the
        /// existing Item, refreshes the row's cells, replaces that row's dEditorData entry and
        /// saves.
        /// </summary>
        private void sbEdit_Click(object sender, EventArgs e)
        {
            PopupContainerControl pcc = this.Parent as PopupContainerControl;
            PopupContainerEdit pceCombo = pcc.OwnerEdit;
            if (pceCombo == null) return;

            string s = parentForms.parentEditor.GetAttr((pceCombo.Tag as XmlNode).SelectSingleNode("Item"), "id");

            XmlNode xnControl = pceCombo.Tag as XmlNode;
            if (xnControl == null) return;

            XmlNode xnList = parentForms.parentEditor.xdEditor.SelectSingleNode("//MiniEditor/Lists/List[@Name='" + parentForms.parentEditor.GetAttr(xnControl, "ListName") + "']");
            if (xnList == null) return;
            
            TreeListNode tnFocused = treeList1.FocusedNode;
            if (tnFocused == null) return;
            XmlNode xnFocused = tnFocused.Tag as XmlNode;
            if (xnFocused == null) return;
            string sItemID = parentForms.parentEditor.GetAttr(xnFocused, "id");

            string sKeyCode = parentForms.parentEditor.GetAttr(xnList.SelectSingleNode("Fields"), "KeyCode");
            XmlNode xnField = xnFocused.SelectSingleNode("*[@Code='" + sKeyCode + "']");
            string sItemName = "";
            if (xnField != null)
            {
                sItemName = GetDisplayText(xnField);
            }

            string sMark = "D$" + parentForms.parentEditor.GetAttr(xnControl, "ListName");
            Dictionary<string, Dictionary<string, string>> dListData = null;
            if (parentForms.parentEditor.iInfo.dEditorData.ContainsKey(sMark))
                dListData = parentForms.parentEditor.iInfo.dEditorData[sMark] as Dictionary<string, Dictionary<string, string>>;
            if (dListData == null)
            {
                dListData = new Dictionary<string, Dictionary<string, string>>();
                parentForms.parentEditor.iInfo.dEditorData[sMark] = dListData;
            }

            XmlNode xnItem = xnList.Clone();
            foreach (XmlNode xnItemField in xnItem.SelectNodes("Fields/*"))
            {
                if (xnItemField.NodeType == XmlNodeType.Element)
                {
                    string code = parentForms.parentEditor.GetAttr(xnItemField, "Code");
                    XmlNode xn = (tnFocused.Tag as XmlNode).SelectSingleNode("*[@Code='" + code + "']");
                    if (xn != null)
                        xnItemField.InnerXml = xn.InnerXml;
                    else
                        xnItemField.InnerXml = "";
                }
            }

            EditorListEditForm editFrm = new EditorListEditForm(this.parentForms, xnItem);
            if (editFrm.ShowDialog() == DialogResult.OK)
            {
                XmlNode xnInnerField = xnItem.SelectSingleNode("Fields/*[@Code='" + sKeyCode + "']");
                if (xnInnerField != null)
                {
                    sItemName = GetDisplayText(xnInnerField);
                }

                // The entry is rebuilt from scratch rather than merged, so it holds exactly the
                // fields present in the template after the dialog closes.
                if (dListData.ContainsKey(sItemID))
                    dListData.Remove(sItemID);
                
                Dictionary<string, string> dItem = new Dictionary<string,string>();
                dListData[sItemID] = dItem;

                foreach (XmlNode xnItemField in xnItem.SelectNodes("Fields/*"))
                {
                    string sCode = parentForms.parentEditor.GetAttr(xnItemField, "Code");

                    // A stored field is matched by both element name and Code. When the row lacks
                    // one (for example, a definition added after the row was created), a copy of
                    // the template field is appended to the row.
                    XmlNode xnCloned = xnFocused.SelectSingleNode(xnItemField.LocalName + "[@Code='" + sCode + "']");
                    if (xnCloned == null)
                    {
                        xnCloned = xnItemField.Clone();
                        xnFocused.AppendChild(xnCloned);
                    }
                    xnCloned.InnerXml = xnItemField.InnerXml;

                    
                    // Display text comes from the template field, which still sits inside the
                    // cloned List, so its definition resolves and its content now equals what was
                    // stored.
                    string sDisplayText = GetDisplayText(xnItemField);
                    tnFocused.SetValue(treeList1.Columns.ColumnByName(sCode), sDisplayText);

                    dItem.Add(sCode, xnItemField.InnerXml);
                }
                treeList1.FocusedNode = tnFocused;

                parentForms.parentEditor.iInfo.SaveEditorData();
            }
        }

        /// <summary>
        /// The Select button and a double-click on a row both go through SelectItem.
        /// </summary>
        private void sbSelect_Click(object sender, EventArgs e)
        {
            SelectItem();
        }

        private void treeList1_DoubleClick(object sender, EventArgs e)
        {
            SelectItem();
        }

        /// <summary>
        /// Stores the focused row as the control's choice, as a single &lt;Item id=.../&gt; child,
        /// and shows that row's key column cell as the edit value. With no focused row, both are
        /// cleared. The popup then closes.
        /// </summary>
        private void SelectItem()
        {
            PopupContainerControl pcc = this.Parent as PopupContainerControl;
            PopupContainerEdit pceCombo = pcc.OwnerEdit;
            if (pceCombo == null) return;
            XmlNode xnControl = pceCombo.Tag as XmlNode;
            if (xnControl == null) return;

            XmlNode xnList = parentForms.parentEditor.xdEditor.SelectSingleNode("//MiniEditor/Lists/List[@Name='" + parentForms.parentEditor.GetAttr(xnControl, "ListName") + "']");
            if (xnList == null) return;

            string sKeyCode = parentForms.parentEditor.GetAttr(xnList.SelectSingleNode("Fields"), "KeyCode");
            
            xnControl.InnerXml = "";
            
            if (treeList1.FocusedNode != null)
            {
                XmlNode xnFocused = treeList1.FocusedNode.Tag as XmlNode;
                xnControl.InnerXml = "<Item id='" + parentForms.parentEditor.GetAttr(xnFocused, "id") + "' />";                
                // The edit value is the text already shown in the KeyCode column, so it matches
                // what GetDisplayText produced for that row.
                pcc.OwnerEdit.EditValue = treeList1.FocusedNode.GetValue(treeList1.Columns.ColumnByName(sKeyCode));
            }
            else
            {
                pcc.OwnerEdit.EditValue = "";
                xnControl.InnerXml = "";
            }

            pcc.OwnerEdit.ClosePopup();
        }

        /// <summary>
        /// Sets the enabled state and tooltip of Edit, Remove and Select for the focused row. With
        /// no row, all three are disabled. A row used elsewhere has Edit and Remove blocked.
        /// Otherwise the Fixed and Local attributes decide, as traced in the switches below.
        /// </summary>
        private void treeList1_FocusedNodeChanged(object sender, FocusedNodeChangedEventArgs e)
        {
            bool b = true;
            // Tooltips are reset first so XtraListControl_MouseMove never shows a reason left over
            // from the previously focused row.
            sbEdit.ToolTip = "";
            sbRemove.ToolTip = "";

            PopupContainerControl pcc = this.Parent as PopupContainerControl;
            // Before the control is placed in a popup container, the handler returns without
            // changing any button state.
            if (pcc == null) return;
            PopupContainerEdit pceCombo = pcc.OwnerEdit;
            string sControlItem = "";

            if (pceCombo != null)
            {
                XmlNode xn = pceCombo.Tag as XmlNode;
                if (xn != null)
                {
                    sControlItem = parentForms.parentEditor.GetAttr(xn.SelectSingleNode("Item"), "id");
                }
            }

            TreeListNode node = treeList1.FocusedNode;
            if (node == null)
            {
                sbRemove.Enabled = false;
                sbEdit.Enabled = false;
                sbSelect.Enabled = false;
                return;
            }
            XmlNode xnItem = node.Tag as XmlNode;

            if (xnItem == null)
            {
                sbRemove.Enabled = false;
                sbEdit.Enabled = false;
                sbSelect.Enabled = false;
                return;
            }

            sbSelect.Enabled = true;

            int i = 0;
            if (xnItem != null)
            {
                // Item to Items to List: the row's list name, passed with the row id to the usage
                // count.
                string sListName = parentForms.parentEditor.GetAttr(xnItem.ParentNode.ParentNode, "Name");
                string sItemID = parentForms.parentEditor.GetAttr(xnItem, "id");
                i = parentForms.parentEditor.GetListItemUsageCount(sListName, sItemID);
                // The control's own selection is not counted. Example: a row chosen only by this
                // control counts 1, which drops to 0 and does not block; a row also chosen
                // elsewhere counts 2, which drops to 1 and blocks.
                if (sItemID == sControlItem)
                    i--;
            }

            // Fixed matches "True" ignoring case, so "true" also marks a template row; a missing
            // attribute means not fixed.
            bool bFixed = String.Compare(parentForms.parentEditor.GetAttr(node.Tag as XmlNode, "Fixed"), "True",true) == 0;
            
            int j = 0;
            try
            {
                // A missing or non-numeric Local attribute leaves j at 0, because the parse
                // exception is swallowed.
                j = int.Parse(parentForms.parentEditor.GetAttr(node.Tag as XmlNode, "Local"));
            }
            catch { }
            

            // Usage is checked before Fixed and Local, so a used row is locked even when it is
            // editable otherwise.
            if (i > 0)
            {
                sbEdit.Enabled = false;
                sbRemove.Enabled = false;

                sbEdit.ToolTip = "Строку нельзя изменить, так как она выбрана в этом окне 'Редактор'";
                sbRemove.ToolTip = "Строку нельзя удалить, так как она выбрана в этом окне 'Редактор'";
                return;
            }

            if (!bFixed)
            {
                // Ordinary rows: Local 0 or 2 allows both buttons; Local 1 allows only Remove and
                // explains why Edit is off; any other number disables both.
                switch (j)
                {
                    case 0:
                        sbEdit.Enabled = true;
                        sbRemove.Enabled = true;
                        break;
                    case 1:
                        sbEdit.Enabled = false;
                        sbRemove.Enabled = true;
                        sbEdit.ToolTip = "Строка изменена (имеет такой вид только в этом окне 'Редактор')";
                        break;
                    case 2:
                        sbEdit.Enabled = true;
                        sbRemove.Enabled = true;
                        break;
                    default:
                        sbEdit.Enabled = false;
                        sbRemove.Enabled = false;
                        break;
                }
            }
            else
                if (bFixed == b)
                {
                    // Template rows: Local 0 or 1 blocks both buttons, with tooltips; Local 2
                    // allows only Remove; any other number disables both.
                    switch (j)
                    {
                        case 0:
                        case 1:
                            sbEdit.Enabled = false;
                            sbRemove.Enabled = false;

                            sbEdit.ToolTip = "Строка-шаблон: изменение невозможно";
                            sbRemove.ToolTip = "Строка-шаблон: удаление невозможно";
                            break;
                        case 2:
                            sbEdit.Enabled = false;
                            sbRemove.Enabled = true;

                            sbEdit.ToolTip = "Строка-шаблон: изменение невозможно";
                            break;
                        default:
                            sbEdit.Enabled = false;
                            sbRemove.Enabled = false;
                            break;
                    }
                    return;
                }
                else
                {
                    sbEdit.Enabled = false;
                    sbRemove.Enabled = false;
                }
        }
               
        /// <summary>
        /// Runs each time the popup opens. It sizes the popup to the edit's width, removes table
        /// rows whose Item no longer exists, adds rows for new Items, refreshes every cell and
        /// focuses the control's chosen row.
        /// </summary>
        internal void OnPopup(object sender, EventArgs e)
        {
            PopupContainerEdit pceCombo = sender as PopupContainerEdit;
            if (pceCombo == null) return;

            XmlNode xnControl = pceCombo.Tag as XmlNode;
            // Example: a 300-pixel-wide sizeable edit gives a 300×200 popup window and a 296×176
            // control; when not sizeable, the control is 296×196.
            int iHeight = 200;

            ((IPopupControl)sender).PopupWindow.Width = pceCombo.Size.Width;
            ((IPopupControl)sender).PopupWindow.Height = iHeight;
            if (pceCombo.Properties.PopupSizeable)
                iHeight = iHeight - 20;

            this.Size = new Size(pceCombo.Size.Width - 4, iHeight - 4);

            string sListName = parentForms.parentEditor.GetAttr(xnControl, "ListName");

            // Each removal breaks out of the foreach and rescans, because removing from Nodes
            // while it is being enumerated is not allowed. The loop ends after a pass that removes
            // nothing. A row goes when its Tag is not XML, its id is empty, the list name is
            // empty, or the list no longer has an Item with that id.
            bool bRemoved = true;
            while (bRemoved)
            {
                bRemoved = false;
                foreach (TreeListNode tnTmp in treeList1.Nodes)
                {
                    XmlNode xn = tnTmp.Tag as XmlNode;
                    string s = parentForms.parentEditor.GetAttr(xn, "id");
                    if (xn == null || string.IsNullOrEmpty(s) || string.IsNullOrEmpty(sListName) ||
                        parentForms.parentEditor.xdEditor.SelectSingleNode("//MiniEditor/Lists/List[@Name='" + sListName + "']/Items/Item[@id='" + s + "']") == null)
                    {
                        treeList1.Nodes.Remove(tnTmp);
                        bRemoved = true;
                        break;
                    }
                }
            }

            string sItemID = parentForms.parentEditor.GetAttr(xnControl.SelectSingleNode("Item"), "id");

            // Existing rows are matched through the hidden id column and reused; rows for new
            // Items are appended with their Item element as Tag. Every field cell is then
            // rewritten, so edits made elsewhere appear.
            foreach (XmlNode xnItem in parentForms.parentEditor.xdEditor.SelectNodes("//MiniEditor/Lists/List[@Name='" + sListName + "']/Items/Item"))
            {
                string s = parentForms.parentEditor.GetAttr(xnItem, "id");
                TreeListNode tnF = treeList1.FindNodeByFieldValue("id", s);
                if (tnF == null)
                {
                    tnF = treeList1.AppendNode(null, -1, xnItem);
                    tnF.SetValue(treeList1.Columns.ColumnByName("id"), s);
                }

                foreach (XmlNode xnItemField in xnItem.SelectNodes("*"))
                {
                    string sDisplayText = GetDisplayText(xnItemField);

                    tnF.SetValue(treeList1.Columns.ColumnByName(parentForms.parentEditor.GetAttr(xnItemField, "Code")), sDisplayText);

                    if (s == sItemID)
                    {
                        // Moving focus to the chosen row raises FocusedNodeChanged, so the buttons
                        // reflect that row when the popup opens.
                        treeList1.FocusedNode = tnF;
                    }
                }
            }
        }

        /// <summary>
        /// GetChildAtPoint also returns disabled children, so hovering over a disabled Edit or
        /// Remove button still shows the reason stored in its ToolTip. Anywhere else, the hint is
        /// hidden.
        /// </summary>
        private void XtraListControl_MouseMove(object sender, MouseEventArgs e)
        {
            xfcButton xbt = this.GetChildAtPoint(e.Location) as xfcButton;
            if (xbt != null && string.IsNullOrEmpty(xbt.ToolTip) == false)
            {
                defaultToolTipController1.DefaultController.ShowHint(xbt.ToolTip, Control.MousePosition);
            }
            else
            {
                defaultToolTipController1.DefaultController.HideHint();
            }
        }

    }
}
