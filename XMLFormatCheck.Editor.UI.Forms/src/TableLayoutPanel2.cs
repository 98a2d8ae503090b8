using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Таблица размещения элементов
    /// </summary>
    internal class TableLayoutPanel2 : TableLayoutPanel
    {
        /// <summary>
        /// The control in the cell, also when it was added with no cell given and the layout
        /// placed it there (Mono's base method finds only cells that were set explicitly).
        /// </summary>
        public new Control GetControlFromPosition(int column, int row)
        {
            Control c = base.GetControlFromPosition(column, row);
            if (c != null)
            {
                return c;
            }
            TableLayoutPanelCellPosition cell = new TableLayoutPanelCellPosition(column, row);
            foreach (Control child in Controls)
            {
                if (GetPositionFromControl(child) == cell)
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// A scrolling table scrolls over the height of its laid-out rows: Mono leaves
        /// Fill-docked children out of the scroll range.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            if (!AutoScroll)
            {
                return;
            }
            int iBottom = 0;
            foreach (Control c in Controls)
            {
                if (c.Visible)
                {
                    iBottom = Math.Max(iBottom, c.Bottom + c.Margin.Bottom - AutoScrollPosition.Y);
                }
            }
            Size szRange = new Size(0, iBottom + Padding.Bottom);
            if (AutoScrollMinSize != szRange)
            {
                AutoScrollMinSize = szRange;
            }
        }
    }
}
