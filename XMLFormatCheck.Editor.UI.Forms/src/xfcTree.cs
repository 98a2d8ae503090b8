namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Дерево форм
    /// </summary>
    internal class xfcTree : DevExpress.XtraTreeList.TreeList
    {
    }
}
