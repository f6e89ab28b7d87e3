/*
 * Declares a report container that is itself a report element: it adds text, check box, radio
 * button and picture elements at a given position and size, nested panels, lines placed after an
 * element, and shared numbers, and exposes its top and width.
 */
namespace Velvobex.Portable.Services
{
    public interface IPanel : IReportElement
    {
        IReportElement AddText(string name, string expression, double left, double top, double width, double height);
        IReportElement AddCheckBox(string name, string expression, double left, double top, double width, double height);
        IReportElement AddRadioButton(string name, string expression, double left, double top, double width, double height);
        /// <summary>
        /// This overload extends the plain AddText with font size, bold and italic.
        /// </summary>
        IReportElement AddText(string name, string expression, double left, double top, double width, double height, float fontSize, bool bold, bool italic);
        IReportElement AddPicture(string name, string column, double left, double top, double width, double height);
        IPanel AddPanel(string name, double left, double top, SpreadElementWidth spreadElements);
        void AddLine(string name, IReportElement afterElement);
        void AddSharedNumber(string name, string expression);
        double Top { get; set; }

        double Width { get; set; }
    }
}
