using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Таблица размещения элементов
    /// </summary>
    internal class TableLayoutPanel2 : TableLayoutPanel
    {
    }
}
