using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Выпадающее дерево значений: код (tcCode, скрыт) и название (tcName). Щелчок по узлу
    /// ставит его название в поле-владелец и закрывает список.
    /// </summary>
    internal class XtraTreeControl : XtraUserControl
    {
        public TreeList treeList1;

        public XtraTreeControl()
        {
            treeList1 = new TreeList();
            treeList1.Dock = DockStyle.Fill;
            TreeListColumn tcCode = treeList1.Columns.Add();
            tcCode.Name = tcCode.FieldName = "tcCode";
            tcCode.Visible = false;
            TreeListColumn tcName = treeList1.Columns.Add();
            tcName.Name = tcName.FieldName = "tcName";
            tcName.Visible = true;
            treeList1.NodeMouseClick += treeList1_NodeMouseClick;
            Controls.Add(treeList1);
        }

        void treeList1_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            PopupContainerControl pcc = Parent as PopupContainerControl;
            if (pcc == null || pcc.OwnerEdit == null)
                return;
            pcc.OwnerEdit.EditValue = e.Node.Text;
            pcc.OwnerEdit.ClosePopup();
        }
    }
}
