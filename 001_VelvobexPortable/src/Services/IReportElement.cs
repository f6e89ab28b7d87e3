/*
 * Declares a chainable contract for report elements: each alignment, border, padding and dock call
 * returns an element, so calls can be strung together.
 */
namespace Velvobex.Portable.Services
{
    public interface IReportElement
    {
        IReportElement AlignLeft();

        IReportElement AlignRight();

        IReportElement AlignCenter();

        IReportElement Border(string color, Direction side);

        IReportElement TextPad(Direction side, double padding);

        IReportElement Dock(Direction style);

        double Bottom { get; }

        void HideIfColumnNull(string imageColumn);
    }
}
