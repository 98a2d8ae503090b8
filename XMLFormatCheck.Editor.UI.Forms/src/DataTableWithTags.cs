using System.Data;
using DevExpress.XtraGrid.Views.Grid;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Таблица повторяющейся группы: Tag - узел группы, view - представление, которое её показывает
    /// </summary>
    internal class DataTableWithTags : DataTable
    {
        public object Tag;
        public GridView view;
    }
}
