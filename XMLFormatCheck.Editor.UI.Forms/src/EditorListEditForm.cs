using System;
using System.Windows.Forms;
using System.Xml;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Правка строки списка: поля xnItem (копии элемента List) в виде надписей и редакторов;
    /// OK закрывает окно, только если все значения верны.
    /// </summary>
    internal class EditorListEditForm : Form
    {
        readonly MiniEditorUI parentForms;
        readonly TableLayoutPanel2 tlFields = new TableLayoutPanel2();

        public EditorListEditForm(MiniEditorUI parentForms, XmlNode xnItem)
        {
            this.parentForms = parentForms;
            Text = parentForms.parentEditor.GetAttr(xnItem, "Name");
            StartPosition = FormStartPosition.CenterParent;
            Width = 480;
            Height = 320;

            tlFields.Dock = DockStyle.Fill;
            tlFields.AutoScroll = true;
            tlFields.ColumnCount = 2;
            tlFields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlFields.RowCount = 0;
            Controls.Add(tlFields);

            FlowLayoutPanel pButtons = new FlowLayoutPanel();
            pButtons.Dock = DockStyle.Bottom;
            pButtons.FlowDirection = FlowDirection.RightToLeft;
            pButtons.AutoSize = true;
            xfcButton btCancel = new xfcButton();
            btCancel.Text = "Отмена";
            btCancel.DialogResult = DialogResult.Cancel;
            xfcButton btOK = new xfcButton();
            btOK.Name = "btOK";
            btOK.Text = "OK";
            btOK.Click += btOK_Click;
            pButtons.Controls.Add(btCancel);
            pButtons.Controls.Add(btOK);
            Controls.Add(pButtons);
            CancelButton = btCancel;

            parentForms.FillControls(xnItem.SelectSingleNode("Fields").ChildNodes, tlFields, -1);
        }

        void btOK_Click(object sender, EventArgs e)
        {
            if (!parentForms.ValidateControls(tlFields, tlFields, true, null))
                return;
            DialogResult = DialogResult.OK;
        }
    }
}
