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
        string toolTip;
        ToolTipController controller;
        public string ToolTip { get { return toolTip; } set { toolTip = value; if (controller != null) controller.SetToolTip(this, value); } }
        public ToolTipController ToolTipController { get { return controller; } set { controller = value; if (value != null) value.SetToolTip(this, toolTip); } }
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
