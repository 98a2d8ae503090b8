using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Группа параметров
    /// </summary>
    internal class xfcGroup : GroupBox
    {
        /// <summary>
        /// The content's preferred size plus the frame and caption. Mono's GroupBox measures a
        /// Fill-docked child by its current size, so an auto-sized group grew on every layout pass.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            if (Controls.Count == 0)
            {
                return base.GetPreferredSize(proposedSize);
            }
            Rectangle rContent = DisplayRectangle;
            Size szFrame = new Size(Width - rContent.Width, Height - rContent.Height);
            return Controls[0].GetPreferredSize(new Size(Math.Max(0, proposedSize.Width - szFrame.Width), 0)) + szFrame;
        }
    }
}
