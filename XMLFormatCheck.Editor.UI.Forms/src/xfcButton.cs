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
        readonly ToolTipBinding tip;
        public xfcButton() { tip = new ToolTipBinding(this); }
        public string ToolTip { get { return tip.Text; } set { tip.Text = value; } }
        public ToolTipController ToolTipController { get { return tip.Controller; } set { tip.Controller = value; } }
    }
}
