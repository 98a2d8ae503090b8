using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Окно ожидания; закрывается, когда будет установлено событие eStop
    /// </summary>
    internal class EditorWaitForm : Form
    {
        readonly AutoResetEvent eStop;
        readonly Label lText = new Label();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        public EditorWaitForm(AutoResetEvent eStop)
        {
            this.eStop = eStop;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ControlBox = false;
            Text = "Подождите";
            lText.Dock = DockStyle.Fill;
            lText.TextAlign = ContentAlignment.MiddleCenter;
            lText.Text = "Подождите, идёт загрузка...";
            Controls.Add(lText);
            timer.Interval = 100;
            timer.Tick += (o, e) => { if (this.eStop.WaitOne(0)) Close(); };
            timer.Start();
        }

        public string LabelText { get { return lText.Text; } set { lText.Text = value; } }

        /// <summary>
        /// Оформление; без библиотек Skin*.dll не меняет вида окна
        /// </summary>
        public string Skin { get; set; }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            timer.Stop();
            base.OnFormClosed(e);
        }
    }
}
