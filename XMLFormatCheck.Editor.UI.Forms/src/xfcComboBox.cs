using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Выпадающий список
    /// </summary>
    internal class xfcComboBox : ComboBox
    {
        readonly ToolTipBinding tip;
        public xfcComboBox() { tip = new ToolTipBinding(this); }
        public string ToolTip { get { return tip.Text; } set { tip.Text = value; } }
        public ToolTipController ToolTipController { get { return tip.Controller; } set { tip.Controller = value; } }
        /// <summary>
        /// DisableTextEditor allows only the listed values.
        /// </summary>
        public TextEditStyles TextEditStyle
        {
            get { return DropDownStyle == ComboBoxStyle.DropDownList ? TextEditStyles.DisableTextEditor : TextEditStyles.Standard; }
            set { DropDownStyle = value == TextEditStyles.Standard ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList; }
        }
    }
}
