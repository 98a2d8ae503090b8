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
        readonly ToolTipBinding tip;
        LabelAutoSizeMode autoSizeMode = LabelAutoSizeMode.Default;
        public xfcLabel() { tip = new ToolTipBinding(this); }
        public string ToolTip { get { return tip.Text; } set { tip.Text = value; } }
        public ToolTipController ToolTipController { get { return tip.Controller; } set { tip.Controller = value; } }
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
