using System;
using System.IO;
using System.Windows.Forms;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Просмотр чертежа: показывает файл, построенный преобразованием Draft
    /// </summary>
    internal class DraftForm : Form
    {
        readonly TextBox tbDraft = new TextBox();

        public DraftForm()
        {
            Text = "Чертёж";
            Width = 640;
            Height = 480;
            tbDraft.Multiline = true;
            tbDraft.ReadOnly = true;
            tbDraft.ScrollBars = ScrollBars.Both;
            tbDraft.WordWrap = false;
            tbDraft.Dock = DockStyle.Fill;
            Controls.Add(tbDraft);
        }

        /// <summary>
        /// Файл чертежа
        /// </summary>
        public string DraftXML { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            tbDraft.Text = File.ReadAllText(DraftXML).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        }
    }
}
