using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Дерево форм
    /// </summary>
    internal class xfcTree : DevExpress.XtraTreeList.TreeList
    {
    }
}
