using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Поле ввода
    /// </summary>
    internal class xfcTextEdit : DevExpress.XtraEditors.TextEdit
    {
    }
}
