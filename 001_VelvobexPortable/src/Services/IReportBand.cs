/*
 * Declares a report band: a panel with height, page-break, empty-detail and column settings, a
 * master band and a relation name, and helpers to add question, answer and notes panels.
 */
namespace Velvobex.Portable.Services
{
    public interface IReportBand : IPanel
    {
        bool PrintIfDetailEmpty { get; set; }
        double Height { get; set; }
        bool NewPageBefore { get; set; }
        string DataRelationName { get; set; }
        IReportBand MasterComponent { get; set; }

        IQuestionPanel AddQuestionPanel(string name, string number, string label, float? fontSize, bool sectionHeader);
        IPanel AddAnswerPanel(string name, double top);
        IReportElement AddNotes(string name, string notesExpression, IReportElement afterElement);
        int Columns { get; set; }
    }
}
