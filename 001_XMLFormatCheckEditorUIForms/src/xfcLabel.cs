using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Надпись с подсказкой
    /// </summary>
    internal class xfcLabel : Label
    {
        string toolTip;
        ToolTipController controller;
        LabelAutoSizeMode autoSizeMode = LabelAutoSizeMode.Default;
        public string ToolTip { get { return toolTip; } set { toolTip = value; if (controller != null) controller.SetToolTip(this, value); } }
        public ToolTipController ToolTipController { get { return controller; } set { controller = value; if (value != null) value.SetToolTip(this, toolTip); } }
        public HorzAlignment HAlignment { get; set; }
        public VertAlignment VAlignment { get; set; }
        public WordWrap WordWrap { get; set; }
        /// <summary>
        /// Horizontal grows the label to its text; None keeps the given size.
        /// </summary>
        public new LabelAutoSizeMode AutoSizeMode
        {
            get { return autoSizeMode; }
            set { autoSizeMode = value; AutoSize = value == LabelAutoSizeMode.Horizontal; }
        }
    }
}
