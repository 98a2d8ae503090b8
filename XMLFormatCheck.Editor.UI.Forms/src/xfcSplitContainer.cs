using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Разделитель: дерево форм слева, формы справа
    /// </summary>
    internal class xfcSplitContainer : SplitContainer, ISupportInitialize
    {
        public int SplitterPosition { get { return SplitterDistance; } set { SplitterDistance = value; } }
    }
}
