using System.Windows.Forms;

using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Выключатель
    /// </summary>
    internal class xfcCheckBox : DevExpress.XtraEditors.CheckEdit
    {
        /// <summary>
        /// Выключатель
        /// </summary>
        public xfcCheckBox ()
        {
        }
    }
}
