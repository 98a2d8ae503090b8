using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Кнопка с подсказкой
    /// </summary>
    internal class xfcButton : Button
    {
        string toolTip;
        ToolTipController controller;
        public string ToolTip { get { return toolTip; } set { toolTip = value; if (controller != null) controller.SetToolTip(this, value); } }
        public ToolTipController ToolTipController { get { return controller; } set { controller = value; if (value != null) value.SetToolTip(this, toolTip); } }
    }
}
