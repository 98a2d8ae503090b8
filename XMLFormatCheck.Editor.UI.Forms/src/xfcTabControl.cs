using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Форма: одна вкладка на страницу
    /// </summary>
    internal class xfcTabControl : TabControl, ISupportInitialize
    {
        public xfcTabPage SelectedTabPage { get { return SelectedTab as xfcTabPage; } set { SelectedTab = value; } }
        public void BeginInit() { }
        public void EndInit() { }
    }
}
