namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Поле ввода
    /// </summary>
    internal class xfcTextEdit : DevExpress.XtraEditors.TextEdit
    {
    }
}
