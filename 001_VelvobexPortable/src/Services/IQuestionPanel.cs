/*
 * Extends a panel with number, label and notes text.
 */
namespace Velvobex.Portable.Services
{
    public interface IQuestionPanel : IPanel
    {
        string Number { get; set; }
        string Label { get; set; }
        string Notes { get; set; }
    }
}
