using Stimulsoft.Report;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// Отчёт, которому редактор передаёт данные для печати
    /// </summary>
    public class ReportClass : IReport
    {
        public StiReport Report;

        public ReportClass(StiReport report)
        {
            Report = report;
        }

        public void RegData(string sName, object oData)
        {
            Report.RegData(sName, oData);
        }
    }
}
